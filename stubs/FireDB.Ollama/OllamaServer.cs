// Stand-in for the Ollama model server (127.0.0.1:11434), which is an outside program: only the route
// the app calls, GET /api/tags, listing the models it was started with. No model runs here.
using System.Net;

namespace FireDB.Ollama;

public sealed class OllamaServer : IAsyncDisposable
{
    private OllamaServer(WebApplication app) => App = app;

    public WebApplication App { get; }

    public static async Task<OllamaServer> StartAsync(IEnumerable<string> models, int port = 11434)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
        var app = builder.Build();
        var names = models.ToList();
        app.MapGet("/api/tags", () => new { models = names.Select(name => new { name, model = name }) });
        await app.StartAsync();
        return new OllamaServer(app);
    }

    public async ValueTask DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
    }
}
