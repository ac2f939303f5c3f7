// Stand-in for the Unity engine: the shared class hierarchy of the engine stand-in. Every engine type is partial so
// that each area (core object model, physics, rendering, audio, UI, input) adds its members in its own files.
namespace UnityEngine
{
    public partial class Object { }
    public partial class Component : Object { }
    public partial class Behaviour : Component { }
    public partial class MonoBehaviour : Behaviour { }
    public sealed partial class GameObject : Object { }
    public partial class Transform : Component { }
    public partial class RectTransform : Transform { }
}
