/*
 * Pairs a key string with a value string as immutable data.
 */
namespace FireDB.Views;

/// <summary>
/// Two rows are equal when both strings match, whatever their references.
/// </summary>
public record InfoRow(string Key, string Value);
