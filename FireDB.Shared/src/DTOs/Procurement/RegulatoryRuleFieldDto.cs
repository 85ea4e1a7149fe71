/*
 * Immutable record for one rule input field; Options defaults to null.
 */
using System.Collections.Generic;
namespace FireDB.Shared.DTOs.Procurement;

public sealed record RegulatoryRuleFieldDto(string Key, string Label, string FieldType, bool Required, IReadOnlyList<string>? Options = null);
