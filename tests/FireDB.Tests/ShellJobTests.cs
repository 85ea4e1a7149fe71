/*
 * Runs the first-start flow of a shell started without configuration: the server address is typed
 * and connected, then a device code is checked. One test reaches the main page and finds the
 * server's id stored in the client configuration, after which a login session works too. On a new
 * server the initialisation stops at a product key that cannot be confirmed online, and no user is
 * created. A wrong device code keeps the first-run page open.
 */
using FireDB.Server;
using Xunit;

namespace FireDB.Tests;

public class ShellJobTests
{
    [Fact]
    public async Task FirstRunConnectsTheDeviceAndOpensTheMainPage()
    {
        await using var shell = await Shell.StartAsync(configured: false);
        var page = shell.Run($"type https://firedb.example.de {Shell.ServerAddress}", "click Verbinden");
        Assert.Contains("FireDB-Server erkannt: FireDB-Server", page);
        page = shell.Run("check CheckBox", $"type Gerätecode {Shell.DeviceCode}", "click Gerätecode prüfen");
        Assert.Contains("== MainPage", page);
        // A fresh store loaded from disk must carry the connected server's id.
        var stored = new FireDB.Config.ClientConfigurationStore();
        stored.Load();
        Assert.Equal(shell.Server.State.ServerId, stored.Current?.ServerId);

        // The session that began before the address was stored reaches the server too: an admin's access opens a view.
        page = shell.Run([.. Shell.Login(), "click BtnAtemschutz"]);
        Assert.Contains("Btn_PAGzuweisenEinsatz", page);
    }

    [Fact]
    public async Task FirstRunOnANewServerStopsAtTheRefusedProductKey()
    {
        await using var shell = await Shell.StartAsync(configured: false, new ServerSettings(null, null, null, Shell.DeviceCode));
        var page = shell.Run($"type https://firedb.example.de {Shell.ServerAddress}", "click Verbinden");
        Assert.Contains("Neuer FireDB-Server erkannt", page);
        page = shell.Run($"type Gerätecode {Shell.DeviceCode}", "click Gerätecode prüfen");
        Assert.Contains("Gerät berechtigt", page);
        page = shell.Run("type Bootstrap-Code BOOT-0001", "type Produkt-Key ABCD-EFGH-IJKL", "type Benutzername chef",
            "type Passwort geheim1", "type Passwort wiederholen geheim1", "click FireDB initialisieren");
        Assert.Contains("Die Lizenz konnte derzeit nicht online bestätigt werden.", page);
        Assert.Contains("== FirstRunPage", page);
        // The refused key leaves the server with no users.
        Assert.Empty(shell.Server.State.Users());
    }

    [Fact]
    public async Task FirstRunRefusesAWrongDeviceCode()
    {
        await using var shell = await Shell.StartAsync(configured: false);
        var page = shell.Run($"type https://firedb.example.de {Shell.ServerAddress}", "click Verbinden",
            "check CheckBox", "type Gerätecode FALSCH-99", "click Gerätecode prüfen");
        Assert.Contains("Der Gerätecode ist ungültig.", page);
        Assert.Contains("== FirstRunPage", page);
    }
}
