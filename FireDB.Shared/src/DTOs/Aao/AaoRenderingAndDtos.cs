/*
 * Aao rendering enums. Explicit values keep each number fixed if members are reordered.
 */
namespace FireDB.Shared.DTOs.Aao;

public enum AaoRenderModeDto
{
    Plan = 0,
    CurrentEffective = 1,
    Historical = 2
}

public enum AaoPaperSizeDto
{
    A4 = 0,
    A3 = 1
}
