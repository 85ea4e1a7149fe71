namespace FireDB.Shared.Navigation;

/// <summary>
/// Modulunabhängige Navigationsadresse für referenzierbare Ressourcen. Module übergeben nur
/// Ressourcentyp/Id (und optional eine Aktion).
/// </summary>
/// <param name="Module">Logischer Modulbezeichner (z. B. <c>members</c>).</param>
/// <param name="ResourceType">Logischer Ressourcentyp (z. B. <c>member</c>).</param>
/// <param name="ResourceId">Optionale Ressourcenkennung.</param>
/// <param name="Action">Optionale Aktion/Unterseite (z. B. <c>edit</c>).</param>
public sealed record ResourceNavigationRequest(
    string Module,
    string ResourceType,
    string? ResourceId = null,
    string? Action = null);
