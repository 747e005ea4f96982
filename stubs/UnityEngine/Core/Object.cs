// Stand-in for UnityEngine.Object: names, hide flags, the registry of live objects, Destroy, Instantiate, Find*,
// and Unity's null semantics (a destroyed object compares equal to null).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// This stub has no None value and omits Unity's HideInHierarchy, HideInInspector and
    /// DontUnloadUnusedAsset flags, though DontSave and HideAndDontSave keep Unity's combined
    /// values.
    /// </summary>
    [Flags]
    public enum HideFlags
    {
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontSave = 52,
        HideAndDontSave = 61
    }

    /// <summary>
    /// Unity's FindObjectsSortMode also has InstanceID. Here None is the only mode, and
    /// FindObjectsByType ignores its sort argument.
    /// </summary>
    public enum FindObjectsSortMode { None }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        // Every live object in creation order; other stand-ins enumerate it through Live<T>().
        private static readonly List<Object> s_Live = new List<Object>();
        private static readonly List<Object> s_PendingDestroy = new List<Object>();
        private static int s_NextId;

        private int m_InstanceID;
        private string m_Name = "";
        internal bool m_Destroyed;
        public HideFlags hideFlags { get; set; }

        public Object() => Register();

        private void Register()
        {
            m_InstanceID = ++s_NextId;
            s_Live.Add(this);
        }

        public string name
        {
            get => this is Component c && c.m_GameObject is not null ? c.m_GameObject.m_Name : m_Name;
            set
            {
                if (this is Component c && c.m_GameObject is not null) c.m_GameObject.m_Name = value ?? "";
                else m_Name = value ?? "";
            }
        }

        public int GetInstanceID() => m_InstanceID;
        public override int GetHashCode() => m_InstanceID;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && m_Destroyed;
        public override string ToString() => $"{name} ({GetType().FullName})";

        private static bool IsNull(Object o) => o is null || o.m_Destroyed;
        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            return xn || yn ? xn && yn : ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !IsNull(exists);

        // Live objects of a type, in creation order (for the engine loop and the other stand-ins, e.g. Camera.main).
        internal static List<T> Live<T>() where T : class
        {
            var list = new List<T>();
            foreach (Object o in s_Live)
                if (o is T t && !o.m_Destroyed) list.Add(t);
            return list;
        }

        // ---- Destroy ----

        // Destroyed at the end of the frame; destroying it again moves it to the back of the queue.
        public static void Destroy(Object obj)
        {
            // Unity also offers Destroy with a delay in seconds. This stub has no such overload,
            // so removal always waits for the next ProcessPendingDestroys.
            if (!CanDestroy(obj)) return;
            s_PendingDestroy.Remove(obj);
            s_PendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (CanDestroy(obj)) obj.DestroyNow();
        }

        private static bool CanDestroy(Object obj)
        {
            if (IsNull(obj)) return false;
            if (obj is not Transform) return true;
            Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
            return false;
        }

        // Run by the engine loop at the end of a frame.
        internal static void ProcessPendingDestroys()
        {
            Object[] due = s_PendingDestroy.ToArray();
            s_PendingDestroy.Clear();
            foreach (Object o in due)
                if (!o.m_Destroyed) o.DestroyNow();
        }

        internal virtual void DestroyNow() => MarkDestroyed();

        internal void MarkDestroyed()
        {
            m_Destroyed = true;
            s_Live.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (IsNull(go)) return;
            if (go.transform.parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            go.m_Scene = SceneManagement.SceneManager.DontDestroyOnLoadScene;
        }

        // ---- Find ----

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            Find(typeof(T), findObjectsInactive == FindObjectsInactive.Include).Cast<T>().ToArray();
        public static T FindAnyObjectByType<T>() where T : Object => FindAnyObjectByType<T>(FindObjectsInactive.Exclude);
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object =>
            (T)Find(typeof(T), findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();

        // Like Unity: no inactive scene objects unless asked, and nothing marked DontSave.
        private static IEnumerable<Object> Find(Type type, bool includeInactive)
        {
            foreach (Object o in s_Live.ToArray())
            {
                if (o.m_Destroyed || !type.IsInstanceOfType(o) || (o.hideFlags & HideFlags.DontSave) != 0) continue;
                GameObject go = o as GameObject ?? (o as Component)?.m_GameObject;
                if (go is not null && ((go.hideFlags & HideFlags.DontSave) != 0 || (!includeInactive && !go.activeInHierarchy))) continue;
                yield return o;
            }
        }

        // ---- Instantiate ----

        // Copies an asset (the callers clone no scene objects): its serialized fields, named "<name>(Clone)".
        public static T Instantiate<T>(T original) where T : Object
        {
            // Only the single-argument Instantiate exists here; Unity's overloads that take a
            // position, rotation or parent are not in this stub.
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            Object copy = CreateBlank(original.GetType());
            CopyFields(original, copy);
            copy.hideFlags = original.hideFlags;
            copy.m_Name = original.name + "(Clone)";
            if (copy is ScriptableObject so) so.SendCreated();
            return (T)copy;
        }

        private static Object CreateBlank(Type type)
        {
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (ctor != null) return (Object)ctor.Invoke(null);
            var o = (Object)RuntimeHelpers.GetUninitializedObject(type);
            o.m_Name = "";
            o.Register();
            return o;
        }

        // Copies what Unity would: every field of the engine's own types, and the serialized fields of script types
        // (public or [SerializeField], not [NonSerialized], not readonly). Object references are kept, serializable
        // class instances and collections are copied.
        private static void CopyFields(object src, object dst, int depth = 0)
        {
            for (Type t = src.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                if (t == typeof(Object) || t == typeof(ScriptableObject)) continue;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    bool engine = t.Assembly == typeof(Object).Assembly;
                    if (f.IsNotSerialized || (!engine && !IsSerialized(f))) continue;
                    f.SetValue(dst, CloneValue(f.GetValue(src), engine, depth));
                }
            }
        }

        private static bool IsSerialized(FieldInfo f) =>
            (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsInitOnly && !typeof(Delegate).IsAssignableFrom(f.FieldType);

        private static object CloneValue(object v, bool engine, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object or string: return v;
                case Delegate: return engine ? v : null;
            }
            Type type = v.GetType();
            if (type.IsPrimitive || type.IsEnum || depth > 10) return v;
            if (v is Array arr)
            {
                var copy = (Array)arr.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(CloneValue(arr.GetValue(i), engine, depth + 1), i);
                return copy;
            }
            if (type.IsGenericType && type.GetConstructor(Type.EmptyTypes) != null)
            {
                if (v is IDictionary dict)
                {
                    var copy = (IDictionary)Activator.CreateInstance(type);
                    foreach (DictionaryEntry e in dict) copy[CloneValue(e.Key, engine, depth + 1)] = CloneValue(e.Value, engine, depth + 1);
                    return copy;
                }
                if (v is IList list)
                {
                    var copy = (IList)Activator.CreateInstance(type);
                    foreach (object e in list) copy.Add(CloneValue(e, engine, depth + 1));
                    return copy;
                }
            }
            if (type.IsValueType && type.Assembly == typeof(Object).Assembly) return v;
            if (type.IsSerializable || type.IsDefined(typeof(SerializableAttribute), false))
            {
                object copy = RuntimeHelpers.GetUninitializedObject(type);
                if (!type.IsValueType)
                {
                    ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    if (ctor != null) copy = ctor.Invoke(null);
                }
                CopyFields(v, copy, depth + 1);
                return copy;
            }
            return engine || type.IsValueType ? v : null;
        }
    }

    public static class Resources
    {
        // Every live object of the type, hidden and inactive ones too.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.SendCreated();
            return so;
        }

        internal void SendCreated()
        {
            Messages.Send(this, "Awake");
            Messages.Send(this, "OnEnable");
        }

        internal override void DestroyNow()
        {
            Messages.Send(this, "OnDisable");
            Messages.Send(this, "OnDestroy");
            MarkDestroyed();
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) => this.order = order;
        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        /// <summary>
        /// Unity's RequireComponent also takes two or three types and has m_Type1 and m_Type2
        /// fields, but this stub accepts only one type per attribute.
        /// </summary>
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) => m_Type0 = requiredComponent;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute { }
}
