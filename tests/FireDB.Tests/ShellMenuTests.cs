/*
 * Drives the app shell through its text commands against the in-process test server. Each test
 * seeds server collections under the state's Gate lock, logs in, runs commands and checks the
 * returned page text. The theory opens each main menu tile, checks the view's mark and that no
 * unhandled exception is reported, then leaves the view and expects the start page's incident
 * label back. The fact seeds one incident and one duty and checks how the start page formats them.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace FireDB.Tests;

public class ShellMenuTests
{
    private const string Member = "max", MemberPassword = "pw";

    // Admin shows only to the admin, Funktionsbereich only to a member without admin rights; the view's
    // mark is one of its controls (the PIM window's once its dashboard loaded); the support overlay
    // closes with its close button.
    [Theory]
    [InlineData("BtnMitgliederverwaltung", "Mv_Dokumente", "click btn_back", false)]
    [InlineData("BtnBeteiligung", "Btn_Einsatzbeteiligung", "click btn_home", false)]
    [InlineData("BtnAusruestung", "BtnFunkmelder", "click btn_back", false)]
    [InlineData("BtnAtemschutz", "Btn_PAGzuweisenEinsatz", "click btn_home", false)]
    [InlineData("BtnAdmin", "Admin_AAO_Open", "click btn_back", false)]
    [InlineData("BtnFunktionsbereich", "verfügbare Funktionen · Mitglied", "click btn_home", true)]
    [InlineData("BtnInventory", "Meine Aufgaben (0)", "back", false)]
    [InlineData("BtnSupport", "SupportMessageEditor", "click icon_no.png", false)]
    public async Task EachMenuButtonOpensItsViewAndBackOrHomeReturns(string button, string mark, string back, bool member)
    {
        await using var shell = await Shell.StartAsync();
        // Seeded records are added while holding Gate. The member is seeded in every row, but only
        // rows with member true log in as it.
        lock (shell.Server.State.Gate)
            shell.Server.State.Collection("mitglied-quavivel").Add(new JsonObject
            {
                ["mitglied_id"] = Guid.NewGuid().ToString("D"), ["APP_USERNAME"] = Member, ["APP_PASSWORT"] = MemberPassword, ["VORNAME"] = "Max",
            });
        shell.Run(member ? Shell.Login(Member, MemberPassword) : Shell.Login());

        var page = shell.Run("click " + button);
        Assert.Contains(mark, page);
        Assert.DoesNotContain("unhandled exception", page);

        page = shell.Run(back);
        // Leaving must remove the view's mark and bring back the start page. Its incident label
        // appears even though no incident is seeded here.
        Assert.DoesNotContain(mark, page);
        Assert.Contains("AktuellerEinsatzLabel", page);
    }

    [Fact]
    public async Task StartPageShowsTheCurrentIncidentAndDutyFromTheServer()
    {
        await using var shell = await Shell.StartAsync();
        lock (shell.Server.State.Gate)
        {
            shell.Server.State.Collection("einsatz").Add(new JsonObject
            {
                ["einsatz_id"] = Guid.NewGuid().ToString("D"), ["einsatznummer"] = "2026000042", ["einsatzstartdatum"] = "2026-03-05T10:15:00", ["einsatzschadenart"] = "Brand",
            });
            shell.Server.State.Collection("dienst").Add(new JsonObject
            {
                ["dienst_id"] = Guid.NewGuid().ToString("D"), ["dienstnummer"] = "D-7", ["dienststartdatum"] = "2026-03-06T19:00:00", ["dienstthema"] = "Atemschutz",
            });
        }

        var page = shell.Run(Shell.Login());

        // The number gets a leading #, the start timestamp keeps only its date as day.month.year,
        // and the damage type follows a dash. The duty line has a double space after the slash,
        // exactly as the page renders it.
        Assert.Contains("AktuellerEinsatzLabel: #2026000042 / 05.03.2026 - Brand", page);
        Assert.Contains("AktuellerDienstLabel: #D-7 /  06.03.2026 - Atemschutz", page);
    }
}
