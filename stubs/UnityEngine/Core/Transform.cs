// Stand-in for UnityEngine.Transform and RectTransform: a real hierarchy with local and world poses.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        // Root transforms in order (their sibling order).
        private static readonly List<Transform> s_Roots = new List<Transform>();

        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        internal Vector3 m_LocalPosition;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;

        protected Transform() => s_Roots.Add(this);

        public Vector3 localPosition { get => m_LocalPosition; set { m_LocalPosition = value; } }
        public Quaternion localRotation { get => m_LocalRotation; set { m_LocalRotation = value.normalized; } }
        public Vector3 localScale { get => m_LocalScale; set { m_LocalScale = value; } }

        public Vector3 position
        {
            get => m_Parent is null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition);
            set => localPosition = m_Parent is null ? value : m_Parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_Parent is null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => localRotation = m_Parent is null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>
        /// Multiplies the local scales component by component and ignores the rotations between
        /// levels. With a rotated parent and non-uniform scale, Unity's value, taken from the world
        /// matrix, can differ.
        /// </summary>
        public Vector3 lossyScale => m_Parent is null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return m_Parent is null ? local : m_Parent.localToWorldMatrix * local;
            }
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = m_LocalPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, p);
            return m_Parent is null ? v : m_Parent.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (m_Parent is not null) p = m_Parent.InverseTransformPoint(p);
            return DivideScale(Quaternion.Inverse(m_LocalRotation) * (p - m_LocalPosition));
        }
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v)
        {
            Vector3 r = m_LocalRotation * Vector3.Scale(m_LocalScale, v);
            return m_Parent is null ? r : m_Parent.TransformVector(r);
        }
        public Vector3 InverseTransformVector(Vector3 v)
        {
            if (m_Parent is not null) v = m_Parent.InverseTransformVector(v);
            return DivideScale(Quaternion.Inverse(m_LocalRotation) * v);
        }

        private Vector3 DivideScale(Vector3 v) => new Vector3(
            m_LocalScale.x == 0 ? 0 : v.x / m_LocalScale.x,
            m_LocalScale.y == 0 ? 0 : v.y / m_LocalScale.y,
            m_LocalScale.z == 0 ? 0 : v.z / m_LocalScale.z);

        // ---- Hierarchy ----

        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent is not null && parent.m_Destroyed) parent = null;
            if (ReferenceEquals(parent, m_Parent)) return;
            for (Transform t = parent; t is not null; t = t.m_Parent)
                if (ReferenceEquals(t, this)) { Debug.LogError("Cannot make a transform a child of itself or of its descendants."); return; }

            bool wasActive = m_GameObject.activeInHierarchy;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            SceneManagement.SceneData scene = root.m_GameObject.m_Scene;

            if (m_Parent is null) s_Roots.Remove(this); else m_Parent.m_Children.Remove(this);
            m_Parent = parent;
            if (parent is null) { s_Roots.Add(this); m_GameObject.m_Scene = scene; }
            else parent.m_Children.Add(this);

            if (worldPositionStays)
            {
                rotation = rot;
                position = pos;
                Vector3 ps = parent is null ? Vector3.one : parent.lossyScale;
                localScale = new Vector3(ps.x == 0 ? scale.x : scale.x / ps.x, ps.y == 0 ? scale.y : scale.y / ps.y, ps.z == 0 ? scale.z : scale.z / ps.z);
            }

            if (wasActive != m_GameObject.activeInHierarchy) m_GameObject.PropagateActivation();
            SendParentChanged();
        }

        private void SendParentChanged()
        {
            foreach (Component c in m_GameObject.m_Components.ToArray())
                if (c.m_Awoken && !c.m_Destroyed) Messages.Send(c, "OnTransformParentChanged");
            foreach (Transform child in m_Children.ToArray()) child.SendParentChanged();
        }

        internal void DetachFromParent()
        {
            if (m_Parent is null) { s_Roots.Remove(this); return; }
            m_Parent.m_Children.Remove(this);
            m_Parent = null;
        }

        internal static List<Transform> Roots => s_Roots;

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_Parent is not null) t = t.m_Parent;
                return t;
            }
        }

        public int childCount => m_Children.Count;
        /// <summary>
        /// An out-of-range index throws the List's ArgumentOutOfRangeException here, while Unity
        /// throws a UnityException reporting the child index out of bounds.
        /// </summary>
        public Transform GetChild(int index) => m_Children[index];

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t is not null; t = t.m_Parent)
                if (t == parent) return true;
            return false;
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                t = t.m_Children.Find(c => c.name == part);
                if (t is null) return null;
            }
            return t;
        }

        private List<Transform> Siblings => m_Parent is null ? s_Roots : m_Parent.m_Children;
        public int GetSiblingIndex() => m_Parent is null
            ? s_Roots.FindAll(t => t.m_GameObject?.m_Scene == m_GameObject.m_Scene).IndexOf(this)
            : m_Parent.m_Children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            List<Transform> list = Siblings;
            list.Remove(this);
            list.Insert(Math.Clamp(index, 0, list.Count), this);
        }

        // Used when a plain Transform is replaced by a RectTransform: hands over the pose, parent and children.
        internal void MoveTo(Transform other)
        {
            CopyPoseTo(other);
            List<Transform> list = Siblings;
            s_Roots.Remove(other);
            list[list.IndexOf(this)] = other;
            other.m_Parent = m_Parent;
            m_Parent = null;
            foreach (Transform child in m_Children) { child.m_Parent = other; other.m_Children.Add(child); }
            m_Children.Clear();
        }

        internal virtual void CopyPoseTo(Transform other)
        {
            other.m_LocalPosition = m_LocalPosition;
            other.m_LocalRotation = m_LocalRotation;
            other.m_LocalScale = m_LocalScale;
        }
    }

    public sealed class RectTransform : Transform
    {
        private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        private Vector2 m_SizeDelta = new Vector2(100, 100);

        private Rect ParentRect => m_Parent is RectTransform p ? p.rect : default;

        // Where the pivot sits in the parent when anchoredPosition is zero.
        private Vector2 AnchorReference
        {
            get
            {
                Rect pr = ParentRect;
                return pr.position + Vector2.Scale(pr.size, m_AnchorMin + Vector2.Scale(m_AnchorMax - m_AnchorMin, m_Pivot));
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size = m_SizeDelta + Vector2.Scale(m_AnchorMax - m_AnchorMin, ParentRect.size);
                return new Rect(-Vector2.Scale(m_Pivot, size), size);
            }
        }

        public Vector2 anchoredPosition
        {
            get => (Vector2)m_LocalPosition - AnchorReference;
            set
            {
                Vector2 p = AnchorReference + value;
                localPosition = new Vector3(p.x, p.y, m_LocalPosition.z);
            }
        }

        public Vector2 anchorMin { get => m_AnchorMin; set => Relayout(() => m_AnchorMin = value); }
        public Vector2 anchorMax { get => m_AnchorMax; set => Relayout(() => m_AnchorMax = value); }
        public Vector2 pivot { get => m_Pivot; set => Relayout(() => m_Pivot = value); }
        public Vector2 sizeDelta { get => m_SizeDelta; set => Relayout(() => m_SizeDelta = value); }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 d = value - offsetMin;
                Vector2 a = anchoredPosition + Vector2.Scale(d, Vector2.one - m_Pivot);
                sizeDelta = m_SizeDelta - d;
                anchoredPosition = a;
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 d = value - offsetMax;
                Vector2 a = anchoredPosition + Vector2.Scale(d, m_Pivot);
                sizeDelta = m_SizeDelta + d;
                anchoredPosition = a;
            }
        }

        /// <summary>
        /// A null array or one shorter than four elements throws here, while Unity logs an error
        /// and returns without writing anything.
        /// </summary>
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }

        // Layout changes keep the anchored positions of this rect and of the rects below it, as Unity's layout does.
        private void Relayout(Action change)
        {
            var kept = new List<(RectTransform, Vector2)>();
            Collect(this, kept);
            change();
            foreach ((RectTransform t, Vector2 a) in kept) t.anchoredPosition = a;
        }

        private static void Collect(RectTransform t, List<(RectTransform, Vector2)> kept)
        {
            kept.Add((t, t.anchoredPosition));
            foreach (Transform c in t.m_Children)
                if (c is RectTransform r) Collect(r, kept);
        }

        internal override void CopyPoseTo(Transform other)
        {
            base.CopyPoseTo(other);
            if (other is RectTransform r)
            {
                r.m_AnchorMin = m_AnchorMin; r.m_AnchorMax = m_AnchorMax; r.m_Pivot = m_Pivot; r.m_SizeDelta = m_SizeDelta;
            }
        }
    }
}
