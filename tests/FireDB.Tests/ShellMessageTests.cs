/*
 * Starts a shell logged in as the admin and checks its two message paths. A support request typed
 * into the support view must show a confirmation and leave exactly one mail on the server. A
 * message posted straight to the message service must appear as a toast, open on click, and be
 * marked read by the admin once acknowledged.
 */
using System.Net.Http.Json;
using Xunit;

namespace FireDB.Tests;

/// <summary>The shell's support request (e-mail service, 8021) and its message toast (message service, 8011).</summary>
public class ShellMessageTests
{
    /// <summary>
    /// Returns the shell undisposed; each caller owns it through await using.
    /// </summary>
    private static async Task<Shell> StartLoggedInAsync()
    {
        var shell = await Shell.StartAsync();
        var page = shell.Run(Shell.Login());
        Assert.Contains("Willkommen, admin", page);
        return shell;
    }

    [Fact]
    public async Task SupportRequestReachesTheEmailService()
    {
        await using var shell = await StartLoggedInAsync();
        var page = shell.Run("click BtnSupport", "pick SupportPicker Fehler melden", "type SupportMessageEditor Drucker druckt nicht", "click Absenden");

        Assert.Contains("Dein Support-Ticket wurde per E-Mail versendet.", page);
        var mail = Assert.Single(shell.Server.State.SentMails);
        Assert.Equal("FireDB Support - Fehler melden", (string?)mail["subject"]);
        Assert.Contains("Nachricht:\nDrucker druckt nicht", (string?)mail["text"]);
        Assert.Contains("User: admin", (string?)mail["text"]);
    }

    [Fact]
    public async Task IncomingMessageShowsAsToastAndIsAcknowledged()
    {
        await using var shell = await StartLoggedInAsync();
        // The admin is both sender and recipient, so the toast's meta line names the admin and
        // read_by must carry the same id.
        var me = (string)shell.Server.State.Admin!["mitglied_id"]!;
        using var http = new HttpClient();
        (await http.PostAsJsonAsync("https://localhost:8011/send", new { sender_uuid = me, recipient_uuid = me, subject = "Übung Freitag", body = "Treffen 19 Uhr am Gerätehaus" }))
            .EnsureSuccessStatusCode();

        var page = shell.Run("show");
        // The toast arrives asynchronously, so the page is rendered again every half second for up
        // to fifteen seconds. If it never shows, the asserts below fail.
        for (var until = DateTime.UtcNow.AddSeconds(15); !page.Contains("Übung Freitag") && DateTime.UtcNow < until; Thread.Sleep(500))
            page = shell.Run("show");
        Assert.Contains("MsgToastSubject: Übung Freitag", page);
        Assert.Contains("MsgToastMeta: admin •", page);

        Assert.Contains("Treffen 19 Uhr am Gerätehaus", shell.Run("click MsgToastSubject"));
        // OK acknowledges the opened message, which is what sets is_read and read_by on the stored
        // record.
        page = shell.Run("OK");

        var message = Assert.Single(shell.Server.State.Messages);
        Assert.True((bool?)message["is_read"]);
        Assert.Equal(me, (string?)message["read_by"]);
        Assert.DoesNotContain("Übung Freitag", page);
    }
}
