// Stand-in for the Unity engine: host-part hook for the game's own prefab assets, loaded with the game's data and so in
// no scene (Resources.FindObjectsOfTypeAll finds them; their scripts do not run until instantiated).
namespace UnityEngine
{
    public static class GameData
    {
        public static GameObject CreatePrefabAsset(string name)
        {
            var prefab = new GameObject(name);
            prefab.SetSceneRecursive(0);
            return prefab;
        }
    }
}
