// Stand-in for Unity's Material and Shader: a material is a bag of properties on a named shader;
// Shader holds the property ids, the global keywords and the global values that command buffers set.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        private static readonly HashSet<string> s_Keywords = new HashSet<string>();
        private static readonly Dictionary<int, object> s_Globals = new Dictionary<int, object>();

        private Shader(string name) => this.name = name;

        /// <summary>The queue of materials that don't set their own.</summary>
        public int renderQueue { get; internal set; } = (int)Rendering.RenderQueue.Geometry;

        /// <summary>The shader of that name; every shader the engine is asked for exists.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!s_Shaders.TryGetValue(name, out Shader shader) || shader == null)
                s_Shaders[name] = shader = new Shader(name);
            return shader;
        }

        /// <summary>A stable id per property name, the same for every material and for the globals.</summary>
        public static int PropertyToID(string name)
        {
            if (!s_Ids.TryGetValue(name, out int id))
                s_Ids[name] = id = s_Ids.Count + 1;
            return id;
        }

        public static void EnableKeyword(string keyword) => s_Keywords.Add(keyword);
        public static void DisableKeyword(string keyword) => s_Keywords.Remove(keyword);
        public static bool IsKeywordEnabled(string keyword) => s_Keywords.Contains(keyword);

        public static void SetGlobalVector(int nameID, Vector4 value) => s_Globals[nameID] = value;
        public static Vector4 GetGlobalVector(int nameID) => s_Globals.TryGetValue(nameID, out object v) && v is Vector4 x ? x : default;
        public static void SetGlobalFloat(int nameID, float value) => s_Globals[nameID] = value;
        public static void SetGlobalMatrix(int nameID, Matrix4x4 value) => s_Globals[nameID] = value;
    }

    public class Material : Object
    {
        private const string ColorName = "_Color";
        private const string MainTexName = "_MainTex";

        private readonly Dictionary<int, object> m_Properties = new Dictionary<int, object>();
        private int m_RenderQueue = -1;

        public Material(Shader shader) => this.shader = shader;

        /// <summary>A copy of the source's name, shader, queue and properties.</summary>
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            m_RenderQueue = source.m_RenderQueue;
            foreach (KeyValuePair<int, object> property in source.m_Properties) m_Properties[property.Key] = property.Value;
        }

        public Shader shader { get; set; }

        /// <summary>The material's own queue, or its shader's while it has none (-1).</summary>
        public int renderQueue
        {
            get => m_RenderQueue >= 0 ? m_RenderQueue : shader != null ? shader.renderQueue : (int)Rendering.RenderQueue.Geometry;
            set => m_RenderQueue = value;
        }

        public Color color { get => Get(ColorName, default(Color)); set => m_Properties[Shader.PropertyToID(ColorName)] = value; }
        public Texture mainTexture { get => Get<Texture>(MainTexName, null); set => m_Properties[Shader.PropertyToID(MainTexName)] = value; }

        public bool HasProperty(int nameID) => m_Properties.ContainsKey(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        // Integers are stored as floats, as Unity's SetInt does.
        public void SetInt(int nameID, int value) => m_Properties[nameID] = (float)value;
        public void SetInt(string name, int value) => SetInt(Shader.PropertyToID(name), value);
        public int GetInt(int nameID) => (int)Get(nameID, 0f);
        public int GetInt(string name) => GetInt(Shader.PropertyToID(name));

        private T Get<T>(string name, T fallback) => Get(Shader.PropertyToID(name), fallback);
        private T Get<T>(int nameID, T fallback) => m_Properties.TryGetValue(nameID, out object value) && value is T t ? t : fallback;
    }
}

namespace UnityEngine.Rendering
{
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }

    public enum StencilOp { Keep = 0, Replace = 2 }

    public enum RenderQueue { Geometry = 2000, GeometryLast = 2500, Transparent = 3000 }
}
