/*
 * Turns NF-e XML text into a JSON payload with fixed uppercase keys. ParseFiscalXml loads the text
 * with DTDs prohibited. ExtractXmlAccessKey finds the 44-digit access key.
 * BuildMixFiscalDocumentFromXml walks infNFe into header, emitter, recipient, item and duplicate
 * dictionaries, calling BuildMixFiscalItemFromXml once per det. Every lookup goes through Child,
 * which matches local names case-insensitively and ignores namespaces. Because Child and the
 * helpers above it accept null, a missing block yields empty strings or null numbers instead of an
 * exception. Only a missing infNFe, ide, emit, dest, prod or item list throws
 * InvalidOperationException.
 */
using System.Globalization;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace MivaNia.Api.Services;

internal static class FiscalEntryXmlPayloadBuilder
{
    /// <summary>
    /// Web defaults plus WhenWritingNull, used for both halves of the serialize-then-deserialize
    /// round trip at the end of BuildMixFiscalDocumentFromXml.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Callers pass fallbacks in priority order. The first value with non-whitespace content wins
    /// and is trimmed, so ("  ", " A ", "B") gives "A". If all values are blank, the result is an
    /// empty string, never null.
    /// </summary>
    private static string FirstNotBlank(params string[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        }
        return string.Empty;
    }

    /// <summary>
    /// Keeps only characters that char.IsDigit accepts, so "12.345-6/7" becomes "1234567". Null,
    /// empty or whitespace input gives an empty string, which is what lets callers pass possibly
    /// null lookups.
    /// </summary>
    private static string OnlyDigits(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        Span<char> buffer = stackalloc char[value.Length];
        var length = 0;
        foreach (var character in value)
        {
            if (char.IsDigit(character)) buffer[length++] = character;
        }
        // The buffer was sized to the full input, so only the first length slots, the ones
        // actually filled, become the result.
        return new string(buffer[..length]);
    }

    /// <summary>
    /// Forces a code to exactly three digits: "60" becomes "060", "0102" keeps its last three as
    /// "102", and input with no digits gives an empty string.
    /// </summary>
    private static string NormalizeThreeDigitTaxCode(string value)
    {
        var digits = OnlyDigits(value);
        if (digits.Length == 0) return string.Empty;
        return digits.Length < 3 ? digits.PadLeft(3, '0') : digits[^3..];
    }

    /// <summary>
    /// Two-digit version of the same rule: "1" becomes "01", "150" becomes "50", and input with no
    /// digits gives an empty string.
    /// </summary>
    private static string NormalizeIpiEntryCst(string value)
    {
        var digits = OnlyDigits(value);
        if (digits.Length == 0) return string.Empty;
        return digits.Length < 2 ? digits.PadLeft(2, '0') : digits[^2..];
    }

    /// <summary>
    /// Prohibiting DTDs makes a document with a DOCTYPE fail with XmlException, and a null resolver
    /// stops external references from being fetched. Malformed XML also throws here rather than
    /// returning a partial document.
    /// </summary>
    public static XDocument ParseFiscalXml(string xml)
    {
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        using var stringReader = new StringReader(xml);
        using var xmlReader = XmlReader.Create(stringReader, settings);
        return XDocument.Load(xmlReader, LoadOptions.None);
    }

