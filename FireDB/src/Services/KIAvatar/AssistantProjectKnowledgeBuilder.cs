/*
 * Assembles a fixed description of the application for an assistant: its screens, workflows, HTTP
 * endpoints, database tables, callable tools and glossary terms, all written in German. Build
 * creates a new manifest and stamps it with the version of the running assembly. It then passes
 * that one manifest to six static helpers, and each helper appends hard-coded entries to a
 * different member of it. No helper reads input or external state, so the version string is the
 * only value that can differ between runs. The builder has no fields, so one instance can be
 * reused, and every Build call returns an independent object.
 */
using FireDB.KIAvatar.Models;
using System;
using System.Reflection;

namespace FireDB.Services.KIAvatar;

/// <summary>
/// There are no fields, and Build allocates everything it returns, so callers can share an instance
/// without coordinating. To change what the assistant is told about the app, edit the literal
/// entries in the helper methods below.
/// </summary>
public sealed class AssistantProjectKnowledgeBuilder
{
    /// <summary>
    /// Returns a newly allocated manifest on every call. The helpers append with AddRange, so this
    /// fresh allocation is what keeps a second call from doubling every list. The result is fully
    /// populated before it is returned, with no asynchronous or deferred work.
    /// </summary>
    public AssistantKnowledgeManifest Build()
    {
        var appVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString()
            ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString()
            ?? "unknown";

        // AppName is a constant; only AppVersion comes from the runtime. The helpers below use
        // Views, Workflows, Apis, DatabaseTables, ToolCatalog and Glossary without creating them.
        // The manifest type must therefore initialize these itself, or the first AddRange or
        // indexer call would throw a NullReferenceException.
        var manifest = new AssistantKnowledgeManifest
        {
            AppName = "FireDB",
            AppVersion = appVersion
        };

        // Each helper is static and writes to a different member of the manifest, and none reads
        // what another wrote. The sequence here therefore fixes only the order of construction,
        // not the resulting content. To add a new category of knowledge, write another helper and
        // call it from this list.
        AddViews(manifest);
        AddWorkflows(manifest);
        AddApis(manifest);
        AddDatabaseTables(manifest);
        // The tool catalogue describes tools by name, purpose, example input and a flag. Nothing
        // in this class registers or invokes them.
        AddToolCatalog(manifest);
        // The glossary is filled last and is the only section set by key through an indexer rather
        // than appended as a list.
        AddGlossary(manifest);

        return manifest;
    }

