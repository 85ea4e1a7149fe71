using System.Text.Json.Nodes;
using Xunit;

namespace FireDB.Tests;

/// <summary>Messages (hub tile Nachrichten), the e-mail inbox, press reports and incident media.</summary>
public class ShellCommunicationTests
{
    private static readonly string Max = Guid.NewGuid().ToString("D"), Erika = Guid.NewGuid().ToString("D");
    private static readonly string[] OpenMessages = ["click BtnMitgliederverwaltung", "click Mv_Nachrichten"];

    /// <summary>Two members who can log in (max, erika; password pw) and the member group Atemschutz of both.</summary>
    private static async Task<Shell> StartWithMembersAsync()
    {
        var shell = await Shell.StartAsync();
        lock (shell.Server.State.Gate)
        {
            foreach (var (id, user, first) in new[] { (Max, "max", "Max"), (Erika, "erika", "Erika") })
                shell.Server.State.Collection("mitglied-quavivel").Add(new JsonObject
                {
                    ["mitglied_id"] = id, ["APP_USERNAME"] = user, ["APP_PASSWORT"] = "pw", ["VORNAME"] = first, ["NACHNAME"] = "Muster",
                });
            shell.Server.State.Collection("mitglied_gruppen").Add(new JsonObject
            {
                ["gruppe_id"] = "1", ["name"] = "Atemschutz", ["mitglied_ids"] = new JsonArray(Max, Erika),
            });
        }
        return shell;
    }

    // Job 1: the admin writes to Max and to the group Atemschutz (an empty text is refused first);
    // Max finds both as toast and in the inbox and reads one; the admin sees Max's read receipt.
    [Fact]
    public async Task MessageToAMemberAndToAGroupIsReadByTheRecipientAndTheSenderSeesTheReceipt()
    {
        await using var shell = await StartWithMembersAsync();
        var page = shell.Run([.. Shell.Login(), .. OpenMessages, "click BtnNeueNachricht", "pick RecipientPicker Max Muster", "type SubjectEntry Übung Freitag", "click Senden"]);
        Assert.Contains("ErrorLabel: Bitte einen Nachrichtentext eingeben.", page);
        Assert.Contains("Nachricht gesendet.", shell.Run("type BodyEditor Treffen 19 Uhr", "click Senden"));
        page = shell.Run("OK", "click BtnNeueNachricht", "check GroupRadio", "pick GroupPicker Atemschutz");
        Assert.Contains("GroupInfoLabel: Atemschutz - 2 Empfänger", page);
        Assert.Contains("Nachricht an Gruppe Atemschutz gesendet.", shell.Run("type SubjectEntry Geräteprüfung", "type BodyEditor Samstag 10 Uhr", "click Senden"));
        shell.Run("OK", "click Btn_Login", "Ja");
        Assert.Equal(3, shell.Server.State.Messages.Count);

        page = shell.Run(Shell.Login("max", "pw"));
        Assert.Contains("MsgToastSubject: Geräteprüfung", page);
        page = shell.Run(OpenMessages);
        Assert.Contains("LastUnreadSubject: Geräteprüfung", page);
        Assert.Contains("List InboxList: 2 items", page);
        Assert.Contains("Treffen 19 Uhr", shell.Run("select InboxList 0", "Text anzeigen"));
        shell.Run("OK", "click Btn_Login", "Ja");

        page = shell.Run([.. Shell.Login(), .. OpenMessages]);
        Assert.Contains("List ReceiptList: 3 items", page);
        Assert.Matches(@"Max Muster hat deine Nachricht Übung Freitag erhalten\n\s+Label: \d\d\.\d\d\.\d{4} \d\d:\d\d", page);
        Assert.Matches(@"Max Muster hat deine Nachricht Geräteprüfung erhalten\n\s+\[2\]", page);
        Assert.Contains(shell.Server.State.Messages, m => (string?)m["recipient_uuid"] == Erika && (string?)m["subject"] == "Geräteprüfung");
    }

    // Job 2: Max deletes the newest unread message; inbox and the last unread header follow. The
    // admin clears the read receipts.
    [Fact]
    public async Task DeletingAMessageUpdatesTheInboxAndTheLastUnread()
    {
        await using var shell = await StartWithMembersAsync();
        shell.Run([.. Shell.Login(), .. OpenMessages]);
        foreach (var (subject, body) in new[] { ("Übung Freitag", "19 Uhr"), ("Geräteprüfung", "Samstag") })
            shell.Run("click BtnNeueNachricht", "pick RecipientPicker Max Muster", "type SubjectEntry " + subject, "type BodyEditor " + body, "click Senden", "OK");
        shell.Run("click Btn_Login", "Ja");

        var page = shell.Run([.. Shell.Login("max", "pw"), .. OpenMessages, "select InboxList 1", "Löschen"]);
        Assert.Contains("List InboxList: 1 items", page);
        Assert.Contains("LastUnreadSubject: Übung Freitag", page);
        page = shell.Run("select InboxList 0", "Löschen");
        Assert.Contains("LastUnreadSubject: Keine ungelesenen Nachrichten", page);
        Assert.Contains("List InboxList: 0 items", page);
        Assert.All(shell.Server.State.Messages, m => Assert.True((bool?)m["deleted"]));

        page = shell.Run(["click Btn_Login", "Ja", .. Shell.Login(), .. OpenMessages]);
        Assert.Contains("List ReceiptList: 2 items", page);
        Assert.Contains("List ReceiptList: 0 items", shell.Run("click Alle löschen", "Ja"));
    }
}
