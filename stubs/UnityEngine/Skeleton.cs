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

namespace UnityEngine.UI { internal static class NamespaceAnchor { } }
namespace UnityEngine.AI { internal static class NamespaceAnchor { } }
namespace UnityEngine.Audio { internal static class NamespaceAnchor { } }
namespace UnityEngine.Rendering { internal static class NamespaceAnchor { } }
namespace UnityEngine.Rendering.HighDefinition { internal static class NamespaceAnchor { } }
namespace UnityEngine.Events { internal static class NamespaceAnchor { } }
namespace UnityEngine.InputSystem { internal static class NamespaceAnchor { } }
namespace UnityEngine.InputSystem.Utilities { internal static class NamespaceAnchor { } }
namespace Unity.Collections { internal static class NamespaceAnchor { } }
namespace TMPro { internal static class NamespaceAnchor { } }