    /// <summary>
    /// Appends sixteen screen descriptions. Key is a dotted lower-case identifier. Title mostly
    /// holds the class name of the view or popup, but three titles (the main page, the drinks
    /// balance and the FELIS view) are display text. The action strings in AvailableActions are
    /// descriptive labels; nothing in this method binds them to a handler.
    /// </summary>
    private static void AddViews(AssistantKnowledgeManifest manifest)
    {
        // The array is built in full and then appended in one AddRange call, so the entries keep
        // the order written here. MainEntities, AvailableActions and Notes use nested collection
        // initializers. These call Add on the collection each new object already holds rather than
        // assigning a new one. Entries that omit Notes leave that collection as the model created
        // it.
        manifest.Views.AddRange(new[]
        {
            new AssistantKnowledgeView
            {
                // Other parts of the manifest refer to a view by this key. For example, the
                // client.open_view tool's input example passes "admin.kiavatar", which is the key
                // of the second entry here. Nothing in this method checks keys for duplicates, so
                // keep them unique and stable when adding or renaming views.
                Key = "mainpage",
                Title = "Hauptansicht",
                Purpose = "Zentrale Navigations- und Einstiegsebene der App. Von hier aus werden die fachlichen Bereiche und Verwaltungsansichten geöffnet.",
                MainEntities = { "navigation", "shell", "views", "host-actions" },
                AvailableActions = { "navigate.open_view", "navigate.go_home", "open.admin", "open.kiavatar" },
                Notes =
                {
                    "Die MainPage ist zentrale Host-Komponente des Clients.",
                    "Über MainPageActionBus werden definierte Host-Aktionen gebündelt."
                }
            },
            new AssistantKnowledgeView
            {
                Key = "admin.kiavatar",
                Title = "View_KIAvatar",
                Purpose = "Konfigurations-, Diagnose- und Verwaltungsoberfläche für den lokalen Assistant-Service und den KI-Avatar.",
                MainEntities = { "assistant runtime", "ollama", "client bridge", "tool registry", "diagnostics" },
                AvailableActions = { "runtime.start", "runtime.stop", "runtime.refresh_status", "runtime.test_chat", "runtime.test_tool" },
                Notes =
                {
                    "Zeigt den Status des lokalen Python-Runtimes.",
                    "Dient als Einstieg für Diagnose und Konfiguration des KI-Avatar-Teilprojekts."
                }
            },
            new AssistantKnowledgeView
            {
                Key = "email.eingang",
                Title = "View_EmailEingang",
                Purpose = "Zeigt eingehende E-Mails aus dem E-Mail-Monitor an, filtert sie nach Status und ermöglicht Polling, Import in Einsätze, Öffnen der Einstellungen sowie das Löschen des Eingangs.",
                MainEntities = { "einsatz_email", "email monitor", "status filter", "depesche", "einsatzimport" },
                AvailableActions = { "email.refresh", "email.run_once", "email.open_settings", "email.import_to_einsatz", "email.delete_all" },
                Notes =
                {
                    "Erkannte Depeschen werden serverseitig Feldern wie Einsatznummer, Schadenart, Straße oder Ort zugeordnet.",
                    "Die Ansicht arbeitet auf Basis des IEmailMonitorService.",
                    "Der Statusfilter unterstützt unter anderem received, parsed, imported, archived, error und failed."
                }
            },
            new AssistantKnowledgeView
            {
                Key = "email.settings",
                Title = "Popup_EmailEinstellungen",
                Purpose = "Pflegt IMAP-, SMTP-, Depesche-Erkennungs- und Parser-Einstellungen für den E-Mail-Monitor.",
                MainEntities = { "email settings", "imap", "smtp", "depesche recognition", "parser_fields" },
                AvailableActions = { "email.settings.save", "email.settings.cancel", "email.settings.load_defaults", "email.settings.add_parser_field", "email.settings.remove_parser_field" },
                Notes =
                {
                    "Das Popup wird modal geöffnet und beim Speichern wieder geschlossen.",
                    "Parser-Bausteine bestehen aus Ziel-Feld, Bezeichnung, Regex und Aktiv-Status.",
                    "Die erlaubten Parser-Zielfelder kommen aus EmailIngestSettingsDto.AllowedKeys."
                }
            },
            new AssistantKnowledgeView
            {
                Key = "dokumente.orga",
                Title = "View_DokumenteOrga",
                Purpose = "Verwaltung von Dokumenttypen und versionierten DOCX-Vorlagen für die spätere PDF-Erstellung und den Versand.",
                MainEntities = { "dokument_typ", "dokument_vorlage", "dokument_anfrage" },
                AvailableActions = { "template.search", "template.upload", "template.delete", "doctype.create", "doctype.delete" },
                Notes =
                {
                    "Zu jedem Dokumenttyp gibt es genau eine aktive Vorlage.",
                    "Vorlagen werden serverseitig gerendert und können später per E-Mail versendet werden."
                }
            },
            new AssistantKnowledgeView
            {
                Key = "getraenke.bestellung",
                Title = "Popup_GetraenkeBestellung",
                Purpose = "Erfassung und Erstellung von Getränkebestellungen mit Positionsdaten, Lieferantenzuordnung und Dokumenttyp-Auswahl.",
                MainEntities = { "getraenke_bestellung", "getraenke_bestellung_position", "lieferant", "dokumenttyp" },
                AvailableActions = { "order.create", "order.add_position", "order.select_template" },
                Notes =
                {
                    "Die Auswahl des Dokumenttyps erfolgt über verfügbare Einträge aus dokument_vorlage.",
                    "Bestellungen bilden die Grundlage für spätere Rechnungen."
                }
            },
            new AssistantKnowledgeView
            {
                Key = "getraenke.rechnung",
                Title = "Popup_GetraenkeRechnung",
                Purpose = "Erzeugt Rechnungen auf Basis bestehender Bestellungen inklusive Header, Positionen und Snapshot-Daten der Artikel.",
                MainEntities = { "getraenke_rechnung", "getraenke_rechnung_position", "bestellung", "lieferant" },
                AvailableActions = { "invoice.create", "invoice.book", "invoice.preview" },
                Notes =
                {
                    "Rechnungen referenzieren eine Bestellung und erzeugen Positions-Snapshots.",
                    "Die Rechnungsnummer wird typischerweise automatisch aus der Bestellnummer abgeleitet."
                }
            },
            new AssistantKnowledgeView
            {
                Key = "getraenke.rechnungen.loeschen",
                Title = "Popup_GetraenkeRechnungenLoeschen",
                Purpose = "Anzeige, Prüfung und Löschung bzw. Stornobetrachtung vorhandener Getränkerechnungen.",
                MainEntities = { "rechnung", "journal", "buchungsstatus", "storno" },
                AvailableActions = { "invoice.view", "invoice.delete", "invoice.inspect_status" },
                Notes =
                {
                    "Unterscheidet zwischen offen, gebucht und storniert.",
                    "Greift in die Kassen- und Lagerlogik ein."
                }
            },
            new AssistantKnowledgeView
            {
                Key = "getraenke.bestellungen.loeschen",
                Title = "Popup_GetraenkeBestellungenLoeschen",
                Purpose = "Listet vorhandene Bestellungen auf, zeigt Details an und ermöglicht das komplette Löschen einer Bestellung.",
                MainEntities = { "bestellung", "bestellposition", "bestellnummer" },
                AvailableActions = { "order.view", "order.delete" }
            },
            new AssistantKnowledgeView
            {
                Key = "getraenke.bilanz",
                Title = "Getränke-Bilanz",
                Purpose = "Auswertung von Lager- und Kassenbewegungen für Stichtage, Zeiträume und Journalansichten.",
                MainEntities = { "buchhaltung", "lagerbewegung", "saldo", "bilanzbericht" },
                AvailableActions = { "bilanz.calculate", "bilanz.export_pdf" },
                Notes =
                {
                    "Nutzen über POST-Endpunkte zur Bilanzberechnung und PDF-Erstellung.",
                    "Verwendet insbesondere Lagerbewegungen mit created_at."
                }
            },
            new AssistantKnowledgeView
            {
                Key = "schutzkleidung.orga",
                Title = "View_SchutzkleidungOrga",
                Purpose = "Verwaltung des Schutzkleidungsbestands inklusive Katalog, Zuweisung, Filterung und Pflege der Stammdaten.",
                MainEntities = { "schutzkleidung", "schutz_katalog", "zuweisung", "mitglied" },
                AvailableActions = { "catalog.create", "catalog.update", "catalog.delete", "assign.item" }
            },
            new AssistantKnowledgeView
            {
                Key = "dienstkleidung.orga",
                Title = "View_DienstkleidungOrga",
                Purpose = "Verwaltung der Dienstkleidung analog zur Schutzkleidung mit eigenem Datenmodell und stringbasierter ID-Struktur.",
                MainEntities = { "dienstkleidung", "uniform", "zuweisung", "mitglied" },
                AvailableActions = { "item.create", "item.update", "item.assign", "item.return_to_pool" }
            },
            new AssistantKnowledgeView
            {
                Key = "ausruestung.main",
                Title = "View_Ausruestung",
                Purpose = "Anzeige der persönlichen Ausrüstung eines Mitglieds mit Informationspopup und visuell aufbereiteter Darstellung.",
                MainEntities = { "mitglied", "ausruestung", "schutzartikel", "zuweisung" },
                AvailableActions = { "item.inspect", "item.show_popup" }
            },
            new AssistantKnowledgeView
            {
                Key = "waescherei.main",
                Title = "View_Waescherei",
                Purpose = "Verwaltung von Wäscherei-Einträgen für Kleidung und Ausrüstung über Barcode und Mitgliedsbezug.",
                MainEntities = { "waschmaschine", "barcode", "mitglied", "kleidung_typ" },
                AvailableActions = { "laundry.add", "laundry.delete", "laundry.scan" }
            },
            new AssistantKnowledgeView
            {
                Key = "felis.main",
                Title = "FELIS-Einsatzansicht",
                Purpose = "Operative Einsatzführung mit Einsatzdaten, gebundenen Fahrzeugen und Karten-/Overlay-Funktion.",
                MainEntities = { "felis_einsatz", "fahrzeug_event", "map_overlays", "einsatznummer" },
                AvailableActions = { "einsatz.load_or_create", "einsatz.update", "map.open", "vehicle.inspect" },
                Notes =
                {
                    "Fahrzeuge werden über Eventlogik an Einsätze gebunden.",
                    "Map-Overlays werden separat persistiert."
                }
            },
            new AssistantKnowledgeView
            {
                Key = "taktikzeichen.main",
                Title = "View_TaktikZeichen",
                Purpose = "Erzeugung, Preview und Export taktischer Zeichen über lokale WebView-Preview und SVG/PNG-Export.",
                MainEntities = { "preview", "svg", "png", "generator", "picker-state" },
                AvailableActions = { "preview.render", "export.svg", "export.png", "upload.png" },
                Notes =
                {
                    "Preview basiert auf lokaler HTML-Datei und injiziertem Generator-Bundle.",
                    "Export liest SVG aus der WebView und rendert daraus transparentes PNG."
                }
            }
        });
    }

