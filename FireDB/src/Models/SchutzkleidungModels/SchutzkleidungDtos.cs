using System.Text.Json.Serialization;

namespace FireDB.Models.SchutzkleidungModels;

/// <summary>
/// Shared fields of every protective clothing piece; kleidung_typ tells the piece type
/// (helm, jacke, hose, handschuhe_pa, handschuhe_th, stiefel).
/// </summary>
public abstract class SchutzkleidungReadBase
{
    /// <summary>
    /// There is no JsonPropertyName here. The camelCase policy leaves names that already start
    /// lowercase unchanged, so these travel as written.
    /// </summary>
    public string schutz_id { get; set; } = "";
    public string kleidung_typ { get; set; } = "";
    public string barcode { get; set; } = "";
    public string? hersteller { get; set; }
    public string? modell { get; set; }
    public string? groesse { get; set; }
    public int? beschaffungsjahr { get; set; }
    public string? zugewiesen_zu { get; set; }
    public string? mitglied_id { get; set; }
    public string? mitgliedvorname { get; set; }
    public string? mitgliednachname { get; set; }
    public string? typ { get; set; }
    /// <summary>
    /// This property is left out of JSON. Trim drops the joining space when a name part is missing.
    /// For example, vorname null and nachname "X" gives "X", and both null gives "".
    /// </summary>
    [JsonIgnore] public string ZugewiesenAnText => $"{mitgliedvorname} {mitgliednachname}".Trim();
}

/// <summary>
/// The create payload has no schutz_id and no member name fields. Assignment goes only through
/// zugewiesen_zu.
/// </summary>
public abstract class SchutzkleidungCreateBase
{
    public string kleidung_typ { get; set; } = "";
    public string barcode { get; set; } = "";
    public string? hersteller { get; set; }
    public string? modell { get; set; }
    public string? groesse { get; set; }
    public int? beschaffungsjahr { get; set; }
    public string? zugewiesen_zu { get; set; }
}

/// <summary>
/// The update base adds nothing, so an update carries exactly the create fields.
/// </summary>
public abstract class SchutzkleidungUpdateBase : SchutzkleidungCreateBase { }

/// <summary>
/// The per-piece classes add no members. They differ only in their type, and every piece shares the
/// same fields.
/// </summary>
public class SchutzHelmReadDto : SchutzkleidungReadBase { }
public class SchutzHelmCreateDto : SchutzkleidungCreateBase { }
public class SchutzHelmUpdateDto : SchutzkleidungUpdateBase { }

public class SchutzJackeReadDto : SchutzkleidungReadBase { }
public class SchutzJackeCreateDto : SchutzkleidungCreateBase { }
public class SchutzJackeUpdateDto : SchutzkleidungUpdateBase { }

public class SchutzHoseReadDto : SchutzkleidungReadBase { }
public class SchutzHoseCreateDto : SchutzkleidungCreateBase { }
public class SchutzHoseUpdateDto : SchutzkleidungUpdateBase { }

public class SchutzHandschuhePAReadDto : SchutzkleidungReadBase { }
public class SchutzHandschuhePACreateDto : SchutzkleidungCreateBase { }
public class SchutzHandschuhePAUpdateDto : SchutzkleidungUpdateBase { }

public class SchutzHandschuheTHReadDto : SchutzkleidungReadBase { }
public class SchutzHandschuheTHCreateDto : SchutzkleidungCreateBase { }
public class SchutzHandschuheTHUpdateDto : SchutzkleidungUpdateBase { }

public class SchutzStiefelReadDto : SchutzkleidungReadBase { }
public class SchutzStiefelCreateDto : SchutzkleidungCreateBase { }
public class SchutzStiefelUpdateDto : SchutzkleidungUpdateBase { }

/// <summary>
/// One maker/model entry of the protective clothing catalogue; katalog_id is an int as in
/// AusruestungKatalogReadDto.
/// </summary>
public class SchutzKatalogReadDto
{
    /// <summary>
    /// KatalogId is an int, so a missing "katalog_id" reads as 0.
    /// </summary>
    [JsonPropertyName("katalog_id")] public int KatalogId { get; set; }
    [JsonPropertyName("typ")] public string? Typ { get; set; }
    [JsonPropertyName("hersteller")] public string? Hersteller { get; set; }
    [JsonPropertyName("modell")] public string? Modell { get; set; }
}

public class SchutzKatalogCreateDto
{
    [JsonPropertyName("typ")] public string? Typ { get; set; }
    [JsonPropertyName("hersteller")] public string? Hersteller { get; set; }
    [JsonPropertyName("modell")] public string? Modell { get; set; }
}
