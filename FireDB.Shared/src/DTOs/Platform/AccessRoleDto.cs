namespace FireDB.Shared.DTOs.Platform;

/// <summary>
/// Leitura de papeis do catalogo de acesso.
/// </summary>
/// <param name="RoleId">Identificador estavel do papel.</param>
/// <param name="DisplayName">Nome exibido do papel.</param>
/// <param name="Level">Nivel do papel no catalogo.</param>
/// <param name="IsSystem">Indicador de papel interno reservado.</param>
/// <param name="MemberCount">Quantidade de membros vinculados ao papel.</param>
/// <param name="TargetCount">Quantidade de targets distintos associados ao papel.</param>
/// <param name="RoleType">Tipo funcional do papel.</param>
/// <param name="Active">Indicador de papel ativo no catalogo.</param>
/// <param name="Description">Descricao curta opcional do papel.</param>
/// <param name="AllowedScopeTypes">Tipos de escopo autorizados para o papel.</param>
public sealed record AccessRoleDto(
    string RoleId,
    string DisplayName,
    string Level,
    bool IsSystem,
    int MemberCount,
    int TargetCount,
    string RoleType = "Standard",
    bool Active = true,
    string? Description = null,
    IReadOnlyList<string>? AllowedScopeTypes = null);
