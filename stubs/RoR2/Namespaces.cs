// Stand-in for namespaces of the game that src imports with `using` but takes no type from.
namespace HG { internal static class NamespaceAnchor { } }
namespace RoR2.Artifacts { internal static class NamespaceAnchor { } }
