/*
 * Declares a catalogue of phone adapters as metadata only: each sealed class supplies a fixed Info
 * built through InfoOf. Each one inherits CanHandle, CheckConnectionAsync and DialAsync from
 * TelefonAdapterBase unchanged, so every adapter here reports the base placeholder results. The
 * registry sorts these adapters by kategorie and name and matches devices against their
 * adapter_key, protokolle and hersteller arrays, so those three fields decide which adapter a
 * device gets. Info is a get-only property with an initializer, so InfoOf runs once per adapter
 * instance.
 */
using FireDB.Models.Telefonie;

namespace FireDB.Services.Telefonie;

/// <summary>
/// Abstract layer that only adds the InfoOf helper; it overrides none of TelefonAdapterBase's
/// members.
/// </summary>
public abstract class StaticTelefonAdapter : TelefonAdapterBase
{
    /// <summary>
    /// Maps positional arguments onto the DTO: category to kategorie, description to beschreibung,
    /// vendors to hersteller, deviceClasses to geraeteklassen. dial defaults to true and discovery
    /// to false, so a call that names neither flag yields a dialable, non-discoverable adapter.
    /// </summary>
    protected static TelefonAdapterInfoDto InfoOf(
        string key,
        string name,
        string category,
        string status,
        string description,
        string[] protocols,
        string[] capabilities,
        string[] vendors,
        string[] deviceClasses,
        bool dial = true,
        bool discovery = false)
    {
        return new TelefonAdapterInfoDto
        {
            adapter_key = key,
            name = name,
            kategorie = category,
            status = status,
            beschreibung = description,
            protokolle = protocols,
            capabilities = capabilities,
            hersteller = vendors,
            geraeteklassen = deviceClasses,
            dial_supported = dial,
            discovery_supported = discovery
        };
    }
}

// =============================================================================
// ZENTRALE NETZWERKWAEHLHILFE
// =============================================================================

public sealed class SipUriTelefonAdapter : StaticTelefonAdapter
{
    /// <summary>
    /// It has no vendors, so Resolve reaches this adapter only through its key or the protocols SIP
    /// and SIP-URI. Both flags keep their defaults: dial true, discovery false.
    /// </summary>
    public override TelefonAdapterInfoDto Info { get; } = InfoOf(
        "sip_uri", "SIP-URI / Softphone", "Standard", "Vorbereitet",
        "Generischer sip:number@host Ablauf fuer Softphone, PBX oder Betriebssystem-Handler.",
        ["SIP", "SIP-URI"], ["Dial"], [], ["Softphone", "PBX", "Telefon"]);
}

public sealed class GenericSipTelefonAdapter : StaticTelefonAdapter
{
    /// <summary>
    /// SIP is shared with several adapters, so for a protocol-only match the registry's
    /// category-then-name order decides between them. The empty vendor list rules out the vendor
    /// rule.
    /// </summary>
    public override TelefonAdapterInfoDto Info { get; } = InfoOf(
        "generic_sip", "Generic SIP", "Standard", "Geplant",
        "Generischer SIP-Adapter fuer direkte SIP-INVITE/Originate-Szenarien, falls kein Herstelleradapter passt.",
        ["SIP", "SIPS", "RTP"], ["Dial", "CheckConnection"], [], ["Telefon", "PBX"]);
}

public sealed class GenericHttpTelefonAdapter : StaticTelefonAdapter
{
    /// <summary>
    /// The explicit dial: true restates the default, while discovery: true overrides it. HTTP and
    /// HTTPS are also listed by many other adapters, so sort order decides protocol matches.
    /// </summary>
    public override TelefonAdapterInfoDto Info { get; } = InfoOf(
        "generic_http", "Generic HTTP Command", "Standard", "Vorbereitet",
        "Konfigurierbarer HTTP/HTTPS-Adapter fuer GET/POST-Waehlbefehle mit Platzhaltern wie {number}.",
        ["HTTP", "HTTPS"], ["Dial", "CheckConnection"], [], ["Telefon", "PBX", "Gateway"], dial: true, discovery: true);
}

