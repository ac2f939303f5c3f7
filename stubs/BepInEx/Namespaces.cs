// Stand-in: namespace anchors of this stand-in assembly (filled by the files beside it).
namespace BepInEx { internal static class NamespaceAnchor { } }
namespace BepInEx.Logging { internal static class NamespaceAnchor { } }
namespace BepInEx.Configuration { internal static class NamespaceAnchor { } }
namespace BepInEx.Bootstrap { internal static class NamespaceAnchor { } }
