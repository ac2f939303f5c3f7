// Stand-in: namespace anchors of this stand-in assembly (filled by the files beside it).
namespace GameNetcodeStuff { internal static class NamespaceAnchor { } }
namespace DunGen { internal static class NamespaceAnchor { } }
