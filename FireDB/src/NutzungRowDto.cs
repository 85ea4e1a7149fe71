/// <summary>
/// Immutable positional record for one usage row, linking a member to device ids with nullable
/// einsatz and dienst references.
/// </summary>
public sealed record NutzungRowDto(
	int nutzung_pa_geraet_id,
	Guid? einsatz_id,
	string? einsatznummer,
	Guid? dienst_id,
	string? dienstnummer,
	Guid mitglied_id,
	string? mitgliedvorname,
	string? mitgliednachname,
	int pageraet_id,
	int pa_maske_id,
	int? flaschen_id,
	int? lungenautomat_id,
	int? grundgeraet_id,
	DateTime created_at
);
