using System.Globalization;
using Core.Domain.Products;

namespace Core.Application.Products;

/// <summary>
/// Short ICMS and PIS/COFINS texts for the PDV, the one copy for Core and MivaNia's tax
/// normalization: ICMS parts in priority order, each kept only while the text stays within 100 characters.
/// </summary>
public sealed class FiscalDescriptionService
{
    private const int DescriptionMaxLength = 100;

    public string BuildIcmsDescription(IcmsTaxInfo icms, string cBenef, string legalBasis)
        => BuildIcmsDescription(new Dictionary<string, object?>
        {
            ["cst"] = icms.CstSaida,
            ["csosn"] = icms.Csosn,
            ["aliq_icms"] = icms.AliquotaSaida,
            ["aliq_reducao"] = icms.ReducaoSaida,
            ["aliq_icms_st"] = icms.AliquotaSt,
            ["st_reducao"] = icms.ReducaoSt,
            ["pfcp"] = icms.Fecp,
            ["cbenef"] = cBenef,
            ["mva"] = icms.Mva,
            ["aliq_icms_diferido"] = icms.AliquotaIcmsDiferido,
            ["aliq_icms_monofasico"] = icms.AliquotaIcmsMonofasico,
            ["ccredpresumido"] = icms.CcredPresumido,
            ["pcredpresumido"] = icms.PercentualCredPresumido,
            ["modbc"] = icms.Modbc,
            ["calcular_icms_desonerado"] = icms.CalcularIcmsDesonerado
        });

    /// <summary>
    /// The ICMS text from the columns of a Gestores ICMS rule (cst, csosn, aliq_icms, cbenef, ...), as
    /// MivaNia's tax normalization holds them: a missing or null percent adds no part.
    /// </summary>
    public string BuildIcmsDescription(IReadOnlyDictionary<string, object?> values)
    {
        var cst = values.GetValueOrDefault("cst")?.ToString();
        var csosn = values.GetValueOrDefault("csosn")?.ToString();
        var parts = new List<string> { "ICMS" };
        // Codigos primeiro: e a informacao mais importante para o PDV e nao pode ser
        // cortada apenas por causa das aliquotas.
        if (!string.IsNullOrWhiteSpace(cst))
        {
            parts.Add("CST" + cst);
        }

        if (!string.IsNullOrWhiteSpace(csosn))
        {
            parts.Add("CSOSN" + csosn);
        }

        var taxCode = !string.IsNullOrWhiteSpace(cst) ? cst : csosn;
        if (!string.IsNullOrWhiteSpace(taxCode))
        {
            parts.Add(CompactIcmsTaxDescription(taxCode));
        }

        AddPercent(parts, values, "aliq_icms", "ALQ");
        AddPercent(parts, values, "aliq_reducao", "RED");
        AddPercent(parts, values, "aliq_icms_st", "ST");
        AddPercent(parts, values, "st_reducao", "RST");
        AddPercent(parts, values, "pfcp", "FCP");
        var cBenef = values.GetValueOrDefault("cbenef")?.ToString();
        parts.Add(string.IsNullOrWhiteSpace(cBenef) ? "SEM-CB" : "CB " + cBenef.Trim());
        AddPercent(parts, values, "mva", "MVA");
        AddPercent(parts, values, "aliq_icms_diferido", "DIF");
        AddPercent(parts, values, "aliq_icms_monofasico", "MONO");
        AddText(parts, values, "ccredpresumido", "CRED");
        AddPercent(parts, values, "pcredpresumido", "PCRED");
        AddText(parts, values, "modbc", "MBC");
        AddText(parts, values, "calcular_icms_desonerado", "DES");

        var result = string.Empty;
        foreach (var part in parts)
        {
            var candidate = result.Length == 0 ? part : result + " " + part;
            if (candidate.Length <= DescriptionMaxLength)
            {
                result = candidate;
            }
        }

        return result;
    }

    public string BuildPisCofinsDescription(PisCofinsTaxInfo pisCofins)
        => BuildPisCofinsDescription(new Dictionary<string, object?>
        {
            ["cst_venda"] = pisCofins.CstSaidaPis,
            ["aliq_pis"] = pisCofins.AliquotaSaidaPis,
            ["aliq_cofins"] = pisCofins.AliquotaSaidaCofins,
            ["nat_rec"] = pisCofins.NaturezaReceita,
            ["cst_compra_j"] = pisCofins.CstEntradaPis
        });

    /// <summary>The PIS/COFINS text from the columns of a Gestores PIS/COFINS rule (cst_venda, aliq_pis, ...).</summary>
    public string BuildPisCofinsDescription(IReadOnlyDictionary<string, object?> values)
    {
        var parts = new List<string>();
        AddPart(parts, values.GetValueOrDefault("cst_venda"), "PIS/COFINS CST ");
        AddNonZeroPercent(parts, values.GetValueOrDefault("aliq_pis"), "PIS ");
        AddNonZeroPercent(parts, values.GetValueOrDefault("aliq_cofins"), "COFINS ");
        AddPart(parts, values.GetValueOrDefault("nat_rec"), "Nat ");
        AddPart(parts, values.GetValueOrDefault("cst_compra_j"), "Ent ");
        var description = parts.Count == 0 ? "PIS/COFINS MonitorFiscal" : string.Join(" - ", parts);
        return description.Length <= DescriptionMaxLength ? description : description[..DescriptionMaxLength];
    }

    // A value that is set (not null) always yields a part, zero included, as "ALQ0%"; text that is
    // no number counts as zero.
    private static void AddPercent(List<string> parts, IReadOnlyDictionary<string, object?> values, string key, string label)
    {
        if (values.GetValueOrDefault(key) is not { } value)
        {
            return;
        }

        var number = value is decimal d ? d
            : decimal.TryParse(value.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
        parts.Add($"{label}{Math.Round(number, 4, MidpointRounding.AwayFromZero):0.####}%");
    }

    private static void AddText(List<string> parts, IReadOnlyDictionary<string, object?> values, string key, string label)
    {
        var value = values.GetValueOrDefault(key)?.ToString();
        if (!string.IsNullOrWhiteSpace(value))
        {
            parts.Add(label + " " + value.Trim());
        }
    }

    // Only text yields a part, and only a decimal that is not zero.
    private static void AddPart(List<string> parts, object? value, string prefix)
    {
        if (value is string text && !string.IsNullOrWhiteSpace(text))
        {
            parts.Add(prefix + text);
        }
    }

    private static void AddNonZeroPercent(List<string> parts, object? value, string prefix)
    {
        if (value is decimal number && number != 0)
        {
            parts.Add(prefix + number.ToString("0.####") + "%");
        }
    }

    // Transforma os codigos fiscais em uma descricao curta para o PDV.
    private static string CompactIcmsTaxDescription(string taxCode)
    {
        var digits = new string(taxCode.Where(char.IsDigit).ToArray());
        return (digits.Length == 0 ? null : digits.PadLeft(3, '0')) switch
        {
            "000" => "TRIB.INTEGRAL",
            "020" => "RED.BASE",
            "040" => "ISENTO",
            "041" => "NAO-TRIBUTADO",
            "060" => "ST-RETIDO",
            "090" => "OUTRAS",
            "101" => "SN-CREDITO",
            "102" => "SN-SEM-CREDITO",
            "103" => "SN-ISENCAO",
            "201" => "SN-ST-CREDITO",
            "202" or "203" => "SN-ST",
            "300" => "IMUNE",
            "400" => "SN-NAO-TRIBUTADO",
            "500" => "ST-RETIDO",
            "900" => "OUTRAS",
            _ => "TRIB.ICMS"
        };
    }
}
