using FireDB.Models;

namespace FireDB.ViewModels.Aao;

/// <summary>
/// Beschreibt ein Editor-Feld für die AAO Terminal-UI.
/// Wird vom View genutzt, um dynamisch Kind/Nachricht/Abschnitt/Termin/Stichwort zu rendern.
/// </summary>
public sealed record AaoEditorField(
    string Key,
    string Label,
    AaoFieldKind Kind,
    bool Required = false,
    IReadOnlyList<string>? Options = null);
