// Stand-in for the FireDB server: builds and starts it on loopback with HTTPS (the .NET development
// certificate): the API on one port, the message service and the e-mail service on two others.
// Tests start it in their own process through StartAsync; Program.cs starts it on 8000/8011/8021.
using System.Net;

namespace FireDB.Server;

public sealed class FireDbServer : IAsyncDisposable
{
    private FireDbServer(WebApplication app, ServerState state) { App = app; State = state; }

    public WebApplication App { get; }
    /// <summary>What the server holds (collections, sessions, messages, mails), for tests to read.</summary>
    public ServerState State { get; }

    public static async Task<FireDbServer> StartAsync(ServerSettings settings, int apiPort = 8000, int messagePort = 8011, int mailPort = 8021)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            foreach (var port in new[] { apiPort, messagePort, mailPort })
            {
                kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps());
                kestrel.Listen(IPAddress.IPv6Loopback, port, listen => listen.UseHttps());
            }
        });
        var app = builder.Build();
        var state = new ServerState(settings);
        app.UseWebSockets();

        var api = app.MapGroup("").RequireHost($"*:{apiPort}");
        api.MapShell(state);
        api.MapPlatform(state);
        api.MapPim(state);
        api.MapInventory(state);
        api.MapAdmin(state);
        api.MapShiftPlanning(state);
        api.MapIncidents(state);
        api.MapEquipment(state);
        api.MapRfid();
        api.MapMembers(state);
        api.MapCommunication(state);
        api.MapIncidentMedia(state);
        api.MapDuties(state);
        api.MapVehicles(state);
        api.MapBreathingProtection(state);
        api.MapDrinks(state);
        api.MapAccessAdministration(state);
        api.MapAlarmRules(state);
        api.MapIncidentCommand(state);
        api.MapAdministration(state);
        api.MapOrderTemplates(state);
        api.MapPimPath(state);
        api.MapPimOrders(state);
        api.MapPimSolicitations(state);
        api.MapCollections(state);
        app.MapGroup("").RequireHost($"*:{messagePort}").MapMessages(state);
        app.MapGroup("").RequireHost($"*:{mailPort}").MapMail(state);

        await app.StartAsync();
        return new FireDbServer(app, state);
    }

    public async ValueTask DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
    }
}