    /// <summary>
    /// Appends eight multi-step procedures. Each Steps list is an ordered sequence and should stay
    /// in the order in which a user or the system performs the steps. For example, the runtime
    /// start workflow reads its configuration before it checks model reachability and builds the
    /// tool registry.
    /// </summary>
    private static void AddWorkflows(AssistantKnowledgeManifest manifest)
    {
        // Workflow keys use underscores rather than the dotted form of view keys. No field links a
        // workflow to a view key, so any connection between them is implied only by the wording of
        // Title and Description.
        manifest.Workflows.AddRange(new[]
        {
            new AssistantKnowledgeWorkflow
            {
                // Steps are kept as separate short German instructions rather than one paragraph,
                // so a consumer sees how many steps there are and in what order. The six steps
                // here end with showing health and status information in the configuration view.
                Key = "kiavatar_runtime_start",
                Title = "Lokalen KI-Avatar-Service starten",
                Description = "Lädt die lokale Konfiguration, startet den Python-basierten Assistant-Service und prüft Modell-, Bridge- und Tool-Verfügbarkeit.",
                Steps =
                {
                    "Konfiguration des lokalen Runtimes lesen",
                    "Logging initialisieren",
                    "Ollama-Erreichbarkeit prüfen",
                    "Tool-Registry aufbauen",
                    "Client-Bridge initialisieren",
                    "Health- und Statusinformationen in der View anzeigen"
                }
            },
            new AssistantKnowledgeWorkflow
            {
                Key = "email_monitor_process_inbox",
                Title = "E-Mail-Eingang verarbeiten",
                Description = "Der E-Mail-Monitor lädt eingehende Nachrichten, ordnet erkannte Depeschen serverseitig Feldern zu und erlaubt den Import in Einsätze.",
                Steps =
                {
                    "E-Mails aus dem Monitor laden",
                    "Optional nach Status filtern",
                    "Poll-Lauf manuell auslösen",
                    "Geparste Einträge prüfen",
                    "Parsed-Einträge in Einsätze übernehmen"
                }
            },
            new AssistantKnowledgeWorkflow
            {
                Key = "email_monitor_edit_settings",
                Title = "E-Mail-Einstellungen pflegen",
                Description = "IMAP-, SMTP-, Depesche- und Parser-Konfigurationen werden geladen, bearbeitet, optional auf Standardwerte zurückgesetzt und gespeichert.",
                Steps =
                {
                    "Popup für E-Mail-Einstellungen öffnen",
                    "Aktuelle Einstellungen laden",
                    "IMAP und SMTP konfigurieren",
                    "Depesche-Erkennung definieren",
                    "Parser-Bausteine pflegen",
                    "Einstellungen speichern"
                }
            },
            new AssistantKnowledgeWorkflow
            {
                Key = "dokument_vorlage_verwalten",
                Title = "Dokumentvorlage verwalten",
                Description = "Ein Dokumenttyp wird ausgewählt, die zugehörigen Vorlagen werden gesucht, hochgeladen, versioniert und aktiviert.",
                Steps =
                {
                    "Dokumenttyp auswählen oder anlegen",
                    "Vorlagen suchen",
                    "Neue DOCX-Datei hochladen",
                    "Version automatisch erhöhen",
                    "Neueste Vorlage aktiv setzen"
                }
            },
            new AssistantKnowledgeWorkflow
            {
                Key = "getraenke_bestellung_anlegen",
                Title = "Getränkebestellung anlegen",
                Description = "Eine neue Bestellung wird mit Lieferant, Positionen und optionalem Dokumenttyp erzeugt.",
                Steps =
                {
                    "Bestellkopf erfassen",
                    "Lieferant auswählen",
                    "Positionen hinzufügen",
                    "Dokumenttyp auswählen",
                    "Bestellung speichern"
                }
            },
            new AssistantKnowledgeWorkflow
            {
                Key = "getraenke_rechnung_erstellen",
                Title = "Getränkerechnung aus Bestellung erstellen",
                Description = "Aus einer Bestellung wird eine Rechnung mit Positions-Snapshots und Rechnungsnummer erzeugt.",
                Steps =
                {
                    "Bestehende Bestellung wählen",
                    "Rechnungsdaten prüfen",
                    "Rechnungsnummer erzeugen",
                    "Positions-Snapshot übernehmen",
                    "Rechnung speichern"
                }
            },
            new AssistantKnowledgeWorkflow
            {
                Key = "felis_einsatz_fahrzeugbindung",
                Title = "Fahrzeuge an FELIS-Einsatz binden",
                Description = "Fahrzeuge werden über FMS-Statuswechsel serverseitig als Eventlog an einen Einsatz gebunden oder wieder gelöst.",
                Steps =
                {
                    "Einsatz per Einsatznummer laden oder anlegen",
                    "Statusereignisse empfangen",
                    "bound_to_einsatz-Event erzeugen",
                    "Aktuelle Bindung rekonstruieren",
                    "Kärtchen im Client aktualisieren"
                }
            },
            new AssistantKnowledgeWorkflow
            {
                Key = "taktikzeichen_preview_export",
                Title = "Taktikzeichen previewen und exportieren",
                Description = "UI-Zustand wird als JSON an die WebView übertragen, SVG erzeugt und optional als PNG gespeichert oder hochgeladen.",
                Steps =
                {
                    "Picker- und Eingabewerte in State-JSON überführen",
                    "State an setStateJson übergeben",
                    "SVG aus der Preview erzeugen",
                    "SVG nach C# zurückholen",
                    "Optional PNG rendern und speichern"
                }
            }
        });
    }

