using FireDB.Assistant;
using FireDB.Ollama;
using Xunit;

namespace FireDB.Tests;

/// <summary>
/// The assistant (part 004 and the app's KI views): the local assistant service and Ollama run as
/// their stand-ins on loopback beside the FireDB server stand-in; the admin opens the KI-Avatar tile.
/// </summary>
public class ShellAssistantTests
{
    private sealed class Setting(Shell shell, AssistantService assistant, OllamaServer ollama) : IAsyncDisposable
    {
        public Shell Shell { get; } = shell;
        public AssistantService Assistant { get; } = assistant;
        public string Run(params string[] lines) => Shell.Run(lines);

        public async ValueTask DisposeAsync()
        {
            await Shell.DisposeAsync();
            await Assistant.DisposeAsync();
            await ollama.DisposeAsync();
        }
    }

    private static async Task<Setting> StartAtKIAvatarAsync()
    {
        var setting = new Setting(await Shell.StartAsync(), await AssistantService.StartAsync(), await OllamaServer.StartAsync(["llama3.2"]));
        var page = setting.Run([.. Shell.Login(), "click BtnAdmin", "click KI-Avatar"]);
        Assert.Contains("LblFooter: KI-Avatar Verwaltung bereit.", page);
        return setting;
    }

    [Fact]
    public async Task TextTurnIsAnsweredThroughTheServiceWithTheViewAndShowsInTheOverlay()
    {
        await using var setting = await StartAtKIAvatarAsync();
        Assert.Equal("KI-Avatar Verwaltung", (string?)setting.Assistant.Context?["currentViewTitle"]);

        var page = setting.Run("type EditorManualVoiceText Wie viele Fahrzeuge haben wir?", "click BtnManualVoiceTurn");
        Assert.Contains("LblLastAssistantTextLive: Stand-in-Antwort auf \"Wie viele Fahrzeuge haben wir?\" (Ansicht: KI-Avatar Verwaltung).", page);
        page = setting.Run("type EditorManualVoiceText Wer hat Dienst?", "click BtnManualVoiceTurn");
        Assert.Contains("Transcript: Wer hat Dienst?", page);

        Assert.Contains("Bitte zuerst einen Text eingeben.", setting.Run("type EditorManualVoiceText  ", "click BtnManualVoiceTurn"));
        setting.Run("OK");
        Assert.Equal(["Wie viele Fahrzeuge haben wir?", "Wer hat Dienst?"], setting.Assistant.Turns.Select(t => t.Text));

        page = setting.Run("click btn_home", "click AssistantOverlayMiniButton");
        Assert.Contains("LblContext: View: Startseite • Route: llm", page);
    }
}
