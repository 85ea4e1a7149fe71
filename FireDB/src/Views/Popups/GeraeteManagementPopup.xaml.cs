/*
 * Pairs a string key with an AusruestungAktion (None, Waesche or Defekt) as one result.
 */
using CommunityToolkit.Maui.Views;
using FireDB.Services;
using FireDB.Views.Popups;

namespace FireDB.Views.Popups;

public sealed record AusruestungActionResult(string Key, AusruestungAktion Aktion);

public enum AusruestungAktion { None, Waesche, Defekt }