    /// <summary>
    /// Appends twenty-six endpoint descriptions. A route can appear more than once with different
    /// HTTP methods: /email-monitor/emails is listed for GET and DELETE, and
    /// /email-monitor/settings for GET and PUT. Only the pair of Route and Method identifies an
    /// entry. Method is set from upper-case string literals.
    /// </summary>
    private static void AddApis(AssistantKnowledgeManifest manifest)
    {
        // Route templates such as /getraenke/bestellungen/{bestellung_id} are ordinary string
        // literals, not interpolated strings. The braces and parameter names are therefore stored
        // verbatim as placeholders for whoever reads the manifest.
        manifest.Apis.AddRange(new[]
        {
            new AssistantKnowledgeApi
            {
                // The first five entries describe the local assistant service itself, including an
                // endpoint that receives project knowledge of the kind this class builds. The rest
                // describe domain endpoints for e-mail, documents, drinks, laundry and operations.
                // Tags are free-form lower-case labels; no vocabulary is checked here.
                Route = "/chat",
                Method = "POST",
                Purpose = "Verarbeitet Benutzeranfragen im lokalen Assistant-Service.",
                Tags = { "assistant", "local-runtime", "llm" }
            },
            new AssistantKnowledgeApi
            {
                Route = "/tools/invoke",
                Method = "POST",
                Purpose = "Führt registrierte Tools kontrolliert im lokalen Assistant-Service aus.",
                Tags = { "assistant", "tools" }
            },
            new AssistantKnowledgeApi
            {
                Route = "/knowledge/query",
                Method = "POST",
                Purpose = "Read-only Wissensabfrage über einen klassifizierten Wissensraum.",
                Tags = { "knowledge", "read-only" }
            },
            new AssistantKnowledgeApi
            {
                Route = "/knowledge/context",
                Method = "POST",
                Purpose = "Empfängt den aktuellen Client-Kontext-Snapshot vom MAUI-Client.",
                Tags = { "knowledge", "context", "client" }
            },
            new AssistantKnowledgeApi
            {
                Route = "/knowledge/project-manifest",
                Method = "POST",
                Purpose = "Empfängt und persistiert das statische FireDB-Projektwissen vom Client.",
                Tags = { "knowledge", "project-manifest" }
            },
            new AssistantKnowledgeApi
            {
                Route = "/email-monitor/emails",
                Method = "GET",
                Purpose = "Liest eingehende E-Mails aus dem Monitor, optional nach Status gefiltert.",
                Tags = { "email", "monitor", "inbox" }
            },
            new AssistantKnowledgeApi
            {
                Route = "/email-monitor/run-once",
                Method = "POST",
                Purpose = "Startet einen manuellen Poll-/Verarbeitungslauf des E-Mail-Monitors.",
                Tags = { "email", "monitor", "poll" }
            },
            new AssistantKnowledgeApi
            {
                Route = "/email-monitor/import",
                Method = "POST",
                Purpose = "Übernimmt erkannte E-Mail-Einträge in die Einsatztabelle.",
                Tags = { "email", "monitor", "einsatzimport" }
            },
            new AssistantKnowledgeApi
            {
                Route = "/email-monitor/emails",
                Method = "DELETE",
                Purpose = "Löscht alle E-Mails aus dem überwachten Eingang.",
                Tags = { "email", "monitor", "delete" }
            },
            new AssistantKnowledgeApi
            {
                Route = "/email-monitor/settings",
                Method = "GET",
                Purpose = "Liest die aktuellen E-Mail-Monitor-Einstellungen.",
                Tags = { "email", "settings", "monitor" }
            },
            new AssistantKnowledgeApi
            {
                Route = "/email-monitor/settings",
                Method = "PUT",
                Purpose = "Speichert IMAP-, SMTP-, Erkennungs- und Parser-Einstellungen des E-Mail-Monitors.",
                Tags = { "email", "settings", "monitor" }
            },
            new AssistantKnowledgeApi
            {
                Route = "/dokumente/typen",
                Method = "GET",
                Purpose = "Liest alle bekannten Dokumenttypen.",
                Tags = { "dokumente", "typen" }
            },
            new AssistantKnowledgeApi
            {
                Route = "/dokumente/typen",
                Method = "POST",
                Purpose = "Legt einen neuen Dokumenttyp an.",
                Tags = { "dokumente", "typen" }
            },
            new AssistantKnowledgeApi
            {
                Route = "/dokumente/vorlagen",
                Method = "GET",
                Purpose = "Listet vorhandene Dokumentvorlagen, optional nach Typ gefiltert.",
                Tags = { "dokumente", "vorlagen" }
            },
            new AssistantKnowledgeApi
            {
                Route = "/dokumente/vorlagen/upload",
                Method = "POST",
                Purpose = "Lädt eine neue DOCX-Vorlage hoch und setzt sie als neueste aktive Version.",
                Tags = { "dokumente", "vorlagen", "upload" }
            },
            new AssistantKnowledgeApi
            {
                Route = "/getraenke/bestellungen",
                Method = "GET",
                Purpose = "Liest vorhandene Getränkebestellungen für Übersicht und Lösch-Preview.",
                Tags = { "getraenke", "bestellungen" }
            },
            new AssistantKnowledgeApi
            {
                Route = "/getraenke/bestellungen/{bestellung_id}",
                Method = "DELETE",
                Purpose = "Löscht eine Getränkebestellung vollständig inklusive Positionen.",
                Tags = { "getraenke", "bestellungen", "delete" }
            },
            new AssistantKnowledgeApi
            {
                Route = "/getraenke/buchhaltung/bilanz",
                Method = "POST",
                Purpose = "Berechnet Bilanzdaten für Lager und Kasse.",
                Tags = { "getraenke", "buchhaltung", "bilanz" }
            },
            new AssistantKnowledgeApi
            {
                Route = "/getraenke/buchhaltung/bilanz/pdf",
                Method = "POST",
                Purpose = "Erzeugt einen PDF-Bericht für die Getränke-Bilanz.",
                Tags = { "getraenke", "buchhaltung", "bilanz", "pdf" }
            },
            new AssistantKnowledgeApi
            {
                Route = "/waschmaschine",
                Method = "GET",
                Purpose = "Liest alle Wäscherei-Einträge, optional nach Mitglied gefiltert.",
                Tags = { "waescherei", "waschmaschine" }
            },
            new AssistantKnowledgeApi
            {
                Route = "/waschmaschine",
                Method = "POST",
                Purpose = "Legt einen neuen Wäscherei-Eintrag an.",
                Tags = { "waescherei", "waschmaschine" }
            },
            new AssistantKnowledgeApi
            {
                Route = "/waschmaschine/by_barcode/{barcode}",
                Method = "DELETE",
                Purpose = "Löscht einen Wäscherei-Eintrag per Barcode.",
                Tags = { "waescherei", "barcode", "delete" }
            },
            new AssistantKnowledgeApi
            {
                Route = "/felis/einsatz/get_or_create",
                Method = "POST",
                Purpose = "Lädt oder erstellt einen FELIS-Einsatz anhand der Einsatznummer.",
                Tags = { "felis", "einsatz" }
            },
            new AssistantKnowledgeApi
            {
                Route = "/felis/einsatz/{einsatznummer}/fahrzeuge/bound",
                Method = "GET",
                Purpose = "Rekonstruiert aktuell an einen Einsatz gebundene Fahrzeuge aus dem Eventlog.",
                Tags = { "felis", "fahrzeuge", "eventlog" }
            },
            new AssistantKnowledgeApi
            {
                Route = "/felis/einsatz/{einsatznummer}/map_overlays",
                Method = "GET",
                Purpose = "Liest Karten-Overlays eines FELIS-Einsatzes.",
                Tags = { "felis", "map", "overlay" }
            },
            new AssistantKnowledgeApi
            {
                Route = "/felis/einsatz/{einsatznummer}/map_overlays",
                Method = "PUT",
                Purpose = "Speichert Karten-Overlays eines FELIS-Einsatzes.",
                Tags = { "felis", "map", "overlay" }
            }
        });
    }

