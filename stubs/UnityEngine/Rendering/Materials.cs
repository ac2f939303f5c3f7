// Stand-in for the Unity engine: materials, shaders and property blocks (property tables; nothing is drawn).
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        /// <summary>
        /// Always true in this stub, whereas Unity reports whether the shader can run on the
        /// current hardware.
        /// </summary>
        public bool isSupported => true;

        // Every name resolves to a shader object: the stand-in for the built-in and pipeline shaders.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (!Loaded.TryGetValue(name, out Shader shader) || shader == null)
            {
                shader = new Shader { name = name };
                Loaded[name] = shader;
            }
            return shader;
        }

        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out int id))
                {
                    id = Ids.Count + 1;
                    Ids[name] = id;
                }
                return id;
            }
        }
    }

    public partial class Material : Object
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        internal List<KeyValuePair<int, object>> Properties = new List<KeyValuePair<int, object>>();
        internal List<string> Keywords = new List<string>();

        // A blank material (an asset loaded from a placeholder bundle) uses the engine's default shader.
        private Material() : this(Shader.Find("Standard"))
        {
        }

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            Properties = new List<KeyValuePair<int, object>>(source.Properties);
            Keywords = new List<string>(source.Keywords);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Color color
        {
            get => GetColor(ColorId);
            set => SetColor(ColorId, value);
        }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        // The stand-in shaders declare every property, so a material with a shader has them all.
        public bool HasProperty(int nameID) => shader != null || PropertyList.TryGet(Properties, nameID, out _);

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => PropertyList.Set(Properties, nameID, value);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => PropertyList.TryGet(Properties, nameID, out object v) && v is Color c ? c : Color.white;

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => PropertyList.Set(Properties, nameID, value);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => PropertyList.TryGet(Properties, nameID, out object v) && v is float f ? f : 0f;

        public void SetInt(string name, int value) => SetFloat(Shader.PropertyToID(name), value);

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => PropertyList.Set(Properties, nameID, value);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => PropertyList.TryGet(Properties, nameID, out object v) ? v as Texture : null;

        public void EnableKeyword(string keyword)
        {
            if (!Keywords.Contains(keyword))
            {
                Keywords.Add(keyword);
            }
        }

        public void DisableKeyword(string keyword) => Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => Keywords.Contains(keyword);
    }

    public partial class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> Properties = new Dictionary<int, object>();

        public void SetColor(int nameID, Color value) => Properties[nameID] = value;
    }
}
