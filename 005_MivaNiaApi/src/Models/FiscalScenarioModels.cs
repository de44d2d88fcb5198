/*
 * Validates and normalizes short fiscal codes for entry origin, output and tax regime, then builds
 * ordered lists of candidate field names for reading ICMS output values. Every check first trims
 * and upper-cases its input, so case and surrounding spaces never matter. Invalid entry-origin and
 * output codes fall back to defaults, while an invalid tax regime becomes an empty string. The
 * field-name lists put names specific to the output code first, ahead of generic names shared by
 * all codes. Three records carry the results of entry-document updates and product links, and the
 * data for pending CFOP rules.
 */
namespace MivaNia.Api.Models;

public static class FiscalScenarioConfiguration
{
    public const string DefaultEntryOrigin = "ED";
    public const string DefaultOutputCode = "SNC";

    /// <summary>
    /// Null normalizes to an empty string and is rejected, while " ed " becomes "ED" and is
    /// accepted.
    /// </summary>
    public static bool IsSupportedEntryOrigin(string? value)
    {
        var normalized = NormalizeCode(value);
        return normalized is "EI" or DefaultEntryOrigin or "ES" or "BO" or "TR";
    }

    /// <summary>
    /// Unsupported or null input falls back to DefaultEntryOrigin, so "xx" gives "ED" and " bo "
    /// gives "BO".
    /// </summary>
    public static string NormalizeEntryOrigin(string? value)
    {
        var normalized = NormalizeCode(value);
        return IsSupportedEntryOrigin(normalized) ? normalized : DefaultEntryOrigin;
    }

    public static bool IsSupportedOutputCode(string? value)
    {
        var normalized = NormalizeCode(value);
        return normalized is "SAC" or "SAS" or "SVC" or DefaultOutputCode;
    }

    /// <summary>
    /// Unknown or null codes become DefaultOutputCode, so "abc" gives "SNC" and " sas " gives
    /// "SAS".
    /// </summary>
    public static string NormalizeOutputCode(string? value)
    {
        var normalized = NormalizeCode(value);
        return IsSupportedOutputCode(normalized) ? normalized : DefaultOutputCode;
    }

    /// <summary>
    /// Null or unknown codes normalize to "SNC", so only input that normalizes to "SAC" returns
    /// true.
    /// </summary>
    public static bool AllowsCbenef(string? outputCode)
        => string.Equals(NormalizeOutputCode(outputCode), "SAC", StringComparison.Ordinal);

    public static bool IsSupportedTaxRegime(string? value)
    {
        var normalized = NormalizeCode(value);
        return normalized is "SN" or "LP" or "LR";
    }

    /// <summary>
    /// An unsupported value gives an empty string rather than a default, and ResolveTaxRegime
    /// checks for that empty string.
    /// </summary>
    public static string NormalizeTaxRegime(string? value)
        => IsSupportedTaxRegime(value) ? NormalizeCode(value) : string.Empty;

    /// <summary>
    /// A valid configured value takes priority. ("lr", "SN") gives "LR" and (" ", "sn") gives "SN",
    /// while two invalid values give an empty string.
    /// </summary>
    public static string ResolveTaxRegime(string? configuredValue, string? gestoresValue)
    {
        var configured = NormalizeTaxRegime(configuredValue);
        return configured.Length > 0 ? configured : NormalizeTaxRegime(gestoresValue);
    }

    /// <summary>
    /// Names are returned in priority order, code-specific ones first and generic ones after, so
    /// (null, "csosn") gives ["snc_csosn", "csosn"]. The field argument is matched as given,
    /// without trimming or changing case. An unknown field throws ArgumentOutOfRangeException, and
    /// "cbenef" returns names only when the output code is SAC.
    /// </summary>
    public static string[] IcmsOutputFieldNames(string? outputCode, string field)
    {
        var selected = NormalizeOutputCode(outputCode);
        return field switch
        {
            "cst" => [.. Specific(selected, "cst"), "cst_icms", "cst_saida", "cst"],
            "csosn" => [.. Specific(selected, "csosn"), "csosn"],
            "aliq" => [.. Specific(selected, "aliq"), "aliq_icms", "aliq_saida"],
            "reduction" => [.. Specific(selected, "reduction"), "aliq_reducao", "red_base_icms", "redbase_saida", "reducao_base"],
            "aliq_st" => [.. Specific(selected, "aliq_st"), "aliq_icms_st", "aliq_st_saida"],
            "reduction_st" => [.. Specific(selected, "reduction_st"), "st_reducao", "red_base_st", "redbase_st_saida"],
            "cbenef" when selected == "SAC" => ["sac_cbenef", "codigo_de_beneficio_na_venda_de_atacado_para_contribuinte", "cbenef", "cBenef", "cod_benef"],
            "cbenef" => [],
            _ => throw new ArgumentOutOfRangeException(nameof(field), field, "Campo ICMS de saida nao suportado.")
        };
    }

