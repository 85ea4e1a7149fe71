/*
 * String constants for the seven telephone adapter capabilities. Each value spells out its own
 * field name.
 */
namespace FireDB.Services.Telefonie;

/// <summary>
/// Definiert die kanonischen Fähigkeitszeichenketten der Telefonadapter.
/// </summary>
public static class TelefonCapabilities
{
    public const string Dial = "Dial";
    public const string Discover = "Discover";
    public const string CheckConnection = "CheckConnection";
    public const string PhonebookSync = "PhonebookSync";
    public const string IncomingCalls = "IncomingCalls";
    public const string Presence = "Presence";
    public const string Provisioning = "Provisioning";
}
