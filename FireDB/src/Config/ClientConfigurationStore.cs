/*
 * Loads and saves the client's server settings as indented JSON under the user's local application
 * data folder. Current holds the accepted record and IsConfigured tests it. Load and Save both
 * also set SessionState.ApiBaseUrl from the server URL. Load keeps a file only if it is schema 2
 * with two absolute URLs. Otherwise, or on an IO or JSON error, Current stays null.
 */
using System;
using System.IO;
using System.Text.Json;

namespace FireDB.Config;

/// <summary>
/// Verwaltet die lokal gespeicherte Client-Konfiguration.
/// </summary>
public sealed class ClientConfigurationStore
{
    private readonly string _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FireDB", "Client", "client-config.json");

    public ClientConfiguration? Current { get; private set; }

    public bool IsConfigured => Current is not null;

    public void Load()
    {
        try
        {
            if (!File.Exists(_path))
                return;
            Current = JsonSerializer.Deserialize<ClientConfiguration>(File.ReadAllText(_path));
            // A record with Schema 1, or with a relative ApiBaseUrl such as "api/", falls to the
            // else branch and Current is reset to null.
            if (Current is { Schema: 2 } configuration &&
                Uri.TryCreate(configuration.ServerBaseUrl, UriKind.Absolute, out var serverBaseUri) &&
                Uri.TryCreate(configuration.ApiBaseUrl, UriKind.Absolute, out _))
            {
                // The session base comes from the server URL, not from the stored ApiBaseUrl, and
                // its trailing slash is removed.
                SessionState.ApiBaseUrl = FireDB.Client.Installer.ServerDiscoveryClient.ResolveApplicationBase(serverBaseUri).AbsoluteUri.TrimEnd('/');
            }
            else
            {
                Current = null;
            }
        }
        catch (IOException) { Current = null; }
        catch (JsonException) { Current = null; }
    }

    public void Save(Uri serverBaseUri, Uri apiBaseUri, string serverId, string displayName)
    {
        var configuration = new ClientConfiguration(
            Schema: 2,
            ServerBaseUrl: serverBaseUri.AbsoluteUri.TrimEnd('/'),
            ApiBaseUrl: apiBaseUri.AbsoluteUri,
            ServerId: serverId,
            ServerDisplayName: displayName);
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Writing the temp file first and then moving it over the target keeps a failed write from
        // truncating the existing configuration.
        var temp = _path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(configuration, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, _path, overwrite: true);
        Current = configuration;
        SessionState.ApiBaseUrl = FireDB.Client.Installer.ServerDiscoveryClient.ResolveApplicationBase(serverBaseUri).AbsoluteUri.TrimEnd('/');
    }
}
