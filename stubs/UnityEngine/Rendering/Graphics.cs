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
            layer = 0;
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
            public MeshDraw(RenderParams parameters, Mesh mesh, int submeshIndex, Matrix4x4 objectToWorld, int frame)
            {
                this.parameters = parameters;
                this.mesh = mesh;
                this.submeshIndex = submeshIndex;
                this.objectToWorld = objectToWorld;
                this.frame = frame;
            }

            public readonly RenderParams parameters;
            public readonly Mesh mesh;
            public readonly int submeshIndex;
            public readonly Matrix4x4 objectToWorld;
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
            s_Draws.Add(new MeshDraw(rparams, mesh, submeshIndex, objectToWorld, frame));
        }

    }

    public static class QualitySettings
    {
        private static int s_Level = 5;

        public static string[] names { get; } = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };

        public static int GetQualityLevel() => s_Level;

        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) =>
            s_Level = System.Math.Clamp(index, 0, names.Length - 1);

        /// <summary>The current level's own pipeline, which overrides the default one; null when it has none.</summary>
        public static RenderPipelineAsset renderPipeline { get; set; }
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
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }

        /// <summary>The pipeline in use: the quality level's if it has one, else the default; null for the built-in renderer.</summary>
        public static RenderPipelineAsset currentRenderPipeline =>
            QualitySettings.renderPipeline != null ? QualitySettings.renderPipeline : defaultRenderPipeline;
    }

    /// <summary>Stands for the engine's render loop; executing a command buffer applies its commands now.</summary>
    public struct ScriptableRenderContext
    {
        public void ExecuteCommandBuffer(CommandBuffer commandBuffer) => commandBuffer.Execute();
    }

    public class CommandBuffer
    {
        /// <summary>One recorded call: the method's name, the property id (0 for keywords) and the value.</summary>
        public readonly struct Command
        {
            public Command(string method, int nameID, object value)
            {
                this.method = method;
                this.nameID = nameID;
                this.value = value;
            }

            public readonly string method;
            public readonly int nameID;
            public readonly object value;
        }

        private readonly List<Command> m_Commands = new List<Command>();

        public string name { get; set; } = "";

        /// <summary>Host: the calls recorded since the last Clear, in order.</summary>
        public IReadOnlyList<Command> commands => m_Commands;

        public void SetGlobalVector(int nameID, Vector4 value) => m_Commands.Add(new Command(nameof(SetGlobalVector), nameID, value));
        public void SetGlobalFloat(int nameID, float value) => m_Commands.Add(new Command(nameof(SetGlobalFloat), nameID, value));
        public void SetGlobalMatrix(int nameID, Matrix4x4 value) => m_Commands.Add(new Command(nameof(SetGlobalMatrix), nameID, value));
        public void EnableShaderKeyword(string keyword) => m_Commands.Add(new Command(nameof(EnableShaderKeyword), 0, keyword));
        public void DisableShaderKeyword(string keyword) => m_Commands.Add(new Command(nameof(DisableShaderKeyword), 0, keyword));

        public void Clear() => m_Commands.Clear();

        /// <summary>Applies the recorded calls to the shader globals, in order.</summary>
        internal void Execute()
        {
            foreach (Command command in m_Commands)
            {
                switch (command.method)
                {
                    case nameof(SetGlobalVector): Shader.SetGlobalVector(command.nameID, (Vector4)command.value); break;
                    case nameof(SetGlobalFloat): Shader.SetGlobalFloat(command.nameID, (float)command.value); break;
                    case nameof(SetGlobalMatrix): Shader.SetGlobalMatrix(command.nameID, (Matrix4x4)command.value); break;
                    case nameof(EnableShaderKeyword): Shader.EnableKeyword((string)command.value); break;
                    case nameof(DisableShaderKeyword): Shader.DisableKeyword((string)command.value); break;
                }
            }
        }
    }
}
