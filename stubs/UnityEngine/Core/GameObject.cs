// Stand-in for UnityEngine.GameObject: components, active state, layer, tag, scene, CreatePrimitive.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Only three primitive types exist in this stub; Unity also has Capsule, Cylinder and Plane.
    /// </summary>
    public enum PrimitiveType { Sphere, Cube, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal int m_Layer;
        internal string m_Tag = "Untagged";
        internal SceneData m_Scene;

        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_Scene = SceneManager.ActiveSceneData;
            Type transformType = Array.Find(components, t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            AttachComponent((Transform)Activator.CreateInstance(transformType, true), false);
            foreach (Type t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => m_Transform;

        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_Transform; t is not null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                return !m_Destroyed;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            if (was != activeInHierarchy) PropagateActivation();
        }

        // Sends Awake/OnEnable/OnDisable to this object and its children after their activeInHierarchy changed.
        internal void PropagateActivation()
        {
            foreach (Component c in m_Components.ToArray())
                if (!c.m_Destroyed) c.RefreshState();
            foreach (Transform child in m_Transform.m_Children.ToArray())
                if (child.m_GameObject.m_ActiveSelf) child.m_GameObject.PropagateActivation();
        }

        public int layer
        {
            get => m_Layer;
            set
            {
                if (value < 0 || value > 31) throw new ArgumentException("A game object can only be in one layer. The layer needs to be in the range [0...31]");
                m_Layer = value;
            }
        }

        /// <summary>
        /// Any text is taken as a tag here, and null or empty becomes Untagged; Unity throws for a
        /// tag that is not defined in the project.
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value; }
        public bool CompareTag(string tag) => m_Tag == tag;

        public Scene scene => new Scene(transform.root.m_GameObject.m_Scene);

        // ---- Components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (m_Destroyed) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
            if (componentType.IsAbstract || !typeof(Component).IsAssignableFrom(componentType))
            {
                Debug.LogError($"AddComponent asking for invalid type '{componentType}'");
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(m_Transform)) return null;
                var replacement = (Transform)Activator.CreateInstance(componentType, true);
                m_Transform.MoveTo(replacement);
                m_Components.Remove(m_Transform);
                m_Transform.MarkDestroyed();
                m_Components.Insert(0, replacement);
                replacement.m_GameObject = this;
                m_Transform = replacement;
                return replacement;
            }
            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(componentType) != null)
            {
                Debug.LogWarning($"Can't add component '{componentType.Name}' to {name} because such a component is already added to the game object!");
                return null;
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes<RequireComponent>(true))
                if (req.m_Type0 != null && GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            var c = (Component)Activator.CreateInstance(componentType, true);
            AttachComponent(c, true);
            return c;
        }

        internal void AttachComponent(Component c, bool sendMessages)
        {
            c.m_GameObject = this;
            m_Components.Add(c);
            if (c is Transform t) m_Transform = t;
            if (sendMessages) c.RefreshState();
        }

        public T GetComponent<T>() => GetComponent(typeof(T)) is T t ? t : default;
        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
                if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c;
            return null;
        }
        public Component GetComponent(string type)
        {
            foreach (Component c in m_Components)
                if (c.GetType().Name == type && !c.m_Destroyed) return c;
            return null;
        }

        public T[] GetComponents<T>() { var list = new List<T>(); GetComponents(list); return list.ToArray(); }
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in m_Components)
                if (c is T t && !c.m_Destroyed) results.Add(t);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            var list = new List<Component>();
            CollectChildren(typeof(T), includeInactive, list);
            foreach (Component c in list) results.Add((T)(object)c);
        }

        private void CollectChildren(Type type, bool includeInactive, List<Component> list)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in m_Components)
                if (type.IsInstanceOfType(c) && !c.m_Destroyed) list.Add(c);
            foreach (Transform child in m_Transform.m_Children)
                child.m_GameObject.CollectChildren(type, includeInactive, list);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            T[] all = GetComponentsInParent<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var list = new List<T>();
            for (Transform t = m_Transform; t is not null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.activeInHierarchy) continue;
                foreach (Component c in t.m_GameObject.m_Components)
                    if (c is T x && !c.m_Destroyed) list.Add(x);
            }
            return list.ToArray();
        }

        // ---- Destroy ----

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            bool wasActive = activeInHierarchy;
            if (wasActive)
            {
                // OnDisable for the whole hierarchy first, as when it is deactivated.
                m_ActiveSelf = false;
                PropagateActivation();
            }
            m_Transform.DetachFromParent();
            foreach (Transform child in m_Transform.m_Children.ToArray())
                child.m_GameObject.DestroyNow();
            for (int i = m_Components.Count - 1; i >= 0; i--)
                if (m_Components[i] is not Transform) m_Components[i].DestroyNow();
            m_Transform.MarkDestroyed();
            MarkDestroyed();
        }

        // ---- Primitives ----

        // Unity's primitives: the mesh, a MeshFilter, a MeshRenderer and a matching collider.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Mesh mesh = PrimitiveMesh(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return go;
        }

        // Low-poly versions of Unity's built-in meshes, same sizes and facing (front faces wound clockwise).
        private static Mesh PrimitiveMesh(PrimitiveType type)
        {
            var v = new List<Vector3>();
            var tri = new List<int>();
            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
            {
                int n = v.Count;
                v.AddRange(new[] { a, b, c, d });
                tri.AddRange(new[] { n, n + 1, n + 2, n, n + 2, n + 3 });
            }
            switch (type)
            {
                case PrimitiveType.Quad:
                    Quad(new Vector3(-0.5f, -0.5f, 0), new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0), new Vector3(0.5f, -0.5f, 0));
                    break;
                case PrimitiveType.Cube:
                    for (int axis = 0; axis < 3; axis++)
                        foreach (float sign in new[] { -1f, 1f })
                        {
                            Vector3 n = Vector3.zero, u = Vector3.zero, w = Vector3.zero;
                            n[axis] = sign * 0.5f; u[(axis + 1) % 3] = 0.5f; w[(axis + 2) % 3] = 0.5f;
                            if (sign > 0) (u, w) = (w, u);
                            Quad(n - u - w, n - u + w, n + u + w, n + u - w);
                        }
                    break;
                default:
                    // The sphere: rings of latitude (height, radius) around Y, from pole to pole.
                    const int Lat = 8, Lon = 16;
                    for (int i = 0; i < Lat; i++)
                        for (int j = 0; j < Lon; j++)
                        {
                            float a0 = 2 * MathF.PI * j / Lon, a1 = 2 * MathF.PI * (j + 1) / Lon;
                            Vector3 P(int ring, float a)
                            {
                                float lat = MathF.PI * ring / Lat, r = MathF.Sin(lat) * 0.5f;
                                return new Vector3(MathF.Cos(a) * r, -MathF.Cos(lat) * 0.5f, MathF.Sin(a) * r);
                            }
                            Quad(P(i, a0), P(i + 1, a0), P(i + 1, a1), P(i, a1));
                        }
                    break;
            }
            // Only positions and triangles are set, with no normals or UVs, which Unity's built-in
            // primitive meshes carry.
            return new Mesh { name = type.ToString(), vertices = v.ToArray(), triangles = tri.ToArray() };
        }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }
}
