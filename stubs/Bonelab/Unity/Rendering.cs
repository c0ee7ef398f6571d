// Stand-in for Unity's rendering (UnityEngine, UnityEngine.Rendering, UnityEngine.XR): nothing is drawn.
// Materials keep their shader, queue, colours and textures; Shader.Find gives a supported shader of that
// name unless the level lacks it (Shader.Missing, set by the host).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Shader : Object
    {
        internal static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();
        // shaders the loaded level doesn't have (set by the host)
        public static readonly HashSet<string> Missing = new HashSet<string>();

        public bool isSupported => true;
        public int passCount => 1;

        public static Shader Find(string name)
        {
            if (Missing.Contains(name)) return null;
            if (!Loaded.TryGetValue(name, out var s)) Loaded[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        public TextureWrapMode wrapMode { get; set; }
        private Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { }
        public void SetPixels(Color[] colors) { _pixels = colors; }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        private readonly List<string> _keywords = new List<string>();

        public Material(Shader shader) { this.shader = shader; renderQueue = 2000; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            _colors = new Dictionary<string, Color>(source._colors);
            _floats = new Dictionary<string, float>(source._floats);
            _textures = new Dictionary<string, Texture>(source._textures);
            _keywords = new List<string>(source._keywords);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; }
        public string[] shaderKeywords => _keywords.ToArray();

        /// <summary>
        /// Always true, whereas Unity returns true only when the material's shader declares that
        /// property.
        /// </summary>
        public bool HasProperty(string name) => true;
        public void SetColor(string name, Color value) { _colors[name] = value; }
        public void SetFloat(string name, float value) { _floats[name] = value; }
        public void SetTexture(string name, Texture value) { _textures[name] = value; }
        /// <summary>
        /// Scale and offset are dropped here and in SetTextureOffset. Unity stores them on the
        /// material.
        /// </summary>
        public void SetTextureScale(string name, Vector2 value) { }
        public void SetTextureOffset(string name, Vector2 value) { }
        public void EnableKeyword(string keyword) { if (!_keywords.Contains(keyword)) _keywords.Add(keyword); }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
        public Material material
        {
            // Gives the shared material itself and creates one only when none is set. Unity gives
            // the renderer its own copy of the shared material on first access.
            get => sharedMaterial ?? (sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")));
            set => sharedMaterial = value;
        }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public class MeshRenderer : Renderer { }

    public class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.XR
{
    public static class XRDevice
    {
        // the headset runs at the host's frame rate
        public static float refreshRate => Time.unscaledDeltaTime > 0f ? 1f / Time.unscaledDeltaTime : 0f;
    }
}
