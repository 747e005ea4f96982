// Stand-in for Unity's immediate drawing and graphics settings: Graphics.RenderMesh records its draws,
// CommandBuffer records its commands and applies them to the shader globals when executed, and the quality,
// system and graphics settings say which render pipeline runs on which device (the null device: there is no GPU).
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct RenderParams
    {
        public RenderParams(Material mat)
        {
            this = default;
            material = mat;
            shadowCastingMode = ShadowCastingMode.On;
            receiveShadows = true;
            lightProbeUsage = LightProbeUsage.BlendProbes;
            reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
            motionVectorMode = MotionVectorGenerationMode.Camera;
        }

        public Material material { get; set; }
        public int layer { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public MotionVectorGenerationMode motionVectorMode { get; set; }
        public Bounds worldBounds { get; set; }
    }

    public static class Graphics
    {
        /// <summary>A mesh drawn for one frame by RenderMesh.</summary>
        public readonly struct MeshDraw
        {
            public MeshDraw(RenderParams parameters, Mesh mesh, int frame)
            {
                this.parameters = parameters;
                this.mesh = mesh;
                this.frame = frame;
            }

            public readonly RenderParams parameters;
            public readonly Mesh mesh;
            public readonly int frame;
        }

        private static readonly List<MeshDraw> s_Draws = new List<MeshDraw>();

        /// <summary>Host: the RenderMesh calls of the latest frame that made any (each carries its frame).</summary>
        public static IReadOnlyList<MeshDraw> renderMeshCalls => s_Draws;

        /// <summary>Draws the mesh in the current frame only; the draw is recorded.</summary>
        public static void RenderMesh(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4 objectToWorld, Matrix4x4? prevObjectToWorld = null)
        {
            if (rparams.material == null || mesh == null) throw new System.ArgumentNullException(mesh == null ? nameof(mesh) : "rparams.material");
            if (submeshIndex < 0 || submeshIndex >= mesh.subMeshCount) throw new System.ArgumentOutOfRangeException(nameof(submeshIndex));
            int frame = Time.frameCount;
            if (s_Draws.Count > 0 && s_Draws[0].frame != frame) s_Draws.Clear();
            s_Draws.Add(new MeshDraw(rparams, mesh, frame));
        }
    }

    public static class QualitySettings
    {
        private static int s_Level = 5;

        public static string[] names { get; } = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };

        public static int GetQualityLevel() => s_Level;

        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) =>
            s_Level = System.Math.Clamp(index, 0, names.Length - 1);
    }

    public static class SystemInfo
    {
        // There is no GPU: Unity reports the null device when it runs without graphics.
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
        public static string graphicsDeviceName => "Null Device";
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4 }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }

        /// <summary>The pipeline in use (no quality level has its own); null for the built-in renderer.</summary>
        public static RenderPipelineAsset currentRenderPipeline => defaultRenderPipeline;
    }

    /// <summary>Stands for the engine's render loop; executing a command buffer applies its commands now.</summary>
    public struct ScriptableRenderContext
    {
        public void ExecuteCommandBuffer(CommandBuffer commandBuffer) => commandBuffer.Execute();
    }

    /// <summary>Records its calls and applies them to the shader globals, in order, when executed.</summary>
    public class CommandBuffer
    {
        private readonly List<System.Action> m_Commands = new List<System.Action>();

        public string name { get; set; } = "";

        public void SetGlobalVector(int nameID, Vector4 value) => m_Commands.Add(() => Shader.SetGlobalVector(nameID, value));
        public void SetGlobalFloat(int nameID, float value) => m_Commands.Add(() => Shader.SetGlobalFloat(nameID, value));
        public void SetGlobalMatrix(int nameID, Matrix4x4 value) => m_Commands.Add(() => Shader.SetGlobalMatrix(nameID, value));
        public void EnableShaderKeyword(string keyword) => m_Commands.Add(() => Shader.EnableKeyword(keyword));

        internal void Execute() => m_Commands.ForEach(command => command());
    }
}
