// Stand-in for the Unity engine: scenes (one active scene plus the DontDestroyOnLoad scene).
using System;

namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        private readonly int _handle;

        internal Scene(int handle)
        {
            _handle = handle;
        }

        public int handle => _handle;

        public string name => _handle == SceneManager.ActiveHandle ? SceneManager.ActiveSceneName
            : _handle == SceneManager.DontDestroyOnLoadHandle ? "DontDestroyOnLoad" : null;

        public bool isLoaded => _handle != 0;

        public bool IsValid() => _handle != 0;

        public static bool operator ==(Scene a, Scene b) => a._handle == b._handle;
        public static bool operator !=(Scene a, Scene b) => a._handle != b._handle;

        public bool Equals(Scene other) => _handle == other._handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => _handle;
    }

    public static class SceneManager
    {
        internal const int ActiveHandle = 1;
        internal const int DontDestroyOnLoadHandle = 2;
        internal static string ActiveSceneName = "SampleSceneRelay";

        public static Scene GetActiveScene() => new Scene(ActiveHandle);

        // The named scene replaces the active one: every object of the active scene is destroyed at the end of the
        // frame (DontDestroyOnLoad objects stay); what the new scene holds, the host's part builds.
        public static void LoadScene(string sceneName)
        {
            foreach (Object o in Object.LiveObjects())
            {
                if (o is GameObject go && go.SceneHandle == ActiveHandle && (object)go.transform._parent == null) Object.Destroy(go);
            }
            ActiveSceneName = sceneName;
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (!go || !scene.IsValid()) throw new ArgumentException("A valid GameObject and a valid, loaded scene are required.");
            if ((object)go.transform._parent != null) throw new ArgumentException("Only root GameObjects can be moved to a scene.");
            go.SetSceneRecursive(scene.handle);
        }
    }
}
