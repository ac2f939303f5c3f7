// Stand-in: namespace anchors of this stand-in assembly (filled by the files beside it).
namespace LethalCompanyInputUtils.Api { internal static class NamespaceAnchor { } }
