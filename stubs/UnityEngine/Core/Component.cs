// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour, with Unity's messages (Awake, OnEnable, Start,
// Update, LateUpdate, OnDisable, OnDestroy, OnTransformParentChanged) sent by reflection.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_GameObject;
        internal bool m_Awoken;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.m_Transform;
        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(string type) => m_GameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);

        // Brings the messages in line with the current state: Awake once the object is active, OnEnable/OnDisable as
        // "active and enabled" changes.
        internal virtual void RefreshState()
        {
            if (!m_Awoken && !m_Destroyed && m_GameObject.activeInHierarchy)
            {
                m_Awoken = true;
                Messages.Send(this, "Awake");
            }
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            OnBeforeDestroy();
            if (m_Awoken) Messages.Send(this, "OnDestroy");
            m_GameObject?.m_Components.Remove(this);
            MarkDestroyed();
        }

        internal virtual void OnBeforeDestroy() { }
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;
        internal bool m_Running;
        internal bool m_Started;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (m_GameObject is not null) RefreshState();
            }
        }

        public bool isActiveAndEnabled => m_Running;

        internal override void RefreshState()
        {
            base.RefreshState();
            bool run = !m_Destroyed && m_Awoken && m_Enabled && m_GameObject.activeInHierarchy;
            if (run == m_Running) return;
            m_Running = run;
            Messages.Send(this, run ? "OnEnable" : "OnDisable");
        }

        internal override void OnBeforeDestroy()
        {
            if (m_Running)
            {
                m_Running = false;
                Messages.Send(this, "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
    }

    // Finds and calls message methods by name: instance, parameterless, any visibility, declared on the type or
    // a base class (the most derived wins).
    internal static class Messages
    {
        private static readonly ConcurrentDictionary<(Type, string), MethodInfo> Cache = new ConcurrentDictionary<(Type, string), MethodInfo>();
        private static readonly ConcurrentDictionary<Type, int> Orders = new ConcurrentDictionary<Type, int>();

        internal static MethodInfo Find(Type type, string name) => Cache.GetOrAdd((type, name), key =>
        {
            for (Type t = key.Item1; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(key.Item2, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        });

        internal static bool Has(Object target, string name) => Find(target.GetType(), name) != null;

        internal static void Send(Object target, string name)
        {
            MethodInfo m = Find(target.GetType(), name);
            if (m == null) return;
            try
            {
                // A Start or other message that returns IEnumerator is called here like any
                // method, so its body never runs; Unity runs such a Start as a coroutine.
                m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, target);
            }
        }

        internal static int ExecutionOrder(Type type) =>
            Orders.GetOrAdd(type, t => t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0);
    }
}
