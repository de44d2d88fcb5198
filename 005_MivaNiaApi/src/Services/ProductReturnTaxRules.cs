using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

/// <summary>Monitor names of the tax modules a MixFiscal return can carry (ICMS input/output, PIS/COFINS, IBS/CBS).</summary>
public static class MonitorTaxModuleNames
{
    public const string IcmsInput = "ICMS_ENTRADA";
    public const string IcmsOutput = "ICMS_SAIDA";
    public const string PisCofins = "PIS_COFINS";
    public const string IbsCbs = "IBS_CBS";

    public static string Name(string module) => module.Trim().ToUpperInvariant() switch
    {
        IcmsInput => "ICMS entrada",
        IcmsOutput => "ICMS saida",
        PisCofins => "PIS/COFINS",
        IbsCbs => "IBS/CBS",
        "NCM_CEST" => "NCM/CEST",
        var other => other
    };
}

/// <summary>Which tax kinds the monitor shows for each module; keys are lower-case.</summary>
public static class MonitorTaxCodes
{
    public static readonly IReadOnlyList<string> VisibleInputCodeKinds = ["icms", "cest_ean"];
    public static readonly IReadOnlyList<string> VisibleOutputCodeKinds = ["icms", "cbenef", "pis_cofins", "ibs_cbs"];

    public static IReadOnlyList<string> VisibleParameterKindsForModule(string? module) =>
        ProductTaxParameterScopeDto.NormalizeModule(module) switch
        {
            "icms_entrada" => ["cest_ean", "icms"],
            "icms_saida" or "icms" => ["icms", "cbenef"],
            "pis_cofins" => ["pis_cofins"],
            "ibs_cbs" => ["ibs_cbs"],
            "ncm_cest" or "ncm" => ["ncm", "cest"],
            _ => []
        };
}

public static class ProductTaxParameterScopeDto
{
    /// <summary>"ICMS_ENTRADA" and " icms_entrada " give "icms_entrada"; null gives "".</summary>
    public static string NormalizeModule(string? module) => (module ?? string.Empty).Trim().ToLowerInvariant();
}

/// <summary>
/// What a return may write on its own: only values that are present, into fields that are missing or
/// zero; IBS/CBS only with three proven fields and an AI decision of at least the minimum confidence.
/// </summary>
public static class ProductTaxAutomaticDecisionPolicy
{
    public static Dictionary<string, object?> MergeMissingOrZero(
        Dictionary<string, object?> current,
        Dictionary<string, object?> incoming)
    {
        var merged = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in current)
            if (!IsMissingOrZero(value)) merged[key] = value;
        // Incoming values fill only keys that are missing or zero; blank incoming values are never written.
        foreach (var (key, value) in incoming)
            if (!IsBlank(value) && !merged.ContainsKey(key)) merged[key] = value;
        return merged;
    }

    public static bool AllowsAutomaticIbsCbs(Dictionary<string, object?> fields, ProductTaxDecisionVerification? verification) =>
        verification is not null
        && verification.ProvenFields >= 3
        && verification.Confidence >= Options.ProductTaxAiDecisionConfidence.MINIMUM_ALLOWED
        && fields.TryGetValue("cod_st", out var code) && !IsMissingOrZero(code);

    private static bool IsBlank(object? value) => value is null or DBNull || value is string text && string.IsNullOrWhiteSpace(text);

    private static bool IsMissingOrZero(object? value) => value switch
    {
        null or DBNull => true,
        string text => string.IsNullOrWhiteSpace(text) || decimal.TryParse(text, out var number) && number == 0,
        long number => number == 0,
        int number => number == 0,
        decimal number => number == 0,
        _ => false
    };
}

/// <summary>One tax code written (or reused, Source "existente") for a product or a branch counter.</summary>
public sealed record ProductTaxCounterWriteDto(
    string TaxType,
    string Module,
    string ModuleName,
    string? Value,
    string Description,
    string Source,
    bool FoundInRemoteCatalog = false,
    string OldValue = "");

/// <summary>The branch counters a return sets; CstEan is the ICMS input CST (cest_ean = CST).</summary>
public sealed record ProductTaxCounterRequestDto(int? CstEan, string? Cest, string? Ean);
