namespace FireDB.Models;

/// <summary>
/// Describes one member-data field shown to or exported by the application.
/// </summary>
public sealed record QuavivelMemberField(
    string CsvHeader,
    string Label,
    QuavivelFieldKind Kind,
    int? MaxLength = null,
    bool IsRequired = false,
    IReadOnlyList<string>? AllowedValues = null,
    IReadOnlyList<string>? CheckboxValues = null);

/// <summary>
/// Describes one related QUAVIVEL member-data section.
/// </summary>
public sealed record QuavivelMemberSection(
    string Name,
    string CsvPrefix,
    bool AllowsMultipleRecords,
    IReadOnlyList<QuavivelMemberField> Fields);
