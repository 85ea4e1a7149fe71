using FireDB.Host;
using FireDB.Server;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FireDB.Tests;

/// <summary>
/// A job's setting: the server stand-in in this process on its fixed ports, a fresh app data folder,
/// and the program started through the host stand-in as the start command does.
/// </summary>
public sealed class Shell : IAsyncDisposable
{
    public const string AdminUser = "admin", AdminPassword = "geheim", AdminRfid = "04A1B2C3", DeviceCode = "DEV-1234";
    public const string ServerAddress = "https://localhost:8000/";

    private Shell(FireDbServer server, HostSession host) { Server = server; Host = host; }

    public FireDbServer Server { get; }
    public HostSession Host { get; }

    /// <summary>Starts both; <paramref name="configured"/> stores the server address first, as a finished first run does.</summary>
    public static async Task<Shell> StartAsync(bool configured = true, ServerSettings? settings = null)
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("firedb-test-").FullName);
        FireDB.SessionState.ClearAuth();   // a new program starts with no one logged in, as the last test's may have left one
        var server = await FireDbServer.StartAsync(settings ?? new ServerSettings(AdminUser, AdminPassword, AdminRfid, DeviceCode));
        if (configured)
            new FireDB.Config.ClientConfigurationStore().Save(new Uri(ServerAddress), new Uri(ServerAddress), "test-server", "FireDB-Server");
        return new Shell(server, HostSession.Start());
    }

    /// <summary>The lines that log a user in at the start page with user name and password.</summary>
    public static string[] Login(string user = AdminUser, string password = AdminPassword) =>
        ["click Btn_Login", $"type Username_entry {user}", $"type rfid_entry {password}", "click Login_Main"];

    /// <summary>Runs the lines one after another and returns what the host printed after the last.</summary>
    public string Run(params string[] lines)
    {
        var page = Host.Show();
        foreach (var line in lines)
            page = Host.Execute(line);
        return page;
    }

    /// <summary>Shows the page until it holds the text (work the view starts after a delay, such as an autosave or a search's debounce).</summary>
    public string Until(string text)
    {
        var page = Host.Show();
        for (var until = DateTime.UtcNow.AddSeconds(15); !page.Contains(text) && DateTime.UtcNow < until; Thread.Sleep(300))
            page = Host.Show();
        return page;
    }

    public async ValueTask DisposeAsync()
    {
        Host.Dispose();
        await Server.DisposeAsync();
    }
}