    /// <summary>
    /// Appends thirteen table descriptions. ImportantFields is a selection of snake_case column
    /// names, not a full schema. Nothing here states column types, keys or relations beyond what
    /// the names and the Purpose text imply.
    /// </summary>
    private static void AddDatabaseTables(AssistantKnowledgeManifest manifest)
    {
        // Several view entries name these tables in MainEntities, for example dokument_vorlage,
        // dokument_anfrage and getraenke_rechnung_position. That link exists only through
        // identical strings, so when a table is renamed, update the view entries that mention it
        // as well.
        manifest.DatabaseTables.AddRange(new[]
        {
            new AssistantKnowledgeTable
            {
                // The einsatz-prefixed columns hold the fields that the e-mail view's notes say
                // are filled from recognised dispatch messages, such as number, damage type,
                // street and place. The status column carries the values that view filters by.
                TableName = "einsatz_email",
                Purpose = "Speichert eingehende E-Mails aus dem Monitor inklusive Erkennungsstatus, Fehlertext und zugeordneten Einsatzfeldern.",
                ImportantFields = { "id", "subject", "sender", "received_at", "status", "last_error", "einsatznummer", "einsatzschadenart", "einsatzstrasse", "einsatzort", "einsatzalarmierungsart" }
            },
            new AssistantKnowledgeTable
            {
                TableName = "email_ingest_settings",
                Purpose = "Speichert die Konfiguration des E-Mail-Monitors wie IMAP, SMTP, Depesche-Erkennung und Parser-Bausteine.",
                ImportantFields = { "inbox_email", "imap_host", "imap_port", "imap_user", "imap_folder_in", "smtp_host", "smtp_port", "smtp_user", "smtp_from_addr", "depesche_sender", "depesche_subject_contains", "depesche_body_contains" }
            },
            new AssistantKnowledgeTable
            {
                TableName = "dokument_typ",
                Purpose = "Verwaltung der Dokumentarten im System.",
                ImportantFields = { "typ", "label", "required_fields_json", "active" }
            },
            new AssistantKnowledgeTable
            {
                TableName = "dokument_vorlage",
                Purpose = "Versionierte Dokumentvorlagen mit aktiver Version je Typ.",
                ImportantFields = { "id", "typ", "version", "filename", "path", "active" }
            },
            new AssistantKnowledgeTable
            {
                TableName = "dokument_anfrage",
                Purpose = "Status-Workflow für Rendering und E-Mail-Versand von Dokumenten.",
                ImportantFields = { "id", "typ", "status", "created_at" }
            },
            new AssistantKnowledgeTable
            {
                TableName = "getraenke_rechnung",
                Purpose = "Kopfdatensätze von Getränkerechnungen.",
                ImportantFields = { "rechnung_id", "bestellung_id", "rechnungsnummer", "getraenke_lieferid" }
            },
            new AssistantKnowledgeTable
            {
                TableName = "getraenke_rechnung_position",
                Purpose = "Positionsdaten zu Getränkerechnungen mit Artikel-Snapshot.",
                ImportantFields = { "position_id", "rechnung_id", "artikel_snapshot", "menge", "einzelpreis" }
            },
            new AssistantKnowledgeTable
            {
                TableName = "getraenke_buchhaltung",
                Purpose = "Kassenkonto und Bewegungen der Getränkebuchhaltung.",
                ImportantFields = { "journal_id", "buchungstyp", "betrag", "created_at" }
            },
            new AssistantKnowledgeTable
            {
                TableName = "getraenke_lagerbewegung",
                Purpose = "Lagerbewegungen für Zugang, Verbrauch, Rechnung und Storno.",
                ImportantFields = { "lagerbewegung_id", "bewegungstyp", "artikel_id", "menge", "created_at" }
            },
            new AssistantKnowledgeTable
            {
                TableName = "waschmaschine",
                Purpose = "Wäscherei-Einträge für Kleidung und Ausrüstung.",
                ImportantFields = { "waesche_id", "kleidung_typ", "barcode", "mitglied_id", "created_at" }
            },
            new AssistantKnowledgeTable
            {
                TableName = "felis_einsatz",
                Purpose = "Kopf- und Grunddaten eines FELIS-Einsatzes.",
                ImportantFields = { "einsatznummer", "einsatzleiter", "einsatzlage", "einsatzinfo" }
            },
            new AssistantKnowledgeTable
            {
                TableName = "felis_einsatz_fahrzeug_event",
                Purpose = "Eventlog zur Bindung und Statushistorie von Fahrzeugen an Einsätze.",
                ImportantFields = { "einsatznummer", "fahrzeug_id", "fahrzeug_kennung", "fms_status", "event_type", "event_utc" }
            },
            new AssistantKnowledgeTable
            {
                TableName = "schutz_katalog",
                Purpose = "Katalogdaten für Schutzkleidung.",
                ImportantFields = { "katalog_id", "hersteller", "modell", "typ" }
            }
        });
    }

