using Core.Domain.Products;

namespace Core.Application.Products;

/// <summary>
/// Short ICMS and PIS/COFINS texts for the PDV, built the way MivaNia's tax normalization builds
/// them: ICMS parts in priority order, each kept only while the text stays within 100 characters.
/// </summary>
public sealed class FiscalDescriptionService
{
    private const int DescriptionMaxLength = 100;

    public string BuildIcmsDescription(IcmsTaxInfo icms, string cBenef, string legalBasis)
    {
        var parts = new List<string> { "ICMS" };
        // Codigos primeiro: e a informacao mais importante para o PDV e nao pode ser
        // cortada apenas por causa das aliquotas.
        if (!string.IsNullOrWhiteSpace(icms.CstSaida))
        {
            parts.Add("CST" + icms.CstSaida);
        }

        if (!string.IsNullOrWhiteSpace(icms.Csosn))
        {
            parts.Add("CSOSN" + icms.Csosn);
        }

        var taxCode = !string.IsNullOrWhiteSpace(icms.CstSaida) ? icms.CstSaida : icms.Csosn;
        if (!string.IsNullOrWhiteSpace(taxCode))
        {
            parts.Add(CompactIcmsTaxDescription(taxCode));
        }

        AddPercent(parts, icms.AliquotaSaida, "ALQ");
        AddPercent(parts, icms.ReducaoSaida, "RED");
        AddPercent(parts, icms.AliquotaSt, "ST");
        AddPercent(parts, icms.ReducaoSt, "RST");
        AddPercent(parts, icms.Fecp, "FCP");
        parts.Add(string.IsNullOrWhiteSpace(cBenef) ? "SEM-CB" : "CB " + cBenef.Trim());
        AddPercent(parts, icms.Mva, "MVA");
        AddPercent(parts, icms.AliquotaIcmsDiferido, "DIF");
        AddPercent(parts, icms.AliquotaIcmsMonofasico, "MONO");
        AddText(parts, icms.CcredPresumido, "CRED");
        AddPercent(parts, icms.PercentualCredPresumido, "PCRED");
        AddText(parts, icms.Modbc, "MBC");
        AddText(parts, icms.CalcularIcmsDesonerado, "DES");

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
    {
        var parts = new List<string>();
        AddPart(parts, pisCofins.CstSaidaPis, "PIS/COFINS CST ");
        AddNonZeroPercent(parts, pisCofins.AliquotaSaidaPis, "PIS ");
        AddNonZeroPercent(parts, pisCofins.AliquotaSaidaCofins, "COFINS ");
        AddPart(parts, pisCofins.NaturezaReceita, "Nat ");
        AddPart(parts, pisCofins.CstEntradaPis, "Ent ");
        var description = parts.Count == 0 ? "PIS/COFINS MonitorFiscal" : string.Join(" - ", parts);
        return description.Length <= DescriptionMaxLength ? description : description[..DescriptionMaxLength];
    }

    // A value that is set (not null) always yields a part, zero included, as "ALQ0%".
    private static void AddPercent(List<string> parts, decimal? value, string label)
    {
        if (value is not null)
        {
            parts.Add($"{label}{Math.Round(value.Value, 4, MidpointRounding.AwayFromZero):0.####}%");
        }
    }

    private static void AddText(List<string> parts, string value, string label)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            parts.Add(label + " " + value.Trim());
        }
    }

    private static void AddPart(List<string> parts, string value, string prefix)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            parts.Add(prefix + value);
        }
    }

    private static void AddNonZeroPercent(List<string> parts, decimal value, string prefix)
    {
        if (value != 0)
        {
            parts.Add(prefix + value.ToString("0.####") + "%");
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
