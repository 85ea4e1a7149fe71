namespace FireDB.Shared.DTOs.Platform;

/// <summary>
/// Entrada para criacao de papel customizado no catalogo.
/// </summary>
/// <param name="RoleId">Identificador estavel do papel.</param>
/// <param name="DisplayName">Nome exibido do papel.</param>
/// <param name="Description">Descricao curta opcional do papel.</param>
/// <param name="AllowedScopeTypes">Tipos de escopo autorizados para o papel.</param>
public sealed record AccessRoleCreateDto(
    string RoleId,
    string DisplayName,
    string? Description,
    IReadOnlyList<string> AllowedScopeTypes);