    /// <summary>
    /// Appends nine tool descriptions. Seven are marked ReadOnly; client.open_view and
    /// client.invoke_action are marked as changing client state. ReadOnly is only a declared flag
    /// and this method does not enforce it, so keep it accurate by hand whenever a tool is added or
    /// changed.
    /// </summary>
    private static void AddToolCatalog(AssistantKnowledgeManifest manifest)
    {
        // InputSchemaHint is an example JSON payload held in a C# string with its inner quotes
        // escaped, not a formal schema. "{}" marks a tool that takes no arguments. Each of the
        // four query tools shows a single query field with a sample question.
        manifest.ToolCatalog.AddRange(new[]
        {
            new AssistantKnowledgeTool
            {
                // Tool names come in two styles: dotted names under system. and client., and
                // underscore names for the four query tools. A consumer that matches tools by name
                // must use these exact strings.
                ToolName = "system.ping",
                Purpose = "Prüft die grundsätzliche Funktionsfähigkeit der Tool-Schicht.",
                InputSchemaHint = "{}",
                ReadOnly = true
            },
            new AssistantKnowledgeTool
            {
                ToolName = "system.list_tools",
                Purpose = "Liest alle registrierten Tools des Assistant-Service.",
                InputSchemaHint = "{}",
                ReadOnly = true
            },
            new AssistantKnowledgeTool
            {
                ToolName = "client.get_context",
                Purpose = "Liest die aktuelle View, sichtbare Host-Informationen und Popups aus dem laufenden MAUI-Client.",
                InputSchemaHint = "{}",
                ReadOnly = true
            },
            new AssistantKnowledgeTool
            {
                ToolName = "client.open_view",
                Purpose = "Öffnet eine registrierte View im MAUI-Client über ihren technischen View-Key.",
                InputSchemaHint = "{ \"viewKey\": \"admin.kiavatar\" }",
                ReadOnly = false
            },
            new AssistantKnowledgeTool
            {
                ToolName = "client.invoke_action",
                Purpose = "Führt eine definierte Host-Aktion über den MainPageActionBus aus.",
                InputSchemaHint = "{ \"action\": \"OpenKIAvatar\" }",
                ReadOnly = false
            },
            new AssistantKnowledgeTool
            {
                ToolName = "query_project_knowledge",
                Purpose = "Durchsucht das FireDB-Projektwissen und den aktuellen Client-Kontext.",
                InputSchemaHint = "{ \"query\": \"Wie funktioniert View_EmailEingang?\" }",
                ReadOnly = true
            },
            new AssistantKnowledgeTool
            {
                ToolName = "query_local_instance_knowledge",
                Purpose = "Durchsucht lokal gepflegte Instanzinformationen.",
                InputSchemaHint = "{ \"query\": \"Welche lokale Dienstanweisung gibt es?\" }",
                ReadOnly = true
            },
            new AssistantKnowledgeTool
            {
                ToolName = "query_shared_domain_knowledge",
                Purpose = "Fragt eine zentrale Feuerwehr-Fachwissensquelle ab.",
                InputSchemaHint = "{ \"query\": \"Was regelt die FwDV 3?\" }",
                ReadOnly = true
            },
            new AssistantKnowledgeTool
            {
                ToolName = "query_public_general_knowledge",
                Purpose = "Fragt allgemeines Online-Wissen über externe Read-Only-Quellen ab.",
                InputSchemaHint = "{ \"query\": \"Wie wird das Wetter morgen?\" }",
                ReadOnly = true
            }
        });
    }

