/// <summary>
/// Document kinds; einsatzbescheinigung is the only member.
/// </summary>
public enum DokumentTyp { einsatzbescheinigung }