public sealed class GenericRestTelefonAdapter : StaticTelefonAdapter
{
    /// <summary>
    /// JSON is listed only here and by WebSocket Call Control. Category "Enterprise CTI" sorts
    /// before "Standard", so a device with protokoll "json" (any case) gets WebSocket Call Control.
    /// </summary>
    public override TelefonAdapterInfoDto Info { get; } = InfoOf(
        "generic_rest", "Generic REST API", "Standard", "Geplant",
        "Konfigurierbarer REST-Adapter fuer moderne PBX-/Cloud-APIs.",
        ["REST", "HTTP", "HTTPS", "JSON"], ["Dial", "CheckConnection", "IncomingCalls"], [], ["PBX", "Cloud"], dial: true, discovery: true);
}

public sealed class GenericXmlApiTelefonAdapter : StaticTelefonAdapter
{
    /// <summary>
    /// XML-API is shared with the Yealink, Snom, Grandstream, Cisco and Poly adapters. Category
    /// IP-Telefon sorts before Standard and "Cisco IP Phone XML" sorts first by name, so an XML-API
    /// protocol match yields the Cisco adapter.
    /// </summary>
    public override TelefonAdapterInfoDto Info { get; } = InfoOf(
        "generic_xml_api", "Generic XML API", "Standard", "Geplant",
        "Konfigurierbarer XML/HTTP-Adapter fuer IP-Telefone und aeltere PBX-Systeme.",
        ["XML-API", "HTTP", "HTTPS"], ["Dial", "CheckConnection"], [], ["Telefon", "PBX"], dial: true, discovery: true);
}

public sealed class FritzBoxTelefonAdapter : StaticTelefonAdapter
{
    /// <summary>
    /// This is the only adapter whose protokolle include TR-064, so a device naming that protocol
    /// resolves here when no key matches. The vendor entries "AVM" and "FRITZ!Box" are matched as
    /// substrings of the device's hersteller.
    /// </summary>
    public override TelefonAdapterInfoDto Info { get; } = InfoOf(
        "fritzbox_tr064", "FRITZ!Box TR-064", "PBX/Router", "Geplant",
        "AVM TR-064 Waehlhilfe. Benoetigt Zugangsdaten und aktivierte TR-064-Schnittstelle.",
        ["TR-064", "HTTP", "HTTPS", "UPnP"], ["Dial", "Discover", "CheckConnection", "PhonebookSync"], ["AVM", "FRITZ!Box"], ["PBX", "Router"],
        dial: true, discovery: true);
}

// =============================================================================
// TELEFONHERSTELLER / IP-TELEFONE
// =============================================================================

public sealed class YealinkTelefonAdapter : StaticTelefonAdapter
{
    /// <summary>
    /// The vendor rule matches any hersteller containing "Yealink" in any case. Action-URI appears
    /// in no other adapter's protocols.
    /// </summary>
    public override TelefonAdapterInfoDto Info { get; } = InfoOf(
        "yealink_http", "Yealink HTTP Remote Control", "IP-Telefon", "Geplant",
        "Yealink Action-URI/Remote-Control-APIs.", ["HTTP", "HTTPS", "XML-API", "Action-URI"],
        ["Dial", "Discover", "CheckConnection", "Provisioning"], ["Yealink"], ["Telefon"], dial: true, discovery: true);
}

public sealed class SnomTelefonAdapter : StaticTelefonAdapter
{
    /// <summary>
    /// Action-URL is shared with the Fanvil adapter. Both are in category IP-Telefon, so name order
    /// (Fanvil before Snom) gives Fanvil that protocol match.
    /// </summary>
    public override TelefonAdapterInfoDto Info { get; } = InfoOf(
        "snom_http", "Snom HTTP Action URL", "IP-Telefon", "Geplant",
        "Snom Minibrowser/Action-URL-Mechanismen.", ["HTTP", "HTTPS", "XML-API", "Action-URL"],
        ["Dial", "Discover", "CheckConnection", "Provisioning"], ["Snom"], ["Telefon"], dial: true, discovery: true);
}

