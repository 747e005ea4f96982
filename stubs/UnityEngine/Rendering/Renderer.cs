// Stand-in for Unity's renderers, meshes and mesh filters: what is drawn, with which materials and settings, and
// the world bounds it covers. Nothing is rasterized.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, ShadowsOnly = 3 }

    public enum LightProbeUsage { Off, BlendProbes }

    public enum ReflectionProbeUsage { Off, BlendProbes }
}

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }

    public enum SkinQuality { Auto = 0 }

    public enum LineAlignment { View }

    public class Renderer : Component
    {
        private Material[] m_Materials = new Material[0];

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }

        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        /// <summary>The world-space box around what it draws.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value != null ? (Material[])value.Clone() : new Material[0];
        }

        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(m_Materials);
        }

        /// <summary>A box in a transform's space, as the world-space box around its corners.</summary>
        internal static Bounds ToWorld(Matrix4x4 localToWorld, Bounds local)
        {
            Vector3 min = local.min, max = local.max;
            var world = new Bounds(localToWorld.MultiplyPoint3x4(min), Vector3.zero);
            for (int corner = 1; corner < 8; corner++)
                world.Encapsulate(localToWorld.MultiplyPoint3x4(new Vector3(
                    (corner & 1) != 0 ? max.x : min.x, (corner & 2) != 0 ? max.y : min.y, (corner & 4) != 0 ? max.z : min.z)));
            return world;
        }
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                Mesh mesh = filter != null ? filter.sharedMesh : null;
                return mesh != null ? ToWorld(localToWorldMatrix, mesh.bounds) : base.bounds;
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private float[] m_BlendShapeWeights = new float[0];

        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        /// <summary>The box around the skinned mesh, in the root bone's space (the renderer's own without one).</summary>
        public Bounds localBounds { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public bool skinnedMotionVectors { get; set; } = true;

        public override Bounds bounds => ToWorld((rootBone != null ? rootBone : transform).localToWorldMatrix, localBounds);

        public float GetBlendShapeWeight(int index) => index >= 0 && index < m_BlendShapeWeights.Length ? m_BlendShapeWeights[index] : 0f;

        public void SetBlendShapeWeight(int index, float value)
        {
            int count = sharedMesh != null ? sharedMesh.blendShapeCount : 0;
            if (index < 0 || index >= count)
            {
                Debug.LogError($"SetBlendShapeWeight: index {index} is out of range (0..{count - 1}).");
                return;
            }

            if (m_BlendShapeWeights.Length < count) System.Array.Resize(ref m_BlendShapeWeights, count);
            m_BlendShapeWeights[index] = value;
        }
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] m_Positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };

        public bool useWorldSpace { get; set; } = true;
        public LineAlignment alignment { get; set; }
        public int numCapVertices { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;

        public int positionCount
        {
            get => m_Positions.Length;
            set => System.Array.Resize(ref m_Positions, System.Math.Max(0, value));
        }

        /// <summary>
        /// An index outside the positions throws IndexOutOfRangeException from the array here,
        /// unlike Unity's LineRenderer, which logs an out-of-bounds error and leaves the positions
        /// as they were.
        /// </summary>
        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
        public Vector3 GetPosition(int index) => m_Positions[index];
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0];
        private readonly List<string> m_BlendShapes = new List<string>();

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set
            {
                m_Vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0];
                RecalculateBounds();
            }
        }

        /// <summary>
        /// The triangle indices are stored without any check, unlike Unity's Mesh, which logs an
        /// error and rejects the array when an index points past the vertex array.
        /// </summary>
        public int[] triangles { get; set; } = new int[0];
        public int subMeshCount { get; set; } = 1;
        public Bounds bounds { get; set; }
        public int blendShapeCount => m_BlendShapes.Count;

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                bounds = default;
                return;
            }

            var box = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 vertex in m_Vertices) box.Encapsulate(vertex);
            bounds = box;
        }

        /// <summary>Adds a frame to the named shape, making the shape if it's new.</summary>
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            // Only the shape's name is kept: the frame weight and the delta arrays are ignored and
            // never checked. Unity's Mesh stores each frame and rejects delta arrays whose length
            // differs from the vertex count.
            if (!m_BlendShapes.Contains(shapeName)) m_BlendShapes.Add(shapeName);
        }
    }
}