    /// <summary>
    /// First tries the Id attribute of the first infNFe, infCte or infCFe anywhere in the tree.
    /// Stripping non-digits drops any letter prefix, and the last 44 digits are kept. If that gives
    /// fewer than 44 digits, the text of the first chNFe, chCTe or chCFe element is tried the same
    /// way. If neither source has 44 digits, the result is an empty string.
    /// </summary>
    public static string ExtractXmlAccessKey(XDocument document)
    {
        var id = document.Descendants().FirstOrDefault(element =>
            string.Equals(element.Name.LocalName, "infNFe", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(element.Name.LocalName, "infCte", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(element.Name.LocalName, "infCFe", StringComparison.OrdinalIgnoreCase))?.Attribute("Id")?.Value;
        var digits = OnlyDigits(id);
        if (digits.Length >= 44) return digits[^44..];
        digits = OnlyDigits(document.Descendants().FirstOrDefault(element =>
            string.Equals(element.Name.LocalName, "chNFe", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(element.Name.LocalName, "chCTe", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(element.Name.LocalName, "chCFe", StringComparison.OrdinalIgnoreCase))?.Value);
        return digits.Length >= 44 ? digits[^44..] : string.Empty;
    }

    /// <summary>
    /// Only NF-e is accepted here: infNFe must exist, and ide, emit and dest must be its direct
    /// children. A missing total or ICMSTot block is tolerated and leaves every VL_ header value
    /// null.
    /// </summary>
    public static JsonElement BuildMixFiscalDocumentFromXml(XDocument xml)
    {
        var infNFe = xml.Descendants().FirstOrDefault(element => string.Equals(element.Name.LocalName, "infNFe", StringComparison.OrdinalIgnoreCase));
        if (infNFe == null) throw new InvalidOperationException("Lancamento direto aceita somente XML de NF-e com o bloco infNFe.");
        var ide = Child(infNFe, "ide");
        var emit = Child(infNFe, "emit");
        var dest = Child(infNFe, "dest");
        var total = Child(Child(infNFe, "total"), "ICMSTot");
        if (ide == null || emit == null || dest == null) throw new InvalidOperationException("O XML da NF-e nao trouxe ide, emitente ou destinatario.");
        var document = new Dictionary<string, object?>
        {
            ["CHV_NFE"] = ExtractXmlAccessKey(xml), ["COD_MOD"] = Text(ide, "mod"), ["NUM_DOC"] = Text(ide, "nNF"), ["SER"] = Text(ide, "serie"),
            ["DT_DOC"] = ToMixDate(FirstNotBlank(Text(ide, "dhEmi"), Text(ide, "dEmi"))),
            ["DT_E_S"] = ToMixDate(FirstNotBlank(Text(ide, "dhSaiEnt"), Text(ide, "dSaiEnt"), Text(ide, "dhEmi"), Text(ide, "dEmi"))),
            ["VL_DOC"] = DecimalText(total, "vNF"), ["VL_DESC"] = DecimalText(total, "vDesc"), ["VL_MERC"] = DecimalText(total, "vProd"), ["VL_FRT"] = DecimalText(total, "vFrete"), ["VL_SEG"] = DecimalText(total, "vSeg"), ["VL_OUT_DA"] = DecimalText(total, "vOutro"),
            ["VL_BC_ICMS"] = DecimalText(total, "vBC"), ["VL_ICMS"] = DecimalText(total, "vICMS"), ["VL_BC_ICMS_ST"] = DecimalText(total, "vBCST"), ["VL_ST"] = DecimalText(total, "vST"),
            ["VL_FCP"] = DecimalText(total, "vFCP"), ["VL_FCP_ST"] = DecimalText(total, "vFCPST"), ["VL_FCP_ST_RET"] = DecimalText(total, "vFCPSTRet"), ["VL_IPI"] = DecimalText(total, "vIPI"), ["VL_PIS"] = DecimalText(total, "vPIS"), ["VL_COFINS"] = DecimalText(total, "vCOFINS")
        };
        // CNPJ is preferred over CPF, and punctuation is stripped from whichever is used.
        var emitter = new Dictionary<string, object?> { ["CNPJ_CPF"] = OnlyDigits(FirstNotBlank(Text(emit, "CNPJ"), Text(emit, "CPF"))), ["X_NOME"] = Text(emit, "xNome") };
        var recipient = new Dictionary<string, object?> { ["CNPJ_CPF"] = OnlyDigits(FirstNotBlank(Text(dest, "CNPJ"), Text(dest, "CPF"))), ["X_NOME"] = Text(dest, "xNome") };
        // Only direct det children are mapped, in document order. A det without prod aborts the
        // whole build through BuildMixFiscalItemFromXml.
        var items = infNFe.Elements().Where(element => string.Equals(element.Name.LocalName, "det", StringComparison.OrdinalIgnoreCase)).Select(BuildMixFiscalItemFromXml).ToArray();
        if (items.Length == 0) throw new InvalidOperationException("O XML da NF-e nao trouxe itens para lancamento.");
        // dup elements are collected at any depth under infNFe, and the result is an empty array
        // when there are none. DVENC keeps the raw text and is not passed through ToMixDate,
        // unlike the header dates.
        var duplicates = infNFe.Descendants().Where(element => string.Equals(element.Name.LocalName, "dup", StringComparison.OrdinalIgnoreCase))
            .Select(dup => new Dictionary<string, object?> { ["NDUP"] = Text(dup, "nDup"), ["DVENC"] = Text(dup, "dVenc"), ["VDUP"] = DecimalText(dup, "vDup") }).ToArray();
        var payload = new Dictionary<string, object?> { ["DocumentoFiscal"] = document, ["Emitente"] = emitter, ["Destinatario"] = recipient, ["Itens"] = items, ["DUPLICATAS"] = duplicates };
        // Round-tripping through JSON text hands callers a JsonElement built from the
        // dictionaries, using the same options in both directions.
        return JsonSerializer.Deserialize<JsonElement>(JsonSerializer.Serialize(payload, JsonOptions), JsonOptions);
    }

    /// <summary>
    /// Maps one det element to an item dictionary. Only prod is required; every tax block may be
    /// absent and then yields empty or null values.
    /// </summary>
    private static Dictionary<string, object?> BuildMixFiscalItemFromXml(XElement det)
    {
        var prod = Child(det, "prod");
        if (prod == null) throw new InvalidOperationException("Um item do XML nao trouxe o bloco prod.");
        var tax = Child(det, "imposto");
        // FirstTaxVariant picks the concrete group inside each tax block, so the ICMS fields are
        // read from, for example, the single ICMS00-style child rather than from ICMS itself.
        var icms = FirstTaxVariant(Child(tax, "ICMS"));
        var pis = FirstTaxVariant(Child(tax, "PIS"));
        var cofins = FirstTaxVariant(Child(tax, "COFINS"));
        var ipi = FirstTaxVariant(Child(tax, "IPI"));
        // The IBS/CBS groups are nested several levels deep. Each Child call passes null along
        // when an outer group is missing, so none of these lines throw.
        var ibsCbs = Child(tax, "IBSCBS");
        var group = Child(ibsCbs, "gIBSCBS");
        var ibsState = Child(group, "gIBSUF");
        var stateDeferral = Child(ibsState, "gDif");
        var stateReduction = Child(ibsState, "gRed");
        var ibsCity = Child(group, "gIBSMun");
        var cityDeferral = Child(ibsCity, "gDif");
        var cityReduction = Child(ibsCity, "gRed");
        var cbs = Child(group, "gCBS");
        var cbsDeferral = Child(cbs, "gDif");
        var cbsReduction = Child(cbs, "gRed");
        var monophase = Child(ibsCbs, "gIBSCBSMono");
        var gtin = Text(prod, "cEAN");
        // The literal placeholder "SEM GTIN" in any letter case is turned into an empty barcode.
        if (string.Equals(gtin, "SEM GTIN", StringComparison.OrdinalIgnoreCase)) gtin = string.Empty;
        // NUM_ITEM comes from the nItem attribute and is null if that is absent or not an integer.
        // ICMS and IBS/CBS CSTs are forced to three digits and the IPI CST to two, but the PIS and
        // COFINS CSTs are copied as trimmed text. CFOP, NCM, CEST and cClassTrib keep digits only.
        return new Dictionary<string, object?>
        {
            ["NUM_ITEM"] = IntText(det.Attribute("nItem")?.Value), ["COD_ITEM"] = Text(prod, "cProd"), ["COD_BARRA"] = gtin, ["DESCR_ITEM"] = Text(prod, "xProd"),
            ["QTD"] = DecimalText(prod, "qCom"), ["UNID"] = Text(prod, "uCom"), ["VL_UNIT"] = DecimalText(prod, "vUnCom"), ["VL_ITEM"] = DecimalText(prod, "vProd"), ["VL_DESC"] = DecimalText(prod, "vDesc"), ["VL_FRT_ITEM"] = DecimalText(prod, "vFrete"), ["VL_SEG_ITEM"] = DecimalText(prod, "vSeg"), ["VL_OUT_ITEM"] = DecimalText(prod, "vOutro"), ["INDTOT"] = Text(prod, "indTot"), ["CFOP"] = OnlyDigits(Text(prod, "CFOP")), ["NCM"] = OnlyDigits(Text(prod, "NCM")), ["CEST"] = OnlyDigits(Text(prod, "CEST")),
            ["CST_ICMS"] = NormalizeThreeDigitTaxCode(Text(icms, "CST")), ["ICMS_REDUCAO"] = DecimalText(icms, "pRedBC"), ["VL_BC_ICMS"] = DecimalText(icms, "vBC"), ["ALIQ_ICMS"] = DecimalText(icms, "pICMS"), ["VL_ICMS"] = DecimalText(icms, "vICMS"), ["VL_BC_ICMS_ST"] = DecimalText(icms, "vBCST"), ["ALIQ_ST"] = DecimalText(icms, "pICMSST"), ["ST_MVA"] = DecimalText(icms, "pMVAST"), ["VL_ICMS_ST"] = DecimalText(icms, "vICMSST"),
            ["VBCFCP"] = DecimalText(icms, "vBCFCP"), ["PFCP"] = DecimalText(icms, "pFCP"), ["VFCP"] = DecimalText(icms, "vFCP"), ["VBCFCPST"] = DecimalText(icms, "vBCFCPST"), ["PFCPST"] = DecimalText(icms, "pFCPST"), ["VFCPST"] = DecimalText(icms, "vFCPST"),
            ["VBCSTRET"] = DecimalText(icms, "vBCSTRet"), ["PST"] = DecimalText(icms, "pST"), ["VICMSSTRET"] = DecimalText(icms, "vICMSSTRet"), ["VBCFCPSTRET"] = DecimalText(icms, "vBCFCPSTRet"), ["PFCPSTRET"] = DecimalText(icms, "pFCPSTRet"), ["VFCPSTRET"] = DecimalText(icms, "vFCPSTRet"),
            ["VICMSSUBSTITUTO"] = DecimalText(icms, "vICMSSubstituto"), ["PCREDSN"] = DecimalText(icms, "pCredSN"), ["VCREDICMSSN"] = DecimalText(icms, "vCredICMSSN"), ["VICMSDESON"] = DecimalText(icms, "vICMSDeson"), ["DIF_ICMS_ALIQ"] = DecimalText(icms, "pDif"), ["VICMSDIF"] = DecimalText(icms, "vICMSDif"), ["VICMSOP"] = DecimalText(icms, "vICMSOp"),
            ["QBCMONO"] = DecimalText(icms, "qBCMono"), ["ADREMICMS"] = DecimalText(icms, "adRemICMS"), ["VICMSMONO"] = DecimalText(icms, "vICMSMono"), ["QBCMONORETEN"] = DecimalText(icms, "qBCMonoReten"), ["ADREMICMSRETEN"] = DecimalText(icms, "adRemICMSReten"), ["VICMSMONORETEN"] = DecimalText(icms, "vICMSMonoReten"), ["PREDADREM"] = DecimalText(icms, "pRedAdRem"), ["QBCMONODIF"] = DecimalText(icms, "qBCMonoDif"), ["ADREMICMSDIF"] = DecimalText(icms, "adRemICMSDif"), ["VICMSMONODIF"] = DecimalText(icms, "vICMSMonoDif"), ["QBCMONORET"] = DecimalText(icms, "qBCMonoRet"), ["ADREMICMSRET"] = DecimalText(icms, "adRemICMSRet"), ["VICMSMONORET"] = DecimalText(icms, "vICMSMonoRet"), ["MOTREDADREM"] = Text(icms, "motRedAdRem"),
            ["CST_IPI"] = NormalizeIpiEntryCst(Text(ipi, "CST")), ["VL_BC_IPI"] = DecimalText(ipi, "vBC"), ["ALIQ_IPI"] = DecimalText(ipi, "pIPI"), ["VL_IPI"] = DecimalText(ipi, "vIPI"), ["CST_PIS"] = Text(pis, "CST"), ["VL_BC_PIS"] = DecimalText(pis, "vBC"), ["ALIQ_PIS"] = DecimalText(pis, "pPIS"), ["VL_PIS"] = DecimalText(pis, "vPIS"), ["CST_COFINS"] = Text(cofins, "CST"), ["VL_BC_COFINS"] = DecimalText(cofins, "vBC"), ["ALIQ_COFINS"] = DecimalText(cofins, "pCOFINS"), ["VL_COFINS"] = DecimalText(cofins, "vCOFINS"),
            ["IBS_CBS_CST"] = NormalizeThreeDigitTaxCode(Text(ibsCbs, "CST")), ["CCLASSTRIB"] = OnlyDigits(Text(ibsCbs, "cClassTrib")), ["IBS_VBC"] = DecimalText(group, "vBC"), ["IBS_UF_PIBSUF"] = DecimalText(ibsState, "pIBSUF"), ["IBS_UF_VIBSUF"] = DecimalText(ibsState, "vIBSUF"), ["IBS_UF_PDIF"] = DecimalText(stateDeferral, "pDif"), ["IBS_UF_VDIF"] = DecimalText(stateDeferral, "vDif"), ["IBS_UF_VDEVTRIB"] = DecimalText(Child(ibsState, "gDevTrib"), "vDevTrib"), ["IBS_UF_PREDALIQ"] = DecimalText(stateReduction, "pRedAliq"), ["IBS_UF_PALIQEFET"] = DecimalText(stateReduction, "pAliqEfet"), ["IBS_MUN_PIBSMUN"] = DecimalText(ibsCity, "pIBSMun"), ["IBS_MUN_VIBSMUN"] = DecimalText(ibsCity, "vIBSMun"), ["IBS_MUN_PDIF"] = DecimalText(cityDeferral, "pDif"), ["IBS_MUN_VDIF"] = DecimalText(cityDeferral, "vDif"), ["IBS_MUN_VDEVTRIB"] = DecimalText(Child(ibsCity, "gDevTrib"), "vDevTrib"), ["IBS_MUN_PREDALIQ"] = DecimalText(cityReduction, "pRedAliq"), ["IBS_MUN_PALIQEFET"] = DecimalText(cityReduction, "pAliqEfet"), ["CBS_PCBS"] = DecimalText(cbs, "pCBS"), ["CBS_VCBS"] = DecimalText(cbs, "vCBS"), ["CBS_PDIF"] = DecimalText(cbsDeferral, "pDif"), ["CBS_VDIF"] = DecimalText(cbsDeferral, "vDif"), ["CBS_VDEVTRIB"] = DecimalText(Child(cbs, "gDevTrib"), "vDevTrib"), ["CBS_PREDALIQ"] = DecimalText(cbsReduction, "pRedAliq"), ["CBS_PALIQEFET"] = DecimalText(cbsReduction, "pAliqEfet"), ["IBSCBSMONO_QBCMONO"] = DecimalText(monophase, "qBCMono"), ["IBSCBSMONO_ADREMIBS"] = DecimalText(monophase, "adRemIBS"), ["IBSCBSMONO_ADREMCBS"] = DecimalText(monophase, "adRemCBS"), ["IBSCBSMONO_VIBSMONO"] = DecimalText(monophase, "vIBSMono"), ["IBSCBSMONO_VCBSMONO"] = DecimalText(monophase, "vCBSMono")
        };
    }

    /// <summary>
    /// Returns the first direct child whose local name matches ignoring case and namespace, or
    /// null. A null parent also gives null, which lets lookups chain through absent blocks.
    /// </summary>
    private static XElement? Child(XElement? element, string localName) => element?.Elements().FirstOrDefault(child => string.Equals(child.Name.LocalName, localName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Prefers the first child that has child elements, so leaf siblings before the real group are
    /// skipped. Otherwise it falls back to the first child of any kind, or null.
    /// </summary>
    private static XElement? FirstTaxVariant(XElement? taxGroup) => taxGroup?.Elements().FirstOrDefault(element => element.HasElements) ?? taxGroup?.Elements().FirstOrDefault();

    /// <summary>
    /// XElement.Value concatenates all descendant text, and the result is trimmed. A missing child
    /// gives an empty string.
    /// </summary>
    private static string Text(XElement? element, string localName) => Child(element, localName)?.Value.Trim() ?? string.Empty;

    private static decimal? DecimalText(XElement? element, string localName) => DecimalText(Text(element, localName));

    /// <summary>
    /// Parses with invariant culture, so "1234.56" gives 1234.56. Empty or unparseable text gives
    /// null, which is how absent XML fields become null values.
    /// </summary>
    private static decimal? DecimalText(string value) => decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var number) ? number : null;

    /// <summary>
    /// "3" gives 3, while null, empty or non-integer text gives null.
    /// </summary>
    private static int? IntText(string value) => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : null;

    /// <summary>
    /// Returns dates as ddMMyyyy. A blank value gives an empty string, and text that parses as
    /// neither form is returned unchanged rather than dropped.
    /// </summary>
    private static string ToMixDate(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        // DateTime is the clock time at the value's own offset, so a value with a -03:00 offset
        // keeps its own calendar day instead of shifting to UTC.
        if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dateTimeOffset))
            return DateOnly.FromDateTime(dateTimeOffset.DateTime).ToString("ddMMyyyy", CultureInfo.InvariantCulture);
        if (DateOnly.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            return date.ToString("ddMMyyyy", CultureInfo.InvariantCulture);
        return value;
    }
}