public sealed class GrandstreamTelefonAdapter : StaticTelefonAdapter
{
    /// <summary>
    /// Gateway appears among the device classes, but device classes take no part in Resolve, which
    /// reads only the key, protocols and vendors.
    /// </summary>
    public override TelefonAdapterInfoDto Info { get; } = InfoOf(
        "grandstream_http", "Grandstream HTTP API", "IP-Telefon", "Geplant",
        "Grandstream Click-to-Dial/HTTP-API je nach Modell/Firmware.", ["HTTP", "HTTPS", "XML-API"], ["Dial", "Discover", "CheckConnection"], ["Grandstream"], ["Telefon", "Gateway"],
        dial: true, discovery: true);
}

public sealed class FanvilTelefonAdapter : StaticTelefonAdapter
{
    /// <summary>
    /// The vendor entry "Fanvil" is matched as a case-insensitive substring of the device's
    /// hersteller. Dial and discovery are both true, as for the other IP-phone adapters.
    /// </summary>
    public override TelefonAdapterInfoDto Info { get; } = InfoOf(
        "fanvil_http", "Fanvil HTTP API", "IP-Telefon", "Geplant",
        "Fanvil HTTP/Action-URL-Integration fuer IP-Telefone.", ["HTTP", "HTTPS", "Action-URL"], ["Dial", "Discover", "CheckConnection"], ["Fanvil"], ["Telefon"],
        dial: true, discovery: true);
}

public sealed class GigasetProTelefonAdapter : StaticTelefonAdapter
{
    /// <summary>
    /// Among the IP-Telefon adapters that list SIP (Cisco, Gigaset Pro, Poly), name order puts
    /// Cisco first.
    /// </summary>
    public override TelefonAdapterInfoDto Info { get; } = InfoOf(
        "gigaset_pro", "Gigaset Pro", "IP-Telefon", "Geplant",
        "Gigaset-Pro-Integration ueber Web-/Provisioning- und SIP-nahe Schnittstellen.", ["HTTP", "HTTPS", "SIP"], ["Dial", "Discover", "CheckConnection", "PhonebookSync"], ["Gigaset"], ["Telefon", "DECT-Basis"],
        dial: true, discovery: true);
}

public sealed class CiscoTelefonAdapter : StaticTelefonAdapter
{
    /// <summary>
    /// JTAPI is also listed by the JTAPI adapter, and category "Enterprise CTI" sorts before
    /// "IP-Telefon". So a device matched only by protocol JTAPI gets the JTAPI adapter.
    /// </summary>
    public override TelefonAdapterInfoDto Info { get; } = InfoOf(
        "cisco_xml", "Cisco IP Phone XML", "IP-Telefon", "Geplant",
        "Cisco IP Phone Services/XML-API und Call-Control je nach Umgebung.", ["XML-API", "HTTP", "HTTPS", "SIP", "JTAPI"], ["Dial", "CheckConnection", "PhonebookSync"], ["Cisco"], ["Telefon", "PBX"],
        dial: true, discovery: true);
}

public sealed class PolyTelefonAdapter : StaticTelefonAdapter
{
    /// <summary>
    /// There are two vendor entries. A hersteller of "Polycom" contains "Poly", so the first entry
    /// alone already catches it.
    /// </summary>
    public override TelefonAdapterInfoDto Info { get; } = InfoOf(
        "poly_http", "Poly/Polycom HTTP API", "IP-Telefon", "Geplant",
        "Poly/Polycom Remote-Control-/HTTP-API je nach Modell.", ["HTTP", "HTTPS", "XML-API", "SIP"], ["Dial", "Discover", "CheckConnection"], ["Poly", "Polycom"], ["Telefon"],
        dial: true, discovery: true);
}

