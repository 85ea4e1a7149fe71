/*
 * One ingested email as a flat record: receipt metadata, a status and the last error, plus the
 * Einsatz values parsed from it.
 */
namespace FireDB.Models;

public class EmailIngestDto
{
    public int id { get; set; }
    public DateTime? received_at { get; set; }
    public string sender { get; set; }
    public string subject { get; set; }
    public string status { get; set; }
    public string einsatznummer { get; set; }
    public DateTime? einsatzstartdatum { get; set; }
    public TimeSpan? einsatzstartuhrzeit { get; set; }
    /// <summary>
    /// The nine parsed fields use the same names as EmailIngestSettingsDto.AllowedKeys;
    /// einsatzadresse and einsatzalarmierungsart have no same-named counterpart in
    /// EinsatzCreateDto.
    /// </summary>
    public string einsatzadresse { get; set; }
    public string einsatzstrasse { get; set; }
    public int? einsatzpostleitzahl { get; set; }
    public string einsatzort { get; set; }
    public string einsatzschadenart { get; set; }
    public string einsatzalarmierungsart { get; set; }
    public string last_error { get; set; }
}
