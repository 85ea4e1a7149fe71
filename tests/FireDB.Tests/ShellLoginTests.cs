/*
 * Each test starts a configured shell and checks the page's status label and login button image
 * along with the server's session list, so a login's outcome is confirmed on both the client and
 * the server side.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace FireDB.Tests;

/// <summary>The shell's login jobs, run from the start through the host: user name and password, a wrong password, logout, RFID card.</summary>
public class ShellLoginTests
{
    [Fact]
    public async Task LogsInWithUserNameAndPassword()
    {
        await using var shell = await Shell.StartAsync(configured: true);
        var page = shell.Run(Shell.Login());
        Assert.Contains("LoginStatusLabel: Willkommen, admin (Admin)!", page);
        Assert.Contains("Btn_Login: btn_logout.png", page);
        // One login leaves exactly one session on the server.
        Assert.Single(shell.Server.State.Sessions);
    }

    [Fact]
    public async Task WrongPasswordIsRefused()
    {
        await using var shell = await Shell.StartAsync(configured: true);
        var page = shell.Run(Shell.Login(Shell.AdminUser, "falsch"));
        Assert.Contains("LoginStatusLabel: Login fehlgeschlagen. Bitte überprüfe deine Eingaben.", page);
        Assert.Contains("Btn_Login: btn_login.png", page);
        Assert.Empty(shell.Server.State.Sessions);
    }

    [Fact]
    public async Task LogsOut()
    {
        await using var shell = await Shell.StartAsync(configured: true);
        shell.Run(Shell.Login());
        // Logout first asks for confirmation.
        Assert.Contains("ALERT: Logout", shell.Run("click Btn_Login"));
        var page = shell.Run("Ja");
        Assert.Contains("LoginStatusLabel: Warte auf RFID…", page);
        Assert.Contains("Btn_Login: btn_login.png", page);
        Assert.DoesNotContain("BtnAdmin", page);
    }

    [Fact]
    public async Task LogsInWithRfidCardAtTheReader()
    {
        await using var shell = await Shell.StartAsync(configured: true);
        using var reader = new HttpClient { BaseAddress = new Uri(Shell.ServerAddress) };
        // The card is presented once the app's rfid/ws socket listens (the reader reports where it delivered the scan).
        for (int i = 0; i < 50; i++, await Task.Delay(200))
            if ((await (await reader.PostAsJsonAsync("rfid/reader/scan", new { uid = Shell.AdminRfid })).Content.ReadAsStringAsync()).Contains("\"delivered\":1"))
                break;
        // "show" only renders the current page, because the login came through the reader's socket
        // delivery and not through a step.
        var page = shell.Run("show");
        Assert.Contains("LoginStatusLabel: Willkommen, admin (Admin)!", page);
        Assert.Single(shell.Server.State.Sessions);
    }

    [Fact]
    public async Task AMembersRfidCardOpensTheStartPageNotTheAdminView()
    {
        await using var shell = await Shell.StartAsync(configured: true);
        // A member with an app user and an RFID uid, but without the admin role, is added under
        // the Gate lock.
        lock (shell.Server.State.Gate)
            shell.Server.State.Collection("mitglied-quavivel").Add(new JsonObject
            {
                ["mitglied_id"] = Guid.NewGuid().ToString("D"), ["APP_USERNAME"] = "max", ["APP_PASSWORT"] = "pw", ["VORNAME"] = "Max", ["RFID_UID"] = "04DD0001",
            });
        // The card uid can also be typed into rfid_entry.
        var page = shell.Run("click Btn_Login", "type rfid_entry 04DD0001", "click Login_Main");
        Assert.Contains("LoginStatusLabel: Willkommen, Max", page);
        Assert.Contains("AktuellerEinsatzLabel", page);
        // The admin-only control is absent for a member.
        Assert.DoesNotContain("Admin_AAO_Open", page);
    }
}