// =============================================================================
// TELEFONANLAGEN / UNTERNEHMENSSYSTEME
// =============================================================================

public sealed class MitelTelefonAdapter : StaticTelefonAdapter
{
    /// <summary>
    /// CTI is shared only with the AGFEO adapter. Category "IP-Telefon/PBX" sorts before "PBX", so
    /// Mitel wins a CTI protocol match.
    /// </summary>
    public override TelefonAdapterInfoDto Info { get; } = InfoOf(
        "mitel", "Mitel", "IP-Telefon/PBX", "Geplant",
        "Mitel-Integration ueber SIP, PBX-API oder CTI-Schnittstellen je nach System.", ["SIP", "CSTA", "HTTP", "CTI"], ["Dial", "CheckConnection", "Presence"], ["Mitel"], ["Telefon", "PBX"],
        dial: true, discovery: true);
}

public sealed class AvayaTelefonAdapter : StaticTelefonAdapter
{
    /// <summary>
    /// TSAPI appears only here, so a device whose protokoll is TSAPI resolves to Avaya when its
    /// adapter_key matches no adapter.
    /// </summary>
    public override TelefonAdapterInfoDto Info { get; } = InfoOf(
        "avaya", "Avaya", "IP-Telefon/PBX", "Geplant",
        "Avaya-Integration ueber SIP, CSTA/TSAPI oder PBX-spezifische APIs.", ["SIP", "CSTA", "TSAPI", "JTAPI"], ["Dial", "CheckConnection", "Presence"], ["Avaya"], ["Telefon", "PBX"],
        dial: true, discovery: true);
}

public sealed class AsteriskTelefonAdapter : StaticTelefonAdapter
{
    /// <summary>
    /// AMI and ARI are unique to this adapter, and both the Asterisk and FreePBX vendor entries
    /// route here by substring.
    /// </summary>
    public override TelefonAdapterInfoDto Info { get; } = InfoOf(
        "asterisk_ami", "Asterisk / FreePBX AMI", "PBX", "Geplant",
        "Originate ueber Asterisk Manager Interface oder ARI.", ["AMI", "ARI", "SIP"], ["Dial", "Discover", "CheckConnection", "IncomingCalls"], ["Asterisk", "FreePBX"], ["PBX"],
        dial: true, discovery: true);
}

public sealed class ThreeCxTelefonAdapter : StaticTelefonAdapter
{
    /// <summary>
    /// Capabilities such as Presence are descriptive; Resolve never reads them.
    /// </summary>
    public override TelefonAdapterInfoDto Info { get; } = InfoOf(
        "3cx_api", "3CX Call Control", "PBX", "Geplant",
        "3CX Call-Control-/Integrations-APIs, versions- und lizenzabhaengig.", ["REST", "WebSocket", "SIP"], ["Dial", "Discover", "CheckConnection", "IncomingCalls", "Presence"], ["3CX"], ["PBX"],
        dial: true, discovery: true);
}

public sealed class StarfaceTelefonAdapter : StaticTelefonAdapter
{
    /// <summary>
    /// The vendor entry is upper case, but the vendor rule compares case-insensitively, so a
    /// hersteller of "Starface" still matches.
    /// </summary>
    public override TelefonAdapterInfoDto Info { get; } = InfoOf(
        "starface", "STARFACE", "PBX", "Geplant",
        "STARFACE Call-Manager-/REST-/UCI-Integration je nach Version.", ["REST", "HTTP", "SIP"], ["Dial", "CheckConnection", "IncomingCalls", "Presence"], ["STARFACE"], ["PBX"],
        dial: true, discovery: true);
}

