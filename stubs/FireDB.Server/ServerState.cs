// Stand-in for the FireDB server: its in-memory data (collections of JSON objects with the master data loaded at start, sessions,
// messages, received mails, branding assets) and the settings it starts from.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace FireDB.Server;

/// <summary>
/// What the server starts with: a first admin user and the device code; its master data come from masterdata.json (ServerState).
/// </summary>
public sealed record ServerSettings(string? AdminUser, string? AdminPassword, string? AdminRfid, string? DeviceCode)
{
    public static ServerSettings FromEnvironment() => new(
        Environment.GetEnvironmentVariable("FIREDB_ADMIN_USER"),
        Environment.GetEnvironmentVariable("FIREDB_ADMIN_PASSWORD"),
        Environment.GetEnvironmentVariable("FIREDB_ADMIN_RFID"),
        Environment.GetEnvironmentVariable("FIREDB_DEVICE_CODE"));

    /// <summary>A server without an admin user is a new one: its discovery says UNINITIALIZED.</summary>
    public bool Initialized => !string.IsNullOrWhiteSpace(AdminUser) && !string.IsNullOrEmpty(AdminPassword);
}

public sealed class ServerState
{
    public ServerState(ServerSettings settings)
    {
        Settings = settings;
        DeviceCode = settings.DeviceCode;
        if (settings.Initialized)
            Admin = new JsonObject
            {
                ["mitglied_id"] = Guid.NewGuid().ToString("D"),
                ["username"] = settings.AdminUser,
                ["display_name"] = settings.AdminUser,
                ["role"] = "Admin",
                ["RFID_UID"] = settings.AdminRfid?.ToUpperInvariant(),
            };
        // The master data an administrator keeps and the app only reads (legal entities, rule types, inventory
        // categories, owners, locations, articles, stock positions): masterdata.json beside the server, collection route → its records.
        foreach (var (route, records) in JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "masterdata.json")))!.AsObject())
            Collection(route).AddRange(records!.AsArray().Select(r => (JsonObject)r!.DeepClone()));
    }

    public ServerSettings Settings { get; }
    /// <summary>The code a workstation must enter: the settings' one until an administrator changes it.</summary>
    public string? DeviceCode { get; set; }
    public string ServerId { get; } = Guid.NewGuid().ToString("D");
    public JsonObject? Admin { get; }
    public readonly object Gate = new();

    /// <summary>Collection route → its objects (see Collections.Table).</summary>
    public ConcurrentDictionary<string, List<JsonObject>> Collections { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Bearer token → user object.</summary>
    public ConcurrentDictionary<string, JsonObject> Sessions { get; } = new();
    /// <summary>Messages of the message service (8011), with their read/deleted state.</summary>
    public List<JsonObject> Messages { get; } = new();
    /// <summary>Mails handed to the e-mail service (8021) by email/send.</summary>
    public List<JsonObject> SentMails { get; } = new();
    /// <summary>Mails the e-mail monitor took in; stays empty, as no mailbox can be reached.</summary>
    public List<JsonObject> IngestedMails { get; } = new();
    public JsonObject? MailIngestSettings { get; set; }
    public ConcurrentDictionary<string, (byte[] Content, JsonObject Info)> BrandingAssets { get; } = new(StringComparer.OrdinalIgnoreCase);
    public JsonObject? PlatformSettings { get; set; }

    public List<JsonObject> Collection(string route) => Collections.GetOrAdd(route.Trim('/'), _ => new List<JsonObject>());

    /// <summary>The admin user, then every member (mitglied-quavivel) whose fields match.</summary>
    public IEnumerable<JsonObject> Users()
    {
        if (Admin is not null) yield return Admin;
        List<JsonObject> members;
        lock (Gate) members = Collection("mitglied-quavivel").ToList();
        foreach (var m in members) yield return m;
    }

    public JsonObject? FindUserById(string? id) =>
        id is null ? null : Users().FirstOrDefault(u => string.Equals(Json.Field(u, "mitglied_id"), id, StringComparison.OrdinalIgnoreCase));
}
