/*
 * Supplies the German title and body text for the help dialogs of the settings sections, chosen by
 * a section key. The class holds no state: each call evaluates one switch expression over fixed
 * string literals and returns a new tuple. Ten keys have their own text, and every other key falls
 * through to a generic title with a message saying no help is available. The messages describe
 * limits and behaviour of the settings screens, for example image sizes, footer length and
 * encryption modes, but nothing here checks or enforces them.
 */
using FireDB.Services;

namespace FireDB.Views.Popups;

/// <summary>
/// Static and internal, so callers in this assembly call Get directly without creating an instance.
/// </summary>
internal static class SettingsHelpContent
{
    /// <summary>
    /// Matching is exact and case-sensitive: "overview" matches, but "Overview" or a key with extra
    /// spaces falls to the discard arm. A null section matches none of the string constants and
    /// also lands in the discard arm, so the method never throws and never returns null. The
    /// organization text separates its paragraphs with \n, so the view showing Message must render
    /// line breaks for that layout to appear. A new section needs its own arm placed before the
    /// discard.
    /// </summary>
    internal static (string Title, string Message) Get(string section) =>
        section switch
        {
            "overview" => ("Hilfe – Übersicht",
                "Die Übersicht zeigt den Konfigurationsstand der Installation. Sie können hier nichts bearbeiten. 'Konfiguriert' bedeutet, dass die wichtigsten Werte vorhanden sind; es ist keine technische Dauerüberwachung. Die Installation-ID identifiziert die Datenbankinstallation und darf nicht neu erzeugt werden."),
            "organization" => ("Hilfe – Organisation",
                "Organisationsstruktur\nEine FireDB-Installation entspricht einem Server. Sie verwaltet entweder eine einzelne Feuerwache oder mehrere Ortsfeuerwehren einer gemeinsamen Stadtfeuerwehr. Die vorhandenen Ortswehr-Stammdaten sind autoritativ und werden hier nicht dupliziert.\n\nZuständigkeiten\nPersonen werden im QUAVIVEL nach Vorname, Nachname oder Personalnummer gesucht und über ihre stabile Mitglied-ID gespeichert – niemals als freier Name. Namensänderungen bleiben dadurch erhalten. Inaktive Personen werden gekennzeichnet und nicht automatisch ersetzt.\n\nStadtrollen\nStadtbrandmeister: übergeordnete Leitung. Stadtjugendfeuerwehrwart: Jugendfeuerwehr. Stadtfunkwart: Funk. Stadtatemschutzwart: Atemschutz. Stadtpressesprecher: Öffentlichkeitsarbeit. Stadtausbildungsleiter: Ausbildung.\n\nRolle, Zuständigkeit und Admin\nAPP_ROLLE ist die einzelne technische Loginrolle. Eine hier hinterlegte Zuständigkeit ist eine organisatorische Funktion. Admin bleibt die getrennte technische Plattformrolle. Die organisatorischen Rollen bilden erst die Grundlage für zukünftige serverseitige Zugriffsrechte; TFGIP-035 aktiviert noch keine flächendeckende Bereichsberechtigung."),
            "branding" => ("Hilfe – Branding",
                "Die Headergrafik wird für große Kopf- und Startseitendarstellungen genutzt. Das Organisationslogo ist das allgemeine Logo oder Wappen. Das Drucklogo ist optional für Dokumente optimiert; fehlt es, wird das Organisationslogo verwendet. Zulässig sind PNG, JPEG und WebP bis 5 MB und mit 128 bis 4096 Pixeln je Kante. Entfernen betrifft nur das gewählte Asset."),
            "documents" => ("Hilfe – Dokumente & Export",
                "Der abweichende Dokumentname überschreibt nur in Dokumenten den Organisationsnamen. Bleibt er leer, wird der Organisationsname verwendet. Die Fußzeile ist reiner Text ohne HTML, Markdown oder XAML und darf höchstens 500 Zeichen enthalten. Mit den Schaltern legen Sie fest, welche Kontaktdaten in automatisch erzeugten Dokumenten erscheinen dürfen."),
            "appearance" => ("Hilfe – Darstellung",
                "Akzentfarben werden als Hexwert #RRGGBB eingegeben, zum Beispiel #2563EB. Die Vorschau zeigt die ungefähre Wirkung. 'Auf FireDB-Standard zurücksetzen' leert nur die beiden Akzentwerte. Alarm-, FMS-, Gefahren-, Einsatz-, Warn- und Fehlerfarben können aus Sicherheitsgründen nicht geändert werden."),
            "mail" => ("Hilfe – E-Mail",
                "Postfachadresse und Anzeigename erscheinen als Absender. Benutzername, SMTP und IMAP richten sich nach den Angaben Ihres Mailanbieters. None bedeutet unverschlüsselt, StartTls wechselt zu TLS, Tls verwendet TLS ab Verbindungsbeginn. Ein vorhandenes Passwort wird niemals angezeigt. Ein leeres Passwortfeld behält das bestehende Kennwort. Der Verbindungstest meldet sich an, versendet aber keine Nachricht."),
            "platform" => ("Hilfe – Plattform",
                "Die öffentliche Plattformadresse ist die von Benutzern und externen Komponenten erreichbare HTTP(S)-Basisadresse. Sie ist nicht die interne Dockeradresse. Aus ihr werden die öffentlichen API- und Medienportaladressen abgeleitet. 'Plattform prüfen' testet die Erreichbarkeit, verändert aber weder DNS noch TLS, Caddy oder Firewall."),
            "device-authorization" => ("Hilfe – Geräteberechtigungen",
                "Der Gerätecode ist eine vorläufige Installationsfreigabe für diesen Server. Neue Clients fragen ihn nach der Servererkennung ab. Der Standardcode lautet 0000 und sollte vor der Weitergabe des Installers geändert werden. Der Klartext wird weder serverseitig noch im Client gespeichert oder angezeigt. Eine Änderung betrifft nur künftige Einrichtungen; bereits eingerichtete Clients bleiben verbunden."),
            "license" => ("Hilfe – Lizenz",
                "Disabled prüft und zeigt die Lizenz, sperrt aber keine Funktion. Observe beobachtet ebenfalls ohne Sperre. Enforced erlaubt geschützte Features nur bei passender gültiger Lizenz. Eine Lizenzdatei ist ein signiertes FireDB-Dokument. Installation und Entfernung benötigen Administratorrechte. Die Installation-ID kann für gebundene Lizenzen benötigt werden und ist nicht editierbar."),
            "support" => ("Hilfe – System & Support",
                "Dieser Bereich stellt freigegebene Diagnosewerte zusammen. 'Installation-ID kopieren' kopiert nur die Kennung. 'Supportinformationen kopieren' verwendet eine feste Allowlist und enthält keine Passwörter, Tokens, Auth-Secrets, privaten Schlüssel oder vollständigen Lizenzdaten. Deployment-Secrets können hier weder angezeigt noch geändert werden."),
            _ => ("Hilfe", "Für diesen Bereich ist keine Hilfe verfügbar.")
        };
}