    /// <summary>
    /// Adds twelve term definitions through the indexer rather than Add. With a standard
    /// dictionary, a repeated key replaces the earlier text instead of throwing, so if two lines
    /// used the same key only the last would be kept.
    /// </summary>
    private static void AddGlossary(AssistantKnowledgeManifest manifest)
    {
        manifest.Glossary["Action Bus"] = "Kontrollierte Client-Aktionsschnittstelle für definierte Host-Befehle.";
        // Terms are keyed by their display spelling, with spaces and capitals. Lookups must match
        // that spelling and casing unless the dictionary was created with a case-insensitive
        // comparer.
        manifest.Glossary["Client Bridge"] = "Lokale localhost-Verbindung zwischen MAUI-Client und Python-Assistant-Service.";
        manifest.Glossary["Tool Calling"] = "Kontrolliertes Aufrufen registrierter Funktionen anstelle freier UI-Steuerung.";
        // This entry and the three knowledge-source terms that follow correspond to the four query
        // tools in the tool catalogue. The link is by meaning only; no key is shared between
        // glossary and tools.
        manifest.Glossary["Projektwissen"] = "Wissen über FireDB-Views, APIs, Workflows, Tabellen, DTOs und bekannte Systembegriffe.";
        manifest.Glossary["Shared Domain Knowledge"] = "Instanzübergreifendes Online-Fachwissen für Feuerwehrthemen.";
        manifest.Glossary["Local Instance Knowledge"] = "Lokal gepflegte Offline-Wissensquelle einer einzelnen FireDB-Instanz.";
        manifest.Glossary["Public General Knowledge"] = "Allgemeine frei zugängliche Online-Informationen ohne direkten FireDB-Bezug.";
        manifest.Glossary["FELIS"] = "Operativer Einsatzbereich mit Einsatzkopf, Fahrzeugbindung und Karten-/Overlay-Funktion.";
        // Explains the artikel_snapshot column of getraenke_rechnung_position and the snapshot
        // wording used in the invoice view and the invoice workflow.
        manifest.Glossary["Snapshot"] = "Persistierte Momentaufnahme fachlicher Daten, z. B. Artikelinformationen in Rechnungspositionen.";
        manifest.Glossary["E-Mail Monitor"] = "Funktionsbereich zum Einlesen, Erkennen, Filtern und Importieren eingehender E-Mails.";
        // Pairs with the e-mail view's note that recognised dispatch messages are mapped to
        // structured fields on the server, and with the depesche_* settings columns that define
        // recognition.
        manifest.Glossary["Depesche"] = "Erkannte Einsatzmeldung aus einer eingehenden E-Mail, deren Inhalte serverseitig in strukturierte Felder überführt werden.";
        // Repeats the four parts of a parser entry named in the e-mail settings view's notes:
        // target field, label, regex and active flag. If that structure changes, update both texts
        // together.
        manifest.Glossary["Parser-Baustein"] = "Konfigurierbarer Eintrag mit Ziel-Feld, Bezeichnung, Regex und Aktiv-Status zur Extraktion von E-Mail-Inhalten.";
    }
}
