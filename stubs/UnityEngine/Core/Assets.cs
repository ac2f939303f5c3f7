// Stand-in for the Unity engine: AssetBundle (placeholder bundle files that list asset names, each optionally followed by
// ": Component, ..." naming the engine components a placeholder prefab carries), Resources and Screen.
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
        private readonly Dictionary<string, string[]> _components = new Dictionary<string, string[]>();

        private AssetBundle(string path, string[] assetNames)
        {
            _path = path;
            _assetNames = assetNames;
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
            string[] lines = File.ReadAllLines(path)
                .Select(line => line.Trim())
                .Where(line => line.Length > 0 && !line.StartsWith("#"))
                .ToArray();
            // "Name : ParticleSystem, Light" lists the engine components a placeholder prefab carries (still no art).
            string[] names = lines.Select(line => line.Split(':')[0].Trim()).ToArray();
            var bundle = new AssetBundle(fullPath, names);
            foreach (string line in lines.Where(l => l.Contains(':')))
                bundle._components[line.Split(':')[0].Trim()] = line.Split(':')[1].Split(',').Select(c => c.Trim()).Where(c => c.Length > 0).ToArray();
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
                if (_components.TryGetValue(listed, out string[] components))
                {
                    foreach (string component in components)
                    {
                        Type componentType = typeof(GameObject).Assembly.GetTypes().FirstOrDefault(t => t.Name == component && typeof(Component).IsAssignableFrom(t));
                        if (componentType != null) go.AddComponent(componentType);
                    }
                }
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