public sealed class AuerswaldTelefonAdapter : StaticTelefonAdapter
{
    /// <summary>
    /// TAPI, CSTA and SIP are each listed by other adapters too, so which adapter a protocol-only
    /// match yields depends on the registry's sort order.
    /// </summary>
    public override TelefonAdapterInfoDto Info { get; } = InfoOf(
        "auerswald", "Auerswald", "PBX", "Geplant",
        "Auerswald-Anlagenintegration ueber Web-/CTI-/TAPI-/SIP-Schnittstellen.", ["HTTP", "HTTPS", "TAPI", "SIP", "CSTA"], ["Dial", "CheckConnection", "IncomingCalls"], ["Auerswald"], ["PBX"],
        dial: true, discovery: true);
}

public sealed class AgfeoTelefonAdapter : StaticTelefonAdapter
{
    /// <summary>
    /// Among the TAPI adapters in category PBX, name order puts "AGFEO" before "Auerswald" and
    /// "Unify / OpenScape". Category Windows sorts after PBX, so a TAPI protocol match lands here.
    /// </summary>
    public override TelefonAdapterInfoDto Info { get; } = InfoOf(
        "agfeo", "AGFEO", "PBX", "Geplant",
        "AGFEO CTI/ES-Systemintegration ueber TAPI, Web/API oder SIP-nahe Steuerung.", ["TAPI", "HTTP", "SIP", "CTI"], ["Dial", "CheckConnection", "IncomingCalls"], ["AGFEO"], ["PBX"],
        dial: true, discovery: true);
}

public sealed class UnifyTelefonAdapter : StaticTelefonAdapter
{
    /// <summary>
    /// There are three vendor entries; a hersteller such as "Siemens AG" reaches this adapter
    /// through the "Siemens" substring.
    /// </summary>
    public override TelefonAdapterInfoDto Info { get; } = InfoOf(
        "unify", "Unify / OpenScape", "PBX", "Geplant",
        "Unify/OpenScape-Integration ueber CSTA, SIP, TAPI oder Hersteller-API.", ["CSTA", "SIP", "TAPI", "HTTP"], ["Dial", "CheckConnection", "Presence"], ["Unify", "OpenScape", "Siemens"], ["PBX", "Telefon"],
        dial: true, discovery: true);
}

public sealed class InnovaphoneTelefonAdapter : StaticTelefonAdapter
{
    /// <summary>
    /// LDAP is shared with the two directory adapters, whose category Verzeichnis sorts after PBX,
    /// so an LDAP protocol match picks Innovaphone.
    /// </summary>
    public override TelefonAdapterInfoDto Info { get; } = InfoOf(
        "innovaphone", "Innovaphone", "PBX", "Geplant",
        "Innovaphone PBX/App-Platform/WebSocket/API-Integration.", ["WebSocket", "REST", "SIP", "LDAP"], ["Dial", "CheckConnection", "IncomingCalls", "Presence", "PhonebookSync"], ["Innovaphone"], ["PBX"],
        dial: true, discovery: true);
}

public sealed class WildixTelefonAdapter : StaticTelefonAdapter
{
    /// <summary>
    /// Category "PBX/Cloud" sorts after "PBX", so Wildix follows the plain PBX adapters in Adapters
    /// and AdapterInfos.
    /// </summary>
    public override TelefonAdapterInfoDto Info { get; } = InfoOf(
        "wildix", "Wildix", "PBX/Cloud", "Geplant",
        "Wildix Collaboration/Cloud-PBX-Integration ueber Web/API/WebSocket je nach Umgebung.", ["REST", "WebSocket", "SIP"], ["Dial", "CheckConnection", "IncomingCalls", "Presence"], ["Wildix"], ["PBX", "Cloud"],
        dial: true, discovery: true);
}

public sealed class CstaTelefonAdapter : StaticTelefonAdapter
{
    /// <summary>
    /// The explicit discovery: false restates the default. This adapter also claims ECMA-269, which
    /// no other adapter lists.
    /// </summary>
    public override TelefonAdapterInfoDto Info { get; } = InfoOf(
        "csta", "CSTA Call Control", "Enterprise CTI", "Geplant",
        "Generischer CSTA-Adapter fuer Anlagen mit standardisierter CTI-Steuerung.", ["CSTA", "ECMA-269"], ["Dial", "CheckConnection", "IncomingCalls", "Presence"], [], ["PBX"], dial: true, discovery: false);
}

