// Stand-in for CommunityToolkit.Maui (not served here). The parts name these namespaces in using
// directives but call nothing from them; each holds one marker so the namespace exists.
namespace CommunityToolkit.Maui.Markup { internal static class NamespaceMarker { } }
namespace CommunityToolkit.Maui.Animations { internal static class NamespaceMarker { } }
namespace CommunityToolkit.Maui.Core.Extensions { internal static class NamespaceMarker { } }
