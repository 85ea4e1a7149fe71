/*
 * Accepts an Einsatznummer only if it is non-blank text of at most 64 characters; whitespace-only
 * input fails.
 */
namespace FireDB.Shared.Validation;

public static class EinsatzValidation
{
    public const int MaxEinsatznummerLength = 64;

    public static bool IsValidEinsatznummer(string? einsatznummer) =>
        !string.IsNullOrWhiteSpace(einsatznummer)
        && einsatznummer.Length <= MaxEinsatznummerLength;
}