public sealed class JtapiTelefonAdapter : StaticTelefonAdapter
{
    /// <summary>
    /// The vendor list is empty, so the vendor rule never picks this adapter; a hersteller of
    /// "Cisco" goes to the Cisco adapter instead.
    /// </summary>
    public override TelefonAdapterInfoDto Info { get; } = InfoOf(
        "jtapi", "JTAPI", "Enterprise CTI", "Geplant",
        "Java Telephony API Brueckenadapter, vor allem fuer Cisco/Enterprise-Umgebungen.", ["JTAPI"], ["Dial", "CheckConnection", "IncomingCalls", "Presence"], [], ["PBX"], dial: true, discovery: false);
}

public sealed class WebSocketCallControlAdapter : StaticTelefonAdapter
{
    /// <summary>
    /// Only dial is passed, so discovery keeps its false default. WebSocket is also listed by 3CX,
    /// Innovaphone and Wildix, whose PBX categories sort after "Enterprise CTI".
    /// </summary>
    public override TelefonAdapterInfoDto Info { get; } = InfoOf(
        "websocket_callcontrol", "WebSocket Call Control", "Enterprise CTI", "Geplant",
        "Generischer WebSocket-Adapter fuer moderne PBX-/Cloud-Call-Control-Schnittstellen.", ["WebSocket", "JSON"], ["Dial", "CheckConnection", "IncomingCalls", "Presence"], [], ["PBX", "Cloud"], dial: true);
}

// =============================================================================
// WINDOWS / TAPI / BETRIEBSSYSTEM
// =============================================================================

public sealed class TapiTelefonAdapter : StaticTelefonAdapter
{
    /// <summary>
    /// The status is "Optional" text rather than "Geplant" or "Vorbereitet". Status is stored as
    /// plain text, and Resolve ignores it.
    /// </summary>
    public override TelefonAdapterInfoDto Info { get; } = InfoOf(
        "windows_tapi", "Windows TAPI", "Windows", "Optional",
        "Lokal installierte TAPI-Treiber von Telefonanlage oder Softphone.", ["TAPI"], ["Dial", "Discover", "CheckConnection", "IncomingCalls"], [], ["Windows", "PBX", "Telefon"],
        dial: true, discovery: true);
}

// =============================================================================
// VERZEICHNISSE / DISCOVERY / KONTAKTE
// =============================================================================

public sealed class LdapTelefonbuchAdapter : StaticTelefonAdapter
{
    /// <summary>
    /// dial: false overrides the default and discovery stays false, so both flags are false.
    /// DialAsync still returns the inherited placeholder if this adapter is resolved.
    /// </summary>
    public override TelefonAdapterInfoDto Info { get; } = InfoOf(
        "ldap_phonebook", "LDAP Telefonbuch", "Verzeichnis", "Geplant",
        "LDAP-Telefonbuch-/Kontaktabgleich. Nicht primaer fuer Dial, aber wichtig fuer universelle CTI-Umgebung.", ["LDAP"], ["PhonebookSync"], [], ["Verzeichnis"], dial: false);
}

public sealed class ActiveDirectoryTelefonbuchAdapter : StaticTelefonAdapter
{
    /// <summary>
    /// The vendor entry "Microsoft" lets any device whose hersteller contains it resolve here
    /// through the vendor rule, unless the key or protocol rule matched first.
    /// </summary>
    public override TelefonAdapterInfoDto Info { get; } = InfoOf(
        "active_directory", "Active Directory Telefonbuch", "Verzeichnis", "Geplant",
        "AD-/Entra-nahe Kontakt- und Benutzerauflösung fuer Telefonbuch-/Nebenstellenabgleich.", ["Active Directory", "LDAP"], ["PhonebookSync"], ["Microsoft"], ["Verzeichnis"], dial: false);
}

