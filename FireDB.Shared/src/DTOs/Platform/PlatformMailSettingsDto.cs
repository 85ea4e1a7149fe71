using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Platform;

/// <summary>
/// Mailbox settings; the password itself never travels, only whether one is stored and when.
/// </summary>
public sealed record PlatformMailSettingsDto(
    [property: JsonPropertyName("mailboxAddress")] string? MailboxAddress,
    [property: JsonPropertyName("displayName")] string? DisplayName,
    [property: JsonPropertyName("username")] string? Username,
    [property: JsonPropertyName("smtpHost")] string? SmtpHost,
    [property: JsonPropertyName("smtpPort")] int? SmtpPort,
    [property: JsonPropertyName("smtpSecurityMode")] string? SmtpSecurityMode,
    [property: JsonPropertyName("imapHost")] string? ImapHost,
    [property: JsonPropertyName("imapPort")] int? ImapPort,
    [property: JsonPropertyName("imapSecurityMode")] string? ImapSecurityMode,
    [property: JsonPropertyName("hasPassword")] bool HasPassword,
    [property: JsonPropertyName("credentialUpdatedAtUtc")] DateTimeOffset? CredentialUpdatedAtUtc);
