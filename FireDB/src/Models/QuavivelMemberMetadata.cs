/*
 * Holds a fixed, in-memory catalogue of member record sections. Each section has a display name, a
 * second identifier string, a flag and an ordered list of field definitions. The private one- and
 * two-letter factories build each QuavivelMemberField with its QuavivelFieldKind. Only text fields
 * get a length maximum, and a field can also carry allowed or checkbox values. Sections is filled
 * once by its static initializer. DefaultSection and FindSection only read from that list, so
 * every caller sees the same section objects in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FireDB.Models;

/// <summary>
/// Static and stateless apart from the Sections list. All member metadata is declared here as data,
/// so adding or changing a field means editing the arrays below rather than writing code.
/// </summary>
public static class QuavivelMemberMetadata
{
    /// <summary>
    /// Evaluated on each access rather than stored, so it always reflects the first entry of
    /// Sections, currently the "Personenstammdaten" section. Moving another section to the front of
    /// the array changes what callers get as the default. Being expression-bodied also keeps it
    /// clear of static initialisation order.
    /// </summary>
    public static QuavivelMemberSection DefaultSection => Sections[0];

    /// <summary>
    /// Does a linear scan that compares names with ordinal, case-insensitive matching. For example,
    /// "abteilungen" finds the section named "Abteilungen", while "Abteilung" finds nothing and
    /// yields null. If two sections ever shared a name, only the first in array order would be
    /// returned. Callers must handle the null result.
    /// </summary>
    public static QuavivelMemberSection? FindSection(string name)
        => Sections.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Builds a Text field with an explicit maximum, passed through unchanged, so the 80 in
    /// T("ORT","Ort",80) becomes the field's maximum. Required defaults to false, which makes most
    /// fields below optional unless true is written.
    /// </summary>
    private static QuavivelMemberField T(string h, string l, int max, bool req = false)
        => new(h, l, QuavivelFieldKind.Text, max, req);
    /// <summary>
    /// Builds a Date field. The maximum is null because a length limit only applies to text kinds.
    /// </summary>
    private static QuavivelMemberField D(string h, string l, bool req = false)
        => new(h, l, QuavivelFieldKind.Date, null, req);
    /// <summary>
    /// Builds a Time field. It is used by the weekday availability section for its from and to time
    /// slots.
    /// </summary>
    private static QuavivelMemberField Ti(string h, string l, bool req = false)
        => new(h, l, QuavivelFieldKind.Time, null, req);
    /// <summary>
    /// Builds a Number field with no maximum. It is used for counts and coded values such as the
    /// course status or the contribution type.
    /// </summary>
    private static QuavivelMemberField N(string h, string l, bool req = false)
        => new(h, l, QuavivelFieldKind.Number, null, req);
    /// <summary>
    /// Builds a Double field, which the contributions section uses for its total amount and for
    /// each of its twelve monthly amounts.
    /// </summary>
    private static QuavivelMemberField F(string h, string l, bool req = false)
        => new(h, l, QuavivelFieldKind.Double, null, req);
    /// <summary>
    /// Builds a Boolean field. Unlike T, there is no way to set a maximum here.
    /// </summary>
    private static QuavivelMemberField B(string h, string l, bool req = false)
        => new(h, l, QuavivelFieldKind.Boolean, null, req);
    /// <summary>
    /// Builds a Memo field with a null maximum, unlike T, which always fixes one.
    /// </summary>
    private static QuavivelMemberField M(string h, string l, bool req = false)
        => new(h, l, QuavivelFieldKind.Memo, null, req);
    /// <summary>
    /// Builds an Enum field whose permitted values are the trailing strings, in the order given.
    /// Here required must be passed explicitly, because it comes before the params array. So
    /// E("GESCHLECHT","Geschlecht",true,"M","F","J","O") yields a required field limited to those
    /// four values.
    /// </summary>
    private static QuavivelMemberField E(string h, string l, bool req, params string[] values)
        => new(h, l, QuavivelFieldKind.Enum, null, req, AllowedValues: values);
    /// <summary>
    /// Builds a Text field, not an Enum, so it keeps a length maximum and carries its options as
    /// CheckboxValues instead of AllowedValues. Consumers can therefore treat the listed strings as
    /// offered choices while the stored value stays free text up to max characters. An example is
    /// the four department names on ABTEILUNG, limited to 80.
    /// </summary>
    private static QuavivelMemberField C(string h, string l, int max, bool req, params string[] values)
        => new(h, l, QuavivelFieldKind.Text, max, req, CheckboxValues: values);

    /// <summary>
    /// Array order defines DefaultSection and the order FindSection searches. Field order within
    /// each section is also kept as written. Field keys such as VON, BIS and ORT repeat across many
    /// sections, and some labels repeat within one section, for example the two "Bemerkungen"
    /// entries. Identifying a field therefore takes both its section and its key.
    /// </summary>
    public static IReadOnlyList<QuavivelMemberSection> Sections { get; } = new[]
    {
new QuavivelMemberSection(
  "Personenstammdaten", "PV_DB", false,
  new[]
  {
    T("NACHNAME","Nachname",50,true), T("VORNAME","Vorname",50,true),
    T("BRIEFTITEL","Brieftitel",40), T("PERS_NR","Personalnummer",10,true),
    T("FWK","Organisation",18,true), T("STADT","Stadt",30),
    T("SPIND_NR","Spindnummer",10), T("TITEL","Titel",30),
    T("ANREDE","Anrede",32), D("GEBURT","Geburtsdatum"),
    T("GEBURT_ORT","Geburtsort",80), T("GEBURT_NAME","Geburtsname",50),
    T("STRASSE","Straße",80), T("HAUSNR","Hausnummer",10),
    E("GESCHLECHT","Geschlecht",true,"M","F","J","O"),
    T("NATION","Nation",50), T("PLZ","PLZ",6), T("ORT","Ort",80),
    T("BLUTGR","Blutgruppe",6), T("FAMSTAND","Familienstand",20),
    M("MEMO","Bemerkungen"), D("EINSTELLUNG","Einstellungsdatum"),
    N("ANZ_KINDER","Anzahl Kinder"), T("STAATSANG","Staatsangehörigkeit",20),
    T("STELLENNUMMER","Stellennummer",15), T("ORTSTEIL","Ortsteil",80),
    T("BARCODE","Barcode/RFID Atemschutz",35),
    T("HAUSHALTSSTELLE","Haushaltsstelle",15),
    T("STELLENWERT","Stellenwert",15), T("STELLENWERT_PERS","Stellenwert pers.",15),
    T("STUNDEN_LT_SP","Stunden lt. SP",15), T("STUNDEN_PERS","Stunden pers.",15),
    B("AS_UEBERWACH","Atemschutzüberwachung nach FwDV7"),
    D("AUSTRITT","Austrittsdatum"), D("TOD","Todesdatum"),
    B("NOT_IN_STATISTIC","Person nicht in Statistiken zählen"),
    T("EINSATZFAHRER","Person ist Einsatzfahrer",30),
    D("DELETED","Löschungsdatum"),
  }),

new QuavivelMemberSection(
  "Abteilungen", "PV_ABT", true,
  new[]
  {
    C("ABTEILUNG","Bezeichnung der Abteilung",80,true,
      "Jugendfeuerwehr","Kinderfeuerwehr","Einsatzabteilung","Ehrenabteilung"),
    D("VON","Eintrittsdatum in die Abteilung",true),
    D("BIS","Austrittsdatum aus der Abteilung"),
    T("BUNDESLAND","Bundesland des Ortes der Mitgliedschaft",80),
    T("EW_WACHE1","Nähere Information 1",80),
    T("EW_WACHE2","Nähere Information 2",80),
    B("NOT_COUNTED_IN_STATISTIC","In Statistik nicht auswerten"),
  }),

new QuavivelMemberSection(
  "Abwesenheiten", "PV_ABWES", true,
  new[]
  {
    T("STICHWORT","Stichwort",80,true), D("VON","Beginn der Abwesenheit"),
    D("BIS","Ende der Abwesenheit"),
    T("TELEPHON","Erreichbarkeit während der Abwesenheit",80),
    T("EW_ABW__1","Grund 1",80), T("EW_ABW__2","Grund 2",80), T("ORT","Ort",80),
  }),

new QuavivelMemberSection(
  "Abzeichen / Nachweise", "PV_ABZNA", true,
  new[]
  {
    T("ABZNACHW","Bezeichnung des Abzeichens / Nachweises",80,true),
    D("AM","Datum der Verleihung"), T("ORT","Ort der Verleihung",80),
    T("EW_ABZNW1","Bemerkungen",80), T("EW_ABZNW2","Bemerkungen",80),
  }),

new QuavivelMemberSection(
  "Alarmierung", "PV_ALARM", true,
  new[]
  {
    T("ALAMIER","Alarmschleife",80,true), T("SCHLEIFE","Stichwort",37),
    T("EW_ALARM1","Schleifenbezeichnung 1",80), T("EW_ALARM2","Schleifenbezeichnung 2",80),
  }),

new QuavivelMemberSection(
  "Angehörige", "PV_ANGEHOER", true,
  new[]
  {
    C("ART","Art des Angehörigen",80,true,"Erziehungsberechtigter"),
    N("PRIO","Priorität der Benachrichtigung"),
    T("VORNAME","Vorname des Angehörigen",50,true),
    T("NAME","Nachname des Angehörigen",50,true),
    T("TITEL","Titel",40),
    T("ANREDE","Anrede",80),
    T("BRIEFANREDE","Anrede im Brief",40),
    T("STRASSE","Straße",80), T("HAUSNR","Hausnummer",10),
    T("NATION","Nation",50), T("PLZ","Postleitzahl",10), T("ORT","Ort",80),
    T("ERREICHB1","Telefon privat",80), T("ERREICHB2","Telefon dienstlich",80),
    T("ERREICHB3","Telefax",80), T("ERREICHB4","Mobiltelefon",80),
    T("ERREICHB5","E-Mail",80), T("ERREICHB6","Andere Erreichbarkeit",80),
  }),

new QuavivelMemberSection(
  "Arbeitgeber", "PV_ARBGB", false,
  new[]
  {
    T("ARBEITG","Name des Arbeitgebers",80,true),
    T("ABTEILUNG","Abteilung",50), T("TITELANSPRECH","Titel des Ansprechpartners",40),
    T("ANREDEANSPRECH","Anrede des Ansprechpartners",80),
    T("BRIEFTITELANSPRECH","Brieftitel des Ansprechpartners",40),
    T("ANSPRECH","Name des Ansprechpartners",30),
    T("STRASSE","Straße",80), T("HAUSNR","Hausnummer",10),
    T("NATION","Nation",50), T("PLZ","Postleitzahl",10), T("ORT","Ort",80),
    D("SEIT","Seit"), T("FUNKTDO","Funktion der Person beim Arbeitgeber",30),
    T("ERREICHB1","Telefon privat",80), T("ERREICHB2","Telefon dienstlich",80),
    T("ERREICHB3","Telefax",80), T("ERREICHB4","Mobiltelefon",80),
    T("ERREICHB5","E-Mail",80), T("ERREICHB6","Andere Erreichbarkeit",80),
  }),

new QuavivelMemberSection(
  "Ausbildungen / Lehrgänge", "PV_AUSB", true,
  new[]
  {
    C("AUSBILDG","Lehrgangbezeichnung",80,true,
      "Gruppenführer","Zugführer","Maschinist","Atemschutz",
      "Sprechfunker","Drohnenpilot","Taucher","Höhenretter","Drehleiter"),
    T("AUSBILDG_KURZ","Ausbildung (kurz)",25,true),
    D("VON","Von",true), D("BIS","Bis",true),
    T("LEHRGORT","Lehrgangsort",80),
    T("EW_AUSB_1","Begründung",80), T("EW_AUSB_2","Begründung/Rückst.",80),
    T("ANMERKUNGEN","Anmerkungen",300),
    T("VERANSTALTER","Veranstalter",80),
    N("ERFOLG","Status",true), N("ANM_ANZAHL","Anzahl Rückst."),
    D("ANGEM","Anmeldedatum"),
  }),

new QuavivelMemberSection(
  "Ausweise", "PV_AUSW", true,
  new[]
  {
    T("BEZEICH","Bezeichnung des Ausweises",80,true),
    T("AUSWEISNR","Nummer des Ausweises",15,true),
    D("VON","Von",true),
    D("BIS","Bis"),
    D("VERSAND_D","Versanddatum"),
    D("RUECKERHALT_D","Rückerhalt"),
    D("VERNICHTUNG_D","Vernichtung"),
    T("EW_AUSW_1","Bemerkungen",80), T("EW_AUSW_2","Bemerkungen",80),
  }),

new QuavivelMemberSection(
  "Bankverbindung", "PV_BANK", false,
  new[]
  {
    T("BANKVERB","Name der Bank",80), T("ORT","Ort",80), T("BLZ","Bankleitzahl",8),
    T("BIC","BIC",80), T("INHABER","Inhaber des Kontos",80),
    T("KONTO","Kontonummer",10), T("IBAN","IBAN",80),
    T("MANDATSREFERENZ","Mandatsreferenz",100),
    D("MANDATSREFERENZ_ERTEILT","Mandatsreferenz erteilt"),
    E("LASTSCHRIFTART","Lastschriftart",false,"FRST","RCUR"),
    T("RZ_ZEICHEN","Zusatzfeld",15),
  }),

new QuavivelMemberSection(
  "Beiträge", "PV_BEITRAG", true,
  new[]
  {
    F("BETRAG","Insgesamt zu zahlender Beitrag",true),
    T("TYP","Bezeichnung des Beitrags",80,true),
    N("ART","Beitragsart",true), N("ZAHLUNGWEISE","Zahlungsweise",true),
    D("GULTIG_AB","Gültig ab",true), D("ERSTE_FAELLIGKEIT","Erste Fälligkeit",true),
    D("NAECHSTE_ZAHLUNG","Nächste Zahlung"),
    F("MONAT1","Beitrag Januar"), F("MONAT2","Beitrag Februar"),
    F("MONAT3","Beitrag März"), F("MONAT4","Beitrag April"),
    F("MONAT5","Beitrag Mai"), F("MONAT6","Beitrag Juni"),
    F("MONAT7","Beitrag Juli"), F("MONAT8","Beitrag August"),
    F("MONAT9","Beitrag September"), F("MONAT10","Beitrag Oktober"),
    F("MONAT11","Beitrag November"), F("MONAT12","Beitrag Dezember"),
  }),

new QuavivelMemberSection(
  "Ausbildung/Beruf", "PV_BERUF", true,
  new[]
  {
    T("BERUFBILD","Bezeichnung des Berufs",80,true),
    T("LAND","Land, in dem der Beruf ausgeübt wurde",30),
    D("VON","Von"), D("BIS","Bis"),
    T("EW_BERUF1","Besondere Fähigkeiten",80), T("EW_BERUF2","Besondere Fähigkeiten",80),
  }),

new QuavivelMemberSection(
  "Beurlaubung", "PV_BEURL", true,
  new[]
  {
    T("BEURLAUB","Beurlaubung von Abteilung",80,true),
    D("VON","Von",true), D("BIS","Bis",true),
    T("GRUND_B","Grund der Beurlaubung",80,true),
  }),

new QuavivelMemberSection(
  "Zusatz Biografie", "PV_BIOG", true,
  new[]
  {
    T("BIOGRAFIE","Bezeichnung",80,true), D("VON","Von",true), D("BIS","Bis"),
    T("ORT","Ort",80), T("ABLAUF1","Ablauf 1",80), T("ABLAUF2","Ablauf 2",80),
  }),

new QuavivelMemberSection(
  "Dienstgrad", "PV_DN_GR", true,
  new[]
  {
    T("DNST_GR","Bezeichnung des Dienstgrads",30,true),
    T("DNST_GRK","Kurzbezeichnung des Dienstgrads",10,true),
    D("VON","Dienstgrad gültig seit",true), D("BIS","Dienstgrad gültig bis"),
    T("ORT","Ort",80),
    T("EW_DNSTG1","Beförderungsgrund 1",80), T("EW_DNSTG2","Beförderungsgrund 2",80),
  }),

new QuavivelMemberSection(
  "Dienststellung", "PV_DN_ST", true,
  new[]
  {
    T("DNST_ST","Bezeichnung der Dienststellung",80,true),
    D("VON","Dienststellung gültig seit",true), D("BIS","Dienststellung gültig bis"),
    D("DAT_WAHL_VORST","Ende der Wahlperiode"), T("ORT","Ort",80),
    T("EW_DNSTS1","Funktion 1",80), T("EW_DNSTS2","Funktion 2",80),
  }),

new QuavivelMemberSection(
  "Ehrungen", "PV_EHRG", true,
  new[]
  {
    T("EHRUNGEN","Bezeichnung der Ehrung",100,true),
    D("AM","Ehrung verliehen am",true), D("ANTRAG_AM","Ehrung beantragt am"),
    T("EHRUNG_STATUS","Status",80,true), T("ORT","Ort",80),
    T("EW_EHRU_1","Verleiher/Grund 1",80), T("EW_EHRU_2","Verleiher/Grund 2",80),
  }),

new QuavivelMemberSection(
  "Familienereignisse", "PV_FAMST", true,
  new[]
  {
    T("EREIGNIS","Ereignis",80,true), D("AM","Ereignis hat stattgefunden am"),
    T("ORT","Ort",80), T("FSBEMERK1","Bemerkung 1",67), T("FSBEMERK2","Bemerkung 2",67),
  }),

new QuavivelMemberSection(
  "Fahrerlaubnisse", "PV_FSCHE", true,
  new[]
  {
    T("FSCHEIN","Fahrerlaubnis-Klasse",80,true), D("VON","Von",true), D("BIS","Bis"),
    T("AUSST_BEH","Ausstellungsbehörde",80),
    T("EW_FSCH_1","Erweiterungen/Auflagen 1",80), T("EW_FSCH_2","Erweiterungen/Auflagen 2",80),
  }),

new QuavivelMemberSection(
  "Funktionen", "PV_FUNKT", true,
  new[]
  {
    C("FUNKTION","Bezeichnung der Funktion",80,true,
      "JF-Betreuer","KF-Betreuer","Ortsbrandmeister",
      "Stellvertretender Ortsbrandmeister","Gerätewart","Atemschutzwart",
      "Gruppenführer","Zugführer","Fahrzeugeinweisung","Brandschutzerzieher",
      "Maschinist","Admin"),
    D("VON","Von",true), D("BIS","Bis"), T("ORT","Ort",80),
    T("EW_FUNKT1","Aufgaben/Sachgebiet 1",300), T("EW_FUNKT2","Aufgaben/Sachgebiet 2",300),
  }),

new QuavivelMemberSection(
  "Zug/Gruppe", "PV_GRUPP", true,
  new[]
  {
    T("GRUPPE","Zug/Gruppe",80,true),
    D("VON","Von",true), D("BIS","Bis"), T("ORT","Ort",80),
    T("EW_GRUPP1","Funktion 1",80), T("EW_GRUPP2","Funktion 2",80),
  }),

new QuavivelMemberSection(
  "Impfungen", "PV_IMPF", true,
  new[]
  {
    T("IMPFUNG","Impfung",80,true),
    D("MPFSCHUTZ_AB","Impfschutz ab",true),
    D("AUFFRISCHUNG_IMPSCHUTZ_AM","Auffrischung Impfschutz am"),
    D("IMPFSCHUTZ_BIS","Impfschutz bis"),
    D("GESPRACH_RK_ARZT_AM","Arztgespräch am"),
    T("ANMERKUNG","Anmerkung",80),
  }),

new QuavivelMemberSection(
  "Zutrittsberechtigungen", "PV_MAGAZ", true,
  new[]
  {
    T("MAGAZIN_S","Zutrittsberechtigungen",80,true),
    D("VON","Schlüssel erhalten",true), D("BIS","Schlüssel abgegeben"),
    T("S_NUMMER","Schlüsselnummer",30),
    T("EW_MAGAZ1","Grund 1",80), T("EW_MAGAZ2","Grund 2",80),
  }),

new QuavivelMemberSection(
  "Fremdsprachen", "PV_SPRACHEN", true,
  new[]
  {
    T("SPRACHE","Sprache",50,true),
    T("VERSTEHEN","Verstehen",80),
    T("LESEN","Lesen",80),
    T("SPRECHEN","Sprechen",80),
    T("SCHREIBEN","Schreiben",80),
    T("ANMERKUNG","Anmerkung",80), B("MUTTERSPRACHE","Muttersprache"),
  }),

new QuavivelMemberSection(
  "Erreichbarkeiten", "PV_TELEP", true,
  new[]
  {
    E("TEL_ART","Art der Erreichbarkeit",true,"Telefon Privat","Telefon Arbeit","Mobil Privat","Mobil Arbeit","Sonstige"),
    T("TELEPHON","Nummer",80,true),
    T("EW_TELE_1","Erreichbarkeit 1",80), T("EW_TELE_2","Erreichbarkeit 2",80),
  }),

new QuavivelMemberSection(
  "Überörtliche Tätigkeit", "PV_UBORT", true,
  new[]
  {
    T("UBERORTL","Bezeichnung der überörtlichen Tätigkeit",80,true),
    D("VON","Von",true), D("BIS","Bis"), T("ORT","Ort",80),
    T("EW_UBERO1","Tätigkeit 1",80), T("EW_UEBRO2","Tätigkeit 2",80),
  }),

new QuavivelMemberSection(
  "Tauglichkeiten", "PV_UNTSU", true,
  new[]
  {
    C("UNTERSUCH","Bezeichnung",80,true,
      "Atemschutz"),
    D("VON","Von",true), D("BIS","Gültig bis"), T("ORT","Ort",80),
    T("AUFLAGE","Auflagen Stichwort",80),
    T("EW_UNTER1","Info 1",300), T("EW_UNTER2","Info 2",80),
    T("TATIGKEIT","Tätigkeit",80),
    N("DAUER_MIN","Dauer"), M("UAS_INFO","Info Atemschutz"),
  }),

new QuavivelMemberSection(
  "Verfügbarkeit", "PV_VERFG", true,
  new[]
  {
    T("TAG","Bezeichnung des Wochentags",80,true),
    Ti("VONZ1","Von Uhrzeit 1"), Ti("BISZ1","Bis Uhrzeit 1"),
    Ti("VONZ2","Von Uhrzeit 2"), Ti("BISZ2","Bis Uhrzeit 2"),
    T("SCHICHT","Schicht",80), T("EW_VERF_1","Grund 1",80), T("EW_VERF_2","Grund 2",80),
  }),

new QuavivelMemberSection(
  "Intern", "FDB_INT", false,
  new[]
  {
    T("USER_FEUERON","Username FeuerOn",80),
    T("PASS_FEUERON","Passwort FeuerOn",120),
    T("USER_DGUV","Username DGUV",80),
    T("PASS_DGUV","Passwort DGUV",120),
    E("APP_ROLLE","FireDB-Benutzerrolle",false,
          "Admin","Mitglied","Mannschaft",
          "Einsatzleiter","Ortsbrandmeister","Gerätewart",
          "Stadtbrandmeister","Stadtjugendfeuerwehrwart",
          "Stadtfunkwart","Stadtatemschutzwart","Stadtpressesprecher",
          "Stadtausbildungsleiter"),
    T("ORTSWEHR","Ortsfeuerwehr",0),
    T("APP_USERNAME","Username",120),
    T("APP_PASSWORT","RFID/Passwort",120),
    T("RFID_UID","RFID-Tag UID",64),
    E("ORTSKOMMANDO_FUNKTION","Ortskommando-Funktion",false,
      "Ortsbrandmeister","Zugführer","Gruppenführer","Bereitschaftsgruppenführer",
      "Mannschaft","Altersabteilung","Jugendfeuerwehr"),
    E("SONDERFUNKTION","Sonderfunktion",false,
      "Jugendfeuerwehrwart","Getränkewart","Bekleidungswart",
      "Atemschutzwart","Pressesprecher","Gerätewart","Schriftführer","Kassenwart","Keine"),
    T("MITGLIED_ID","Interne Mitglied-ID",40),
    T("MITGLIED_NUMMER","Interne Mitgliedsnummer",40),
  }),
    };
}