public sealed class MdnsDiscoveryAdapter : StaticTelefonAdapter
{
    /// <summary>
    /// Both flags are flipped from their defaults (dial false, discovery true), the same pattern
    /// used by the other Discovery adapters below.
    /// </summary>
    public override TelefonAdapterInfoDto Info { get; } = InfoOf(
        "discovery_mdns", "mDNS Discovery", "Discovery", "Vorbereitet",
        "Discovery-Adapter fuer Bonjour/mDNS-Dienste im lokalen Netz.", ["mDNS", "DNS-SD"], ["Discover"], [], ["Discovery"], dial: false, discovery: true);
}

public sealed class SsdpUpnpDiscoveryAdapter : StaticTelefonAdapter
{
    /// <summary>
    /// UPnP is also listed by the FRITZ!Box adapter, but category Discovery sorts before
    /// "PBX/Router", so a protocol-only UPnP match lands here.
    /// </summary>
    public override TelefonAdapterInfoDto Info { get; } = InfoOf(
        "discovery_ssdp_upnp", "SSDP/UPnP Discovery", "Discovery", "Vorbereitet",
        "Discovery-Adapter fuer UPnP/SSDP-Geraete und FritzBox-Umgebungen.", ["SSDP", "UPnP"], ["Discover"], [], ["Discovery"], dial: false, discovery: true);
}

public sealed class SnmpDiscoveryAdapter : StaticTelefonAdapter
{
    /// <summary>
    /// It lists two device classes, which, like all device classes, are descriptive only.
    /// </summary>
    public override TelefonAdapterInfoDto Info { get; } = InfoOf(
        "discovery_snmp", "SNMP Discovery", "Discovery", "Geplant",
        "Discovery-/Inventarisierungsadapter fuer SNMP-faehige Telefone, Switches und Anlagen.", ["SNMP"], ["Discover"], [], ["Discovery", "Netzwerk"], dial: false, discovery: true);
}

public sealed class LldpDiscoveryAdapter : StaticTelefonAdapter
{
    /// <summary>
    /// LLDP appears in no other adapter, so a device with that protokoll resolves here when its key
    /// matches no adapter.
    /// </summary>
    public override TelefonAdapterInfoDto Info { get; } = InfoOf(
        "discovery_lldp", "LLDP Discovery", "Discovery", "Geplant",
        "LLDP-basierte Netzwerktopologie-/Telefonerkennung, sofern Switchdaten verfuegbar sind.", ["LLDP"], ["Discover"], [], ["Discovery", "Netzwerk"], dial: false, discovery: true);
}

public sealed class SipPortDiscoveryAdapter : StaticTelefonAdapter
{
    /// <summary>
    /// The description text is never evaluated; SIP, TCP and UDP serve only protocol matching, and
    /// TCP and UDP are listed by no other adapter.
    /// </summary>
    public override TelefonAdapterInfoDto Info { get; } = InfoOf(
        "discovery_sip_ports", "SIP Port Discovery", "Discovery", "Vorbereitet",
        "Erkennung ueber bekannte SIP-/PBX-Ports wie 5060/5061 und HTTP-Management-Ports.", ["SIP", "TCP", "UDP"], ["Discover"], [], ["Discovery"], dial: false, discovery: true);
}

public sealed class HttpFingerprintDiscoveryAdapter : StaticTelefonAdapter
{
    /// <summary>
    /// HTTP and HTTPS overlap with many adapters above, and the category-then-name order decides
    /// which one a protocol match returns.
    /// </summary>
    public override TelefonAdapterInfoDto Info { get; } = InfoOf(
        "discovery_http_fingerprint", "HTTP Fingerprint Discovery", "Discovery", "Vorbereitet",
        "HTTP-Header-/Loginseiten-Fingerprinting fuer Hersteller- und Modellvorschlaege.", ["HTTP", "HTTPS"], ["Discover"], [], ["Discovery"], dial: false, discovery: true);
}
