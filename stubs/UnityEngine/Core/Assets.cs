// Stand-in for the Unity engine: AssetBundle (placeholder bundle files that list asset names), Resources and Screen.
// Placeholder bundle format: plain text, one asset name a line, '#' starts a comment; LoadAsset gives a blank asset
// of the asked type for each listed name. A line "Asset/Child" (deeper: "Asset/A/B") is no asset of its own: it adds
// a child object to the GameObject that LoadAsset gives for the listed asset "Asset". Words after a name set that
// object up: "at=x,y,z" its local position, the name of an engine component (e.g. "MeshRenderer", "ParticleSystem")
// adds that component, and "BoxCollider" a box collider with "center=x,y,z", "size=x,y,z" and "trigger" (isTrigger).
// Example: "BA_WallMount_Long/Body at=0,0,0.1 BoxCollider size=1.2,0.4,0.2".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private static readonly List<AssetBundle> s_loaded = new List<AssetBundle>();

        private readonly string _path;
        private readonly string[] _assetNames;
        private readonly Dictionary<(string, Type), Object> _assets = new Dictionary<(string, Type), Object>();
        private readonly string[] _childLines;

        private AssetBundle(string path, string[] lines)
        {
            _path = path;
            // A line whose first word holds a '/' after another listed name describes a child of that asset; the
            // words after a name set that object up.
            string First(string line) => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)[0];
            var roots = new HashSet<string>(lines.Select(First).Where(n => n.IndexOf('/') < 0), StringComparer.OrdinalIgnoreCase);
            _childLines = lines.Where(l => roots.Contains(First(l).Split('/')[0])).ToArray();
            _assetNames = lines.Select(First).Where(n => n.IndexOf('/') < 0 || !roots.Contains(n.Split('/')[0])).ToArray();
            name = Path.GetFileName(path);
        }

        public bool isStreamedSceneAssetBundle => false;

        public static AssetBundle LoadFromFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            string fullPath = Path.GetFullPath(path);
            if (GetAllLoadedAssetBundles().Any(b => string.Equals(b._path, fullPath, StringComparison.OrdinalIgnoreCase)))
            {
                Debug.LogError("The AssetBundle '" + path + "' can't be loaded because another AssetBundle with the same files is already loaded.");
                return null;
            }
            string[] names = File.ReadAllLines(path)
                .Select(line => line.Trim())
                .Where(line => line.Length > 0 && !line.StartsWith("#"))
                .ToArray();
            var bundle = new AssetBundle(fullPath, names);
            s_loaded.Add(bundle);
            return bundle;
        }

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles()
        {
            s_loaded.RemoveAll(b => !b);
            return s_loaded.ToArray();
        }

        private string Resolve(string assetName)
        {
            if (string.IsNullOrEmpty(assetName)) return null;
            foreach (string listed in _assetNames)
            {
                if (string.Equals(listed, assetName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(Path.GetFileName(listed), assetName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(Path.GetFileNameWithoutExtension(listed), assetName, StringComparison.OrdinalIgnoreCase))
                {
                    return listed;
                }
            }
            return null;
        }

        public bool Contains(string name) => Resolve(name) != null;

        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));

        public Object LoadAsset(string name, Type type)
        {
            string listed = Resolve(name);
            if (listed == null) return null;
            if (_assets.TryGetValue((listed, type), out Object asset) && asset) return asset;
            string assetName = Path.GetFileNameWithoutExtension(listed);
            if (type == typeof(GameObject))
            {
                var go = new GameObject(assetName);
                AddChildren(go, listed);
                go.SetSceneRecursive(0);
                asset = go;
            }
            else
            {
                asset = CreateBlank(type);
                asset.name = assetName;
            }
            _assets[(listed, type)] = asset;
            return asset;
        }

        private void AddChildren(GameObject root, string listed)
        {
            foreach (string line in _childLines)
            {
                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                string[] path = words[0].Split('/');
                if (!string.Equals(path[0], listed, StringComparison.OrdinalIgnoreCase)) continue;
                // The name's own line sets the asset itself up.
                Transform node = root.transform;
                for (int i = 1; i < path.Length; i++)
                {
                    Transform next = node.Find(path[i]);
                    if (next == null)
                    {
                        next = new GameObject(path[i]).transform;
                        next.SetParent(node, false);
                    }
                    node = next;
                }
                BoxCollider box = null;
                foreach (string word in words.Skip(1))
                {
                    Type component = typeof(Component).Assembly.GetType("UnityEngine." + word);
                    if (word == "BoxCollider") box = node.gameObject.AddComponent<BoxCollider>();
                    else if (component != null && typeof(Component).IsAssignableFrom(component)) node.gameObject.AddComponent(component);
                    else if (word == "trigger" && box != null) box.isTrigger = true;
                    else if (word.StartsWith("at=")) node.localPosition = ParseVector(word.Substring(3));
                    else if (word.StartsWith("center=") && box != null) box.center = ParseVector(word.Substring(7));
                    else if (word.StartsWith("size=") && box != null) box.size = ParseVector(word.Substring(5));
                }
            }
        }

        private static Vector3 ParseVector(string text)
        {
            float[] v = text.Split(',').Select(p => float.Parse(p, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(v[0], v[1], v[2]);
        }

        internal static Object CreateBlank(Type type)
        {
            try
            {
                return (Object)Activator.CreateInstance(type, true);
            }
            catch (MissingMethodException)
            {
                var blank = (Object)RuntimeHelpers.GetUninitializedObject(type);
                blank.Register();
                return blank;
            }
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.LiveObjects().OfType<T>().ToArray();
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
}
