using System.IO;
using UnityEngine;

namespace MelvoDex;

/// <summary>
/// Finds an asset bundle that is already loaded under a file name, or loads it from disk.
/// </summary>
internal static class BundleFiles
{
    /// <summary>
    /// Returns where the bundle came from: an already loaded bundle with the same file name,
    /// a fresh load from <paramref name="path"/>, a missing file, or a failed load.
    /// </summary>
    internal static BundleSource FindOrLoad(string path, out AssetBundle bundle)
    {
        // Matching is on the file name alone, so any directory part of path is ignored when
        // reusing a bundle.
        string fileName = Path.GetFileName(path);

        // Reuse a loaded, non-scene bundle whose name matches the file name.
        foreach (AssetBundle loaded in AssetBundle.GetAllLoadedAssetBundles())
        {
            // Destroyed entries and streamed scene bundles are skipped, and case is ignored, so
            // "Foo.bundle" reuses a bundle named "foo.bundle".
            if (loaded != null && !loaded.isStreamedSceneAssetBundle &&
                string.Equals(loaded.name, fileName, System.StringComparison.OrdinalIgnoreCase))
            {
                bundle = loaded;
                return BundleSource.AlreadyLoaded;
            }
        }

        // The file is checked before loading, so a missing file is reported as NoFile rather than
        // OpenFailed.
        if (!File.Exists(path))
        {
            bundle = null;
            return BundleSource.NoFile;
        }

        bundle = AssetBundle.LoadFromFile(path);
        // LoadFromFile gives null on failure, which is reported as OpenFailed.
        return bundle != null ? BundleSource.LoadedFromFile : BundleSource.OpenFailed;
    }
}