    /// <summary>
    /// Null becomes an empty string, so callers never test for null themselves.
    /// </summary>
    private static string NormalizeCode(string? value)
        => value?.Trim().ToUpperInvariant() ?? string.Empty;

    /// <summary>
    /// Expects a code that is already normalized. An unmatched pair, including any "cbenef"
    /// request, returns an empty array, so the caller falls back to generic names alone.
    /// </summary>
    private static string[] Specific(string outputCode, string field) => (outputCode, field) switch
    {
        ("SAC", "cst") => ["sac_cst", "cst_na_venda_de_atacado_para_contribuinte"],
        ("SAS", "cst") => ["sas_cst", "sss_cst", "cst_na_venda_de_atacado_para_simples_nacional"],
        ("SVC", "cst") => ["svc_cst", "cst_na_venda_do_varejo_para_contribuinte"],
        ("SNC", "cst") => ["snc_cst", "cst_na_venda_do_varejo_para_consumidor_final"],
        ("SAC", "csosn") => ["sac_csosn"],
        ("SAS", "csosn") => ["sas_csosn", "sss_csosn"],
        ("SVC", "csosn") => ["svc_csosn"],
        ("SNC", "csosn") => ["snc_csosn"],
        ("SAC", "aliq") => ["sac_alq", "aliquota_de_beneficio_na_venda_de_atacado_para_contribuinte", "aliquota_na_venda_de_atacado_para_contribuinte"],
        ("SAS", "aliq") => ["sas_alq", "sss_alq", "aliquota_de_beneficio_na_venda_de_atacado_para_simples_nacional", "aliquota_na_venda_de_atacado_para_simples_nacional"],
        ("SVC", "aliq") => ["svc_alq", "aliquota_de_beneficio_na_venda_do_varejo_para_contribuinte", "aliquota_na_venda_do_varejo_para_contribuinte"],
        ("SNC", "aliq") => ["snc_alq", "aliquota_de_beneficio_na_venda_do_varejo_para_consumidor_final", "aliquota_na_venda_do_varejo_para_consumidor_final"],
        ("SAC", "reduction") => ["sac_rbc", "reducao_na_base_de_calculo_na_venda_de_atacado_p_contribuinte"],
        ("SAS", "reduction") => ["sas_rbc", "sss_rbc", "reducao_na_base_de_calculo_na_venda_de_atacado_para_sn"],
        ("SVC", "reduction") => ["svc_rbc", "reducao_na_base_de_calculo_na_venda_do_varejo_para_contribuinte"],
        ("SNC", "reduction") => ["snc_rbc", "reducao_na_base_de_calc_na_venda_do_varejo_p_consumidor_final"],
        ("SAC", "aliq_st") => ["sac_alqst", "aliquota_st_na_venda_de_atacado_para_contribuinte"],
        ("SAS", "aliq_st") => ["sas_alqst", "sss_alqst", "aliquota_st_na_venda_de_atacado_para_simples_nacional"],
        ("SVC", "aliq_st") => ["svc_alqst", "aliquota_st_na_venda_do_varejo_para_contribuinte"],
        ("SNC", "aliq_st") => ["snc_alqst", "aliquota_st_na_venda_do_varejo_para_consumidor_final"],
        ("SAC", "reduction_st") => ["sac_rbcst", "reducao_na_base_de_calculo_st_na_venda_de_atacado_p_contribuinte"],
        ("SAS", "reduction_st") => ["sas_rbcst", "sss_rbcst", "reducao_na_base_de_calculo_st_na_venda_de_atacado_para_sn"],
        ("SVC", "reduction_st") => ["svc_rbcst", "reducao_na_base_de_calc_st_na_venda_do_varejo_para_contribuinte"],
        ("SNC", "reduction_st") => ["snc_rbcst", "reducao_na_base_de_calc_st_na_venda_do_varejo_p_cons_final"],
        _ => []
    };
}

/// <summary>
/// Pairs the updated document with its id, supplier code and a message for the caller.
/// </summary>
public sealed record FiscalEntrySupplierFractionUpdateResultDto(
    long DocumentId,
    string SupplierCode,
    string Message,
    FiscalEntryDocumentDto Document);

public sealed record FiscalEntryProductLinkResultDto(
    long DocumentId,
    string SupplierCode,
    long ProductId,
    string Message,
    FiscalEntryDocumentDto Document);

/// <summary>
/// Products and Returns are plain counts, and SampleProducts holds example product entries for the
/// pending CFOP rule.
/// </summary>
public sealed record FiscalRulePendingCfopDto(
    string BranchId,
    string BranchName,
    string Operation,
    IReadOnlyList<string> Csts,
    int Products,
    int Returns,
    string Reason,
    IReadOnlyList<string> SampleProducts);
