namespace FireDB.Shared.DTOs.Platform;

/// <summary>
/// Entrada para provisionamento de atribuicao de papel.
/// </summary>
/// <param name="MemberId">Membro destinatario da atribuicao.</param>
/// <param name="ScopeType">Tipo de escopo da atribuicao.</param>
/// <param name="ScopeReference">Referencia canonica do escopo atribuido.</param>
/// <param name="EffectiveFrom">Inicio opcional da vigencia da atribuicao.</param>
/// <param name="EffectiveTo">Fim opcional da vigencia da atribuicao.</param>
public sealed record AccessRoleAssignmentCreateDto(
    string MemberId,
    string ScopeType,
    string ScopeReference,
    DateTimeOffset? EffectiveFrom = null,
    DateTimeOffset? EffectiveTo = null);
