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
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        // Every live object in creation order; other stand-ins enumerate it through Live<T>().
        private static readonly List<Object> s_Live = new List<Object>();
        private static readonly List<(Object obj, float due)> s_PendingDestroy = new List<(Object, float)>();
        private static int s_NextId;

        private int m_InstanceID;
        private string m_Name = "";
        internal bool m_Destroyed;
        internal bool m_DestroyQueued;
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

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            if (obj.m_DestroyQueued && t <= 0f) { s_PendingDestroy.RemoveAll(p => p.obj == obj); }
            else if (obj.m_DestroyQueued) return;
            obj.m_DestroyQueued = true;
            s_PendingDestroy.Add((obj, Time.time + Math.Max(0f, t)));
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            obj.DestroyNow();
        }

        // Run by the engine loop at the end of a frame.
        internal static void ProcessPendingDestroys()
        {
            float now = Time.time;
            var due = s_PendingDestroy.Where(p => p.due <= now).Select(p => p.obj).ToList();
            s_PendingDestroy.RemoveAll(p => p.due <= now);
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

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            Find(typeof(T), findObjectsInactive == FindObjectsInactive.Include).Cast<T>().ToArray();
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => Find(type, false).ToArray();
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) =>
            Find(type, findObjectsInactive == FindObjectsInactive.Include).ToArray();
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

        public static Object Instantiate(Object original) => CloneRoot(original, null, false, null);
        public static Object Instantiate(Object original, Transform parent) => CloneRoot(original, parent, false, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => CloneRoot(original, parent, instantiateInWorldSpace, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => CloneRoot(original, null, true, (position, rotation));
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => CloneRoot(original, parent, true, (position, rotation));
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Instantiate((Object)original, position, rotation, parent);

        private static Object CloneRoot(Object original, Transform parent, bool worldStays, (Vector3 pos, Quaternion rot)? pose)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo is null)
            {
                Object copy = CreateBlank(original.GetType());
                CopyFields(original, copy, new Dictionary<Object, Object>());
                copy.hideFlags = original.hideFlags;
                copy.m_Name = original.name + "(Clone)";
                if (copy is ScriptableObject so) so.SendCreated();
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            GameObject root = CloneHierarchy(sourceGo, map);
            foreach (var pair in map.ToArray())
                if (pair.Key is Component && pair.Key is not Transform)
                    CopyFields(pair.Key, pair.Value, map);
            root.m_Name = sourceGo.name + "(Clone)";
            Transform t = root.transform;
            if (pose.HasValue)
            {
                if (parent != null) t.SetParent(parent, true, notify: false);
                t.SetPositionAndRotation(pose.Value.pos, pose.Value.rot);
            }
            else if (parent != null)
            {
                t.SetParent(parent, worldStays, notify: false);
            }
            if (root.activeInHierarchy) root.PropagateActivation();
            return map[original];
        }

        private static GameObject CloneHierarchy(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, src.transform.GetType() == typeof(Transform) ? Type.EmptyTypes : new[] { src.transform.GetType() });
            go.m_ActiveSelf = src.m_ActiveSelf;
            go.m_Layer = src.m_Layer;
            go.m_Tag = src.m_Tag;
            go.hideFlags = src.hideFlags;
            map[src] = go;
            map[src.transform] = go.transform;
            src.transform.CopyPoseTo(go.transform);
            foreach (Component c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var copy = (Component)CreateBlank(c.GetType());
                copy.hideFlags = c.hideFlags;
                if (c is Behaviour b) ((Behaviour)copy).m_Enabled = b.m_Enabled;
                go.AttachComponent(copy, sendMessages: false);
                map[c] = copy;
            }
            for (int i = 0; i < src.transform.childCount; i++)
            {
                GameObject child = CloneHierarchy(src.transform.GetChild(i).gameObject, map);
                child.transform.SetParent(go.transform, false, notify: false);
            }
            return go;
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
        // (public or [SerializeField], not [NonSerialized], not readonly). References into the cloned hierarchy are
        // remapped, serializable class instances and collections are copied.
        private static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth = 0)
        {
            for (Type t = src.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                if (t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject)) continue;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    bool engine = t.Assembly == typeof(Object).Assembly;
                    if (f.IsNotSerialized || (!engine && !IsSerialized(f))) continue;
                    if (f.IsInitOnly && !engine) continue;
                    f.SetValue(dst, CloneValue(f.GetValue(src), map, engine, depth));
                }
            }
        }

        private static bool IsSerialized(FieldInfo f) =>
            (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsNotSerialized && !f.IsInitOnly && !typeof(Delegate).IsAssignableFrom(f.FieldType);

        private static object CloneValue(object v, Dictionary<Object, Object> map, bool engine, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object m) ? m : o;
                case string: return v;
                case Delegate: return engine ? v : null;
            }
            Type type = v.GetType();
            if (type.IsPrimitive || type.IsEnum || depth > 10) return v;
            if (v is Array arr)
            {
                var copy = (Array)arr.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(CloneValue(arr.GetValue(i), map, engine, depth + 1), i);
                return copy;
            }
            if (type.IsGenericType && type.GetConstructor(Type.EmptyTypes) != null)
            {
                if (v is IDictionary dict)
                {
                    var copy = (IDictionary)Activator.CreateInstance(type);
                    foreach (DictionaryEntry e in dict) copy[CloneValue(e.Key, map, engine, depth + 1)] = CloneValue(e.Value, map, engine, depth + 1);
                    return copy;
                }
                if (v is IList list)
                {
                    var copy = (IList)Activator.CreateInstance(type);
                    foreach (object e in list) copy.Add(CloneValue(e, map, engine, depth + 1));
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
                CopyFields(v, copy, map, depth + 1);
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

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeReference : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) => this.order = order;
        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) => m_Type0 = requiredComponent;
        public RequireComponent(Type requiredComponent, Type requiredComponent2) : this(requiredComponent) => m_Type1 = requiredComponent2;
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) : this(requiredComponent, requiredComponent2) => m_Type2 = requiredComponent3;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute { }
}
