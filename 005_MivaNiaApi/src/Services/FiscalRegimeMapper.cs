/*
 * Reduces tax-regime inputs to "SN", "LP", "LR" or null. Resolve checks the CRT first and returns
 * "SN" without looking further if it denotes Simples Nacional. Otherwise it takes the first
 * detailed candidate that normalizes to something non-blank.
 */
namespace MivaNia.Api.Services;

public static class FiscalRegimeMapper
{
    public static string? Resolve(string? crt, params string?[] detailedRegimeCandidates)
    {
        var simples = NormalizeCrt(crt);
        if (simples == "SN") return simples;
        // A null array counts as empty, and candidates that normalize to null are skipped. So
        // ("3", "NORMAL", "Lucro Real") gives "LR".
        foreach (var candidate in detailedRegimeCandidates ?? [])
        {
            var normalized = NormalizeDetailedRegime(candidate);
            if (!string.IsNullOrWhiteSpace(normalized)) return normalized;
        }
        return null;
    }

    public static string? NormalizeDetailedRegime(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Here "1" means LP, unlike in NormalizeCrt. Unrecognised text comes back trimmed and
        // uppercased rather than null, so " imune " gives "IMUNE".
        return value.Trim().ToUpperInvariant() switch
        {
            "LP" or "LUCRO PRESUMIDO" or "1 - LUCRO PRESUMIDO" or "1" => "LP",
            "LR" or "LUCRO REAL" or "2 - LUCRO REAL" or "2" => "LR",
            "SN" or "SIMPLES" or "SIMPLES NACIONAL" or "MEI" => "SN",
            "NORMAL" or "REGIME NORMAL" or "3 - REGIME NORMAL" or "3" => null,
            var other => other,
        };
    }

    private static string? NormalizeCrt(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Can only ever return "SN" or null, so a non-Simples CRT never decides the regime by
        // itself.
        return value.Trim().ToUpperInvariant() switch
        {
            "SN" or "SIMPLES" or "SIMPLES NACIONAL" or "MEI" or "1 - SIMPLES NACIONAL" or "2 - SIMPLES NACIONAL - EXCESSO DE SUBLIMITE" or "1" or "2" or "4" => "SN",
            "NORMAL" or "REGIME NORMAL" or "3 - REGIME NORMAL" or "3" => null,
            _ => null
        };
    }
}
