// Stand-in: namespace anchors of this stand-in assembly (filled by the files beside it).
namespace ZENRIRIXInteractions.InteractionAnimationApi { internal static class NamespaceAnchor { } }
