/*
 * Turns incoming ICMS, PIS/COFINS and IBS/CBS DTOs into dictionaries keyed by database column
 * name. It also selects configured CFOP rules for an ICMS row and builds text keys for IBS/CBS
 * detail rows. The ICMS dictionary from NormalizeIcms feeds the CFOP rule lookup, the
 * fill-from-current query and the two equivalence queries against cal_icms and cal_icms_uf. CFOP
 * rules are matched on the row's normalized CST, and IntegrationSettingsDefaults.IcmsCfopRules is
 * used when the configured list is empty or matches nothing. The async methods run on the caller's
 * connection and transaction, so they see rows written earlier in that same transaction.
 */
using System.Collections;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using MivaNia.Api.Models;
using Dapper;
using Npgsql;
using NpgsqlTypes;

namespace MivaNia.Api.Services;

public sealed partial class ProductTaxNormalizationService : IProductTaxNormalizationService
{
    /// <summary>
    /// Builds the key tipo|uf_origem|uf_destino|id_sub_tipo. A null part becomes an empty segment,
    /// so the number of separators stays fixed and keys built from partial data still line up.
    /// </summary>
    private static string IbsCbsNfeDetailKey(object? tipo, object? ufOrigem, object? ufDestino, object? idSubTipo)
        => string.Join("|",
            NormalizeIcmsOperationType(tipo?.ToString()) ?? string.Empty,
            NormalizeUpper(ufOrigem?.ToString()) ?? string.Empty,
            NormalizeUpper(ufDestino?.ToString()) ?? string.Empty,
            NormalizeLongKey(idSubTipo));

    /// <summary>
    /// A key that is missing from the row dictionary yields null, which the overload below turns
    /// into an empty segment.
    /// </summary>
    private static string IbsCbsNfceDetailKey(System.Collections.Generic.Dictionary<string, object> values)
        => IbsCbsNfceDetailKey(
            values.GetValueOrDefault("uf_origem"),
            values.GetValueOrDefault("tipo_documento"));

    /// <summary>
    /// Two-segment key uf_origem|tipo_documento for NFC-e detail rows, built with the same
    /// null-to-empty rule as the NF-e key.
    /// </summary>
    private static string IbsCbsNfceDetailKey(object? ufOrigem, object? tipoDocumento)
        => string.Join("|",
            NormalizeUpper(ufOrigem?.ToString()) ?? string.Empty,
            NormalizeIbsCbsDocumentType(tipoDocumento?.ToString()) ?? string.Empty);

    /// <summary>
    /// Produces canonical integer text so that boxed int and long values and digit strings compare
    /// equal as keys. For example, int 5, long 5 and "05" all give "5", while null, "5.0",
    /// non-numeric text or a value beyond the long range give "".
    /// </summary>
    private static string NormalizeLongKey(object? value)
    {
        if (value == null)
        {
            return string.Empty;
        }
        // Boxed integral types are widened directly, with no string round trip.
        if (value is long or int or short or byte)
        {
            return Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
        }
        return long.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? parsed.ToString(CultureInfo.InvariantCulture)
            : string.Empty;
    }

    /// <summary>
    /// Returns the rules whose CST list contains the row's normalized cst. A row without a usable
    /// cst matches nothing, not even the defaults. If the configured list is non-empty but nothing
    /// matches, the default list is tried once. The ReferenceEquals check skips that second scan
    /// when the defaults were already the list searched.
    /// </summary>
    private static IEnumerable<IcmsCfopRuleDto> MatchingCfopRules(
        IReadOnlyList<IcmsCfopRuleDto> rules,
        Dictionary<string, object?> normalized)
    {
        var operationCodes = IcmsRuleTaxCodes(normalized);
        if (operationCodes.Count == 0)
        {
            return [];
        }

        var effectiveRules = EffectiveIcmsCfopRules(rules);
        // Materialized so that the emptiness check does not evaluate the filter a second time.
        var configuredMatch = MatchingCfopRulesByTaxCodes(effectiveRules, operationCodes).ToArray();
        return configuredMatch.Length == 0 && !ReferenceEquals(effectiveRules, IntegrationSettingsDefaults.IcmsCfopRules)
            ? MatchingCfopRulesByTaxCodes(IntegrationSettingsDefaults.IcmsCfopRules, operationCodes)
            : configuredMatch;
    }

    /// <summary>
    /// Each rule CST is normalized to three characters the same way as the row's code before
    /// lookup. Blank rule entries never match, and the set built by IcmsRuleTaxCodes ignores case.
    /// </summary>
    private static IEnumerable<IcmsCfopRuleDto> MatchingCfopRulesByTaxCodes(
        IReadOnlyList<IcmsCfopRuleDto> rules,
        HashSet<string> taxCodes)
        => rules.Where(rule => rule.Csts.Any(cst =>
        {
            var code = NormalizeTaxCode(cst, 3);
            return !string.IsNullOrWhiteSpace(code) && taxCodes.Contains(code);
        }));

    /// <summary>
    /// A null or empty configured list falls back to the built-in defaults.
    /// </summary>
    private static IReadOnlyList<IcmsCfopRuleDto> EffectiveIcmsCfopRules(IReadOnlyList<IcmsCfopRuleDto>? rules)
        => rules is { Count: > 0 }
            ? rules
            : IntegrationSettingsDefaults.IcmsCfopRules;

    /// <summary>
    /// Only the cst column feeds the set; csosn is never consulted for CFOP matching.
    /// </summary>
    private static HashSet<string> IcmsRuleTaxCodes(Dictionary<string, object?> normalized)
    {
        var codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddIcmsRuleTaxCode(codes, normalized.GetValueOrDefault("cst")?.ToString());
        return codes;
    }

    private static void AddIcmsRuleTaxCode(HashSet<string> codes, string? value)
    {
        var code = NormalizeTaxCode(value, 3);
        if (!string.IsNullOrWhiteSpace(code))
        {
            codes.Add(code);
        }
    }

    /// <summary>
    /// Picks the first matching rule, in list order, whose operation type equals the requested one
    /// after both pass NormalizeIcmsOperationType, so list order settles ties. If both types
    /// normalize to null, string.Equals treats them as equal. Returns null when no rule qualifies.
    /// </summary>
    private static IcmsCfopRuleDto? FindCfopRule(IReadOnlyList<IcmsCfopRuleDto> rules, Dictionary<string, object?> normalized, string tipo)
        => MatchingCfopRules(rules, normalized).FirstOrDefault(rule =>
            string.Equals(
                NormalizeIcmsOperationType(rule.Tipo),
                NormalizeIcmsOperationType(tipo),
                StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// An explicit Direcao wins when it matches one of the listed spellings. Otherwise the
    /// direction is inferred from the operation type: C, E, T or D means incoming, and anything
    /// else, including null, means outgoing. For example, Direcao null with a Tipo that normalizes
    /// to V gives Outgoing.
    /// </summary>
    private static IcmsOperationDirection ResolveOperationDirection(IcmsCfopRuleDto rule)
    {
        var direction = NormalizeUpper(rule.Direcao);
        if (!string.IsNullOrWhiteSpace(direction))
        {
            // Diacritics are stripped so that accented and unaccented spellings meet the same
            // literals below.
            direction = RemoveDiacritics(direction);
        }

        if (direction is "ENTRADA" or "E" or "IN")
        {
            return IcmsOperationDirection.Incoming;
        }
        if (direction is "SAIDA" or "SA\u00C3\u008DDA" or "S" or "OUT")
        {
            return IcmsOperationDirection.Outgoing;
        }

        var operationType = NormalizeIcmsOperationType(rule.Tipo);
        return operationType is "C" or "E" or "T" or "D"
            ? IcmsOperationDirection.Incoming
            : IcmsOperationDirection.Outgoing;
    }

    /// <summary>
    /// Maps a three-character tax code to a one-letter class: 060 and 500 give F, 040, 300 and 400
    /// give I, 041 gives N, and every other value gives T. The match is exact text, so an unpadded
    /// "60" falls into T.
    /// </summary>
    private static string ResolveEcfSt(string taxCode) => taxCode switch
    {
        "060" or "500" => "F",
        "040" or "300" or "400" => "I",
        "041" => "N",
        _ => "T"
    };

    /// <summary>
    /// Fills required detail columns that are still empty by copying them from the current ICMS's
    /// active cal_icms_uf row for the same scenario. Columns in IcmsDetailColumnsFilledByIntegrator
    /// are left out. It throws the incomplete error listing the columns when there is no current
    /// id, no matching row, or values are still empty after the copy.
    /// </summary>
    private static async Task FillMissingIcmsRequiredValuesFromCurrentAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        TableSchema detailSchema,
        long? currentIcmsId,
        Dictionary<string, object?> normalized,
        IReadOnlyList<IcmsCfopRuleDto> cfopRules,
        CancellationToken cancellationToken)
    {
        // A column counts as missing when its key is absent or IsEmptyValue reports it empty.
        var missingRequiredColumns = detailSchema.RequiredInsertColumns
            .Where(column => !IcmsDetailColumnsFilledByIntegrator.Contains(column))
            .Where(column => !normalized.TryGetValue(column, out var current) || IsEmptyValue(current))
            .ToList();

        if (missingRequiredColumns.Any(column => string.Equals(column, "cfop", StringComparison.OrdinalIgnoreCase)))
        {
            // A missing cfop is first taken from the configured rules. The missing list is then
            // recomputed, since that step may fill cfop and any other columns it sets.
            ApplyConfiguredCfopToPrimary(normalized, cfopRules);
            missingRequiredColumns = detailSchema.RequiredInsertColumns
                .Where(column => !IcmsDetailColumnsFilledByIntegrator.Contains(column))
                .Where(column => !normalized.TryGetValue(column, out var current) || IsEmptyValue(current))
                .ToList();
        }

        if (missingRequiredColumns.Count == 0)
        {
            return;
        }
        if (!currentIcmsId.HasValue)
        {
            throw FiscalIntegrationMessages.Incomplete(string.Join(", ", missingRequiredColumns));
        }
        // The select list follows missingRequiredColumns in order, so reader column i maps to
        // missingRequiredColumns[i]. id_sub_tipo and data_ex are read through to_jsonb, an absent
        // id_sub_tipo counts as 0, and both rows must have null data_ex. cst and csosn are
        // compared left-padded to three digits, and an empty csosn turns that filter off. The
        // lowest id_calc_uf wins.
        var selectSql = $@"select {string.Join(", ", missingRequiredColumns.Select(column => $"uf.{column}"))}
from cal_icms_uf uf
join cal_icms ic on ic.id_calc_icms = uf.id_calc_icms
where uf.id_calc_icms = @id_calc_icms
  and uf.cod_filial = @cod_filial
  and ic.cod_filial = @cod_filial
  and upper(coalesce(uf.uf_origem, '')) = @uf_origem
  and upper(coalesce(uf.uf_destino, '')) = @uf_destino
  and {IcmsOperationTypeSql("uf.tipo")} = @tipo
  and coalesce(uf.cfop::text,'') = @cfop
  and coalesce((to_jsonb(uf)->>'id_sub_tipo')::integer,0) = @subtype
  and to_jsonb(uf)->>'data_ex' is null and to_jsonb(ic)->>'data_ex' is null
  and lpad(coalesce(uf.cst::text,''),3,'0') = @cst
  and (@csosn='' or lpad(coalesce(uf.csosn::text,''),3,'0') = @csosn)
  and {ActiveSitPredicate("ic")}
  and {ActiveSitPredicate("uf")}
order by uf.id_calc_uf
limit 1;";
        await using var command = new NpgsqlCommand(selectSql, connection, transaction);
        command.Parameters.Add("id_calc_icms", NpgsqlDbType.Bigint).Value = currentIcmsId.Value;
        // The indexer throws if cod_filial is absent; NormalizeIcms always sets it.
        command.Parameters.Add("cod_filial", NpgsqlDbType.Integer).Value = normalized["cod_filial"]!;
        command.Parameters.AddWithValue("uf_origem", normalized.GetValueOrDefault("uf_origem")?.ToString() ?? "");
        command.Parameters.AddWithValue("uf_destino", normalized.GetValueOrDefault("uf_destino")?.ToString() ?? "");
        command.Parameters.AddWithValue("tipo", NormalizeIcmsOperationType(normalized.GetValueOrDefault("tipo")?.ToString()) ?? "");
        command.Parameters.AddWithValue("cfop", normalized.GetValueOrDefault("cfop")?.ToString() ?? "");
        // Null becomes 0 to match the SQL coalesce default; non-numeric text or a value outside
        // the int range makes Convert.ToInt32 throw.
        command.Parameters.AddWithValue("subtype", Convert.ToInt32(normalized.GetValueOrDefault("id_sub_tipo") ?? 0));
        command.Parameters.AddWithValue("cst", NormalizeTaxCode(normalized.GetValueOrDefault("cst")?.ToString(), 3) ?? "");
        command.Parameters.AddWithValue("csosn", NormalizeTaxCode(normalized.GetValueOrDefault("csosn")?.ToString(), 3) ?? "");
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            throw FiscalIntegrationMessages.Incomplete(string.Join(", ", missingRequiredColumns));
        }

        // Database nulls are skipped, so those columns stay missing and the check below reports
        // them.
        for (var i = 0; i < missingRequiredColumns.Count; i++)
        {
            if (!reader.IsDBNull(i))
            {
                normalized[missingRequiredColumns[i]] = reader.GetValue(i);
            }
        }

        var missing = missingRequiredColumns
            .Where(column => !normalized.TryGetValue(column, out var current) || IsEmptyValue(current))
            .ToList();
        if (missing.Count > 0)
        {
            throw FiscalIntegrationMessages.Incomplete(string.Join(", ", missing));
        }
    }

    /// <summary>
    /// Looks for an existing active ICMS header of the same branch whose detail row equals the
    /// normalized values on every compared column. It returns that header's id, or null when there
    /// is none. cod_filial is excluded from the generic comparison because it is already bound as
    /// cod_filial_cadastro on both tables.
    /// </summary>
    private static async Task<long?> FindIcmsEquivalentAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        TableSchemas schemas,
        long? currentIcmsId,
        bool isPrincipalBranch,
        Dictionary<string, object?> normalized,
        CancellationToken cancellationToken)
    {
        var predicates = new List<string>
        {
            "ic.cod_filial = @cod_filial_cadastro",
            "uf.cod_filial = @cod_filial_cadastro",
            ActiveSitPredicate("ic"),
            ActiveSitPredicate("uf")
        };
        var parameters = new Dictionary<string, object?>
        {
            ["cod_filial_cadastro"] = normalized["cod_filial"]
        };

        AddComparisonPredicates(predicates, parameters, schemas["cal_icms_uf"], "uf", normalized, ["cod_filial"]);
        // Bound even when null. The ::bigint cast gives the parameter a type, and a null never
        // equals an id, so every row then sorts under 1 and the lowest id wins. When set, the
        // current header is preferred if it matches.
        parameters["current_id"] = currentIcmsId;
        var sql = $"""
select ic.id_calc_icms
from cal_icms ic
join cal_icms_uf uf on uf.id_calc_icms = ic.id_calc_icms
where {string.Join("\n  and ", predicates)}
order by case when ic.id_calc_icms=@current_id::bigint then 0 else 1 end,ic.id_calc_icms
limit 1;
""";
        return await ExecuteNullableLongAsync(connection, transaction, sql, parameters, cancellationToken);
    }

    /// <summary>
    /// Returns true when the current header already has an active detail row equal to the
    /// normalized values on all columns except those in IcmsSharedBranchComparisonSkip. Unlike
    /// FindIcmsEquivalentAsync, it does not join cal_icms or filter by branch.
    /// </summary>
    private static async Task<bool> IcmsCoreMatchesAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        TableSchema detailSchema,
        long currentIcmsId,
        Dictionary<string, object?> normalized,
        CancellationToken cancellationToken)
    {
        var predicates = new List<string> { "uf.id_calc_icms = @id_calc_icms", ActiveSitPredicate("uf") };
        var parameters = new Dictionary<string, object?> { ["id_calc_icms"] = currentIcmsId };
        AddComparisonPredicates(predicates, parameters, detailSchema, "uf", normalized, IcmsSharedBranchComparisonSkip);
        var sql = $"""
select 1
from cal_icms_uf uf
where {string.Join("\n  and ", predicates)}
limit 1;
""";
        return await ExecuteNullableLongAsync(connection, transaction, sql, parameters, cancellationToken) is not null;
    }

    /// <summary>
    /// Validates, then maps the DTO to cal_icms_uf columns: it normalizes both codes, rejects
    /// swapped CST/CSOSN, requires a CST, and requires a rate unless the CST is an ST code. When
    /// the operation type does not normalize, tipo defaults to V. For example, CST 010 without a
    /// rate passes with aliq_icms null, while CST 000 without a rate throws.
    /// </summary>
    private static Dictionary<string, object?> NormalizeIcms(ProductIcmsTaxDto icms, int cadastroBranch, IReadOnlyList<IcmsCstCsosnMappingDto>? mappings = null)
    {
        var cst = NormalizeTaxCode(icms.Cst, 3);
        var csosn = NormalizeTaxCode(icms.Csosn, 3);
        ValidateExactIcmsCodes(cst, csosn);

        if (string.IsNullOrWhiteSpace(cst))
        {
            throw new InvalidOperationException("Nao foi possivel cadastrar ICMS: CST ICMS e obrigatorio. CSOSN nao substitui CST.");
        }

        var alicota = NormalizePercent(icms.AliqIcms);
        // Only CSTs 010, 030, 060 and 070 may omit the ICMS rate.
        if (!alicota.HasValue && !IsIcmsStPair(cst))
        {
            throw new InvalidOperationException("Nao foi possivel cadastrar ICMS: a aliquota de ICMS e obrigatoria para CST normal, isento ou outras.");
        }

        return new Dictionary<string, object?>
        {
            ["cod_filial"] = cadastroBranch,
            ["uf_origem"] = NormalizeUpper(icms.UfOrigem),
            ["uf_destino"] = NormalizeUpper(icms.UfDestino),
            ["cfop"] = OnlyDigits(icms.Cfop),
            ["tipo"] = NormalizeIcmsOperationType(icms.Tipo) ?? "V",
            ["id_sub_tipo"] = icms.IdSubTipo,
            ["cst"] = cst,
            ["csosn"] = csosn,
            ["aliq_icms"] = alicota,
            ["aliq_reducao"] = NormalizePercent(icms.AliqReducao),
            ["pfcp"] = NormalizePercent(icms.Pfcp),
            ["mva"] = NormalizePercent(icms.Mva),
            ["aliq_icms_st"] = NormalizePercent(icms.AliqIcmsSt),
            ["st_reducao"] = NormalizePercent(icms.StReducao),
            ["modbc"] = NormalizeUpper(icms.Modbc),
            ["cbenef"] = NormalizeCbenefCatalogCode(icms.Cbenef),
            ["aliq_icms_diferido"] = NormalizePercent(icms.AliqIcmsDiferido),
            ["aliq_icms_monofasico"] = NormalizePercent(icms.AliqIcmsMonofasico),
            ["ccredpresumido"] = NormalizeUpper(icms.Ccredpresumido),
            ["pcredpresumido"] = NormalizePercent(icms.Pcredpresumido),
            ["calcular_icms_desonerado"] = NormalizeUpper(icms.CalcularIcmsDesonerado)
        };
    }

    private static void ValidateExactIcmsCodes(string? cst, string? csosn)
    {
        // CST and CSOSN are not interchangeable; refuse instead of guessing.
        if (!string.IsNullOrWhiteSpace(cst) && IsCsosnOnlyCode(cst))
        {
            throw new InvalidOperationException(
                $"Nao foi possivel cadastrar ICMS: o campo CST recebeu um codigo de CSOSN ({cst}). CST e CSOSN nao sao intercambiaveis.");
        }
        // A blank CSOSN is allowed, but a filled one must be in the CSOSN list; for example, 102
        // passes and 060 throws.
        if (!string.IsNullOrWhiteSpace(csosn) && !IsCsosnOnlyCode(csosn))
        {
            throw new InvalidOperationException(
                $"Nao foi possivel cadastrar ICMS: o campo CSOSN recebeu um codigo que nao e CSOSN ({csosn}). CST e CSOSN nao sao intercambiaveis.");
        }
    }

    /// <summary>
    /// The comparison is exact text, so a code is recognized only after it has been normalized to
    /// three characters.
    /// </summary>
    private static bool IsCsosnOnlyCode(string code)
        => code is "101" or "102" or "103" or "201" or "202" or "203" or "300" or "400" or "500" or "900";

    private static bool IsIcmsStPair(string? cst)
        => cst is "010" or "030" or "060" or "070";

    /// <summary>
    /// Maps the PIS/COFINS DTO to columns: CSTs are normalized to two characters, text goes through
    /// NormalizeUpper and percentages through NormalizePercent, and every decimal is then rounded
    /// to four places.
    /// </summary>
    private static Dictionary<string, object?> NormalizePisCofins(ProductPisCofinsTaxDto pisCofins, int cadastroBranch)
    {
        var vendaCst = NormalizeTaxCode(pisCofins.CstVenda, 2);
        var natureza = NormalizeUpper(pisCofins.NatRec);
        var compraCst = NormalizeTaxCode(pisCofins.CstCompraJ, 2);
        var aliqCredPis = NormalizePercent(pisCofins.AliqCredJPis);
        var aliqCredCofins = NormalizePercent(pisCofins.AliqCredJCofins);
        var values = new Dictionary<string, object?>
        {
            ["cod_filial"] = cadastroBranch,
            ["cst_venda"] = vendaCst,
            ["aliq_pis"] = NormalizePercent(pisCofins.AliqPis),
            ["aliq_cofins"] = NormalizePercent(pisCofins.AliqCofins),
            ["nat_rec"] = natureza,
            ["cst_venda_suframa"] = NormalizeTaxCode(pisCofins.CstVendaSuframa, 2),
            ["nat_rec_suf"] = NormalizeUpper(pisCofins.NatRecSuf),
            ["cst_dev_fornecedor"] = NormalizeTaxCode(pisCofins.CstDevFornecedor, 2),
            ["cst_dev_cliente"] = NormalizeTaxCode(pisCofins.CstDevCliente, 2),
            ["nat_rec_dev"] = NormalizeUpper(pisCofins.NatRecDev),
            ["cst_compra_j"] = compraCst,
            ["aliq_cred_j_pis"] = aliqCredPis,
            ["aliq_cred_j_cofins"] = aliqCredCofins,
            ["tp_cred_pj"] = NormalizeUpper(pisCofins.TpCredPj),
            ["cst_compra_f"] = NormalizeTaxCode(pisCofins.CstCompraF, 2),
            ["aliq_cred_f_pis"] = NormalizePercent(pisCofins.AliqCredFPis),
            ["aliq_cred_f_cofins"] = NormalizePercent(pisCofins.AliqCredFCofins),
            ["tp_cred_pf"] = NormalizeUpper(pisCofins.TpCredPf),
            ["tp_cred_dev"] = NormalizeUpper(pisCofins.TpCredDev)
        };
        CompletePisCofinsDefaults(values);
        return values;
    }

    /// <summary>
    /// Rounds every decimal value to four places, away from zero; for example, 1.65005 becomes
    /// 1.6501 and 7.6 is unchanged. Nulls and non-decimal values are untouched. Keys are copied to
    /// an array first, because assigning through the indexer while enumerating Keys would
    /// invalidate the enumerator.
    /// </summary>
    private static void CompletePisCofinsDefaults(Dictionary<string, object?> values)
    {
        foreach (var key in values.Keys.ToArray())
        {
            if (values[key] is decimal value)
            {
                values[key] = decimal.Round(value, 4, MidpointRounding.AwayFromZero);
            }
        }
    }

    /// <summary>
    /// Tries the value, then the fallback, then all zeros of the given length; for example, length
    /// 2 with neither usable gives "00".
    /// </summary>
    private static string TaxCodeOrDefault(object? value, int length, string? fallback = null)
        => NormalizeTaxCode(value?.ToString(), length)
            ?? NormalizeTaxCode(fallback, length)
            ?? new string('0', length);

    /// <summary>
    /// Normalized text is left-padded with zeros up to the length or cut to its first characters;
    /// for example, with length 3, "5" gives "005" and "1234" gives "123". The fallback gets the
    /// same treatment, and all zeros are the last resort.
    /// </summary>
    private static string TextCodeOrDefault(object? value, int length, string? fallback = null)
    {
        var raw = NormalizeUpper(value?.ToString());
        if (!string.IsNullOrWhiteSpace(raw))
        {
            return raw.Length <= length ? raw.PadLeft(length, '0') : raw[..length];
        }
        raw = NormalizeUpper(fallback);
        if (!string.IsNullOrWhiteSpace(raw))
        {
            return raw.Length <= length ? raw.PadLeft(length, '0') : raw[..length];
        }
        return new string('0', length);
    }

    /// <summary>
    /// Same pad-or-truncate rule, but a blank value gives null and there is no fallback.
    /// </summary>
    private static string? OptionalTextCode(object? value, int length)
    {
        var raw = NormalizeUpper(value?.ToString());
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        return raw.Length <= length ? raw.PadLeft(length, '0') : raw[..length];
    }

    /// <summary>
    /// Maps an entry CST by its numeric value: 50 and 53 to 56 give 101, 51 gives 201, 52 gives
    /// 301, and 60 to 66 give 106. Anything else, or text without a parsable number, gives null.
    /// For example, "050" parses to 50 and gives 101.
    /// </summary>
    private static string? CreditTypeFromPisCofinsEntryCst(string? cst)
    {
        var digits = OnlyDigits(cst);
        if (!int.TryParse(digits, out var parsed))
        {
            return null;
        }

        return parsed switch
        {
            50 => "101",
            51 => "201",
            52 => "301",
            >= 53 and <= 56 => "101",
            >= 60 and <= 66 => "106",
            _ => null
        };
    }

    /// <summary>
    /// Builds a base row shared by the scenario rows, then one NF-e row and/or one NF-C-e row for
    /// whichever scenarios are present. It requires uf_origem, an operation type and destination UF
    /// for NF-e, a document type for NFC-e, and at least one scenario.
    /// </summary>
    private static IbsCbsNormalized NormalizeIbsCbs(ProductIbsCbsTaxDto ibsCbs, int cadastroBranch, IReadOnlyList<string>? sharedBranchUfs)
    {
        var ufOrigem = NormalizeUpper(ibsCbs.UfOrigem);
        if (string.IsNullOrWhiteSpace(ufOrigem))
        {
            throw FiscalIntegrationMessages.Incomplete("UF do IBS/CBS");
        }

        var baseValues = new Dictionary<string, object?>
        {
            ["cod_filial"] = cadastroBranch,
            ["uf_origem"] = ufOrigem,
            ["cst_ibs_cbs"] = NormalizeTaxCode(ibsCbs.CstIbsCbs, 3),
            ["classtrib"] = NormalizeUpper(ibsCbs.Classtrib),
            ["aliq_ibs_estadual"] = NormalizePercent(ibsCbs.AliqIbsEstadual),
            ["reducao_ibs_estadual"] = NormalizePercent(ibsCbs.ReducaoIbsEstadual),
            ["aliq_ibs_municipal"] = NormalizePercent(ibsCbs.AliqIbsMunicipal),
            ["reducao_ibs_municipal"] = NormalizePercent(ibsCbs.ReducaoIbsMunicipal),
            ["aliq_cbs"] = NormalizePercent(ibsCbs.AliqCbs),
            ["reducao_cbs"] = NormalizePercent(ibsCbs.ReducaoCbs),
            ["cstreg"] = NormalizeTaxCode(ibsCbs.Cstreg, 3),
            ["cclasstribreg"] = NormalizeUpper(ibsCbs.Cclasstribreg),
            ["paliqefetregibsuf"] = NormalizePercent(ibsCbs.Paliqefetregibsuf),
            ["paliqefetregibsmun"] = NormalizePercent(ibsCbs.Paliqefetregibsmun),
            ["paliqefetregcbs"] = NormalizePercent(ibsCbs.Paliqefetregcbs)
        };

        var nfeRows = new List<Dictionary<string, object?>>();
        var nfceRows = new List<Dictionary<string, object?>>();

        if (ibsCbs.Nfe is { } nfe)
        {
            var tipo = NormalizeIcmsOperationType(nfe.Tipo);
            var ufDestino = NormalizeUpper(nfe.UfDestino);
            if (tipo == null || ufDestino == null)
            {
                throw FiscalIntegrationMessages.Incomplete("operação e UF de destino IBS/CBS");
            }

            // new(baseValues) copies the dictionary, so the scenario keys and defaults applied to
            // this row do not touch baseValues or the other scenario's row.
            nfeRows.Add(CompleteIbsCbsDefaults(new(baseValues)
            {
                ["uf_destino"] = ufDestino,
                ["tipo"] = tipo,
                ["id_sub_tipo"] = nfe.IdSubTipo
            }));
        }

        if (ibsCbs.Nfce is { } nfce)
        {
            var tipoDocumento = NormalizeIbsCbsDocumentType(nfce.TipoDocumento);
            if (tipoDocumento == null)
            {
                throw FiscalIntegrationMessages.Incomplete("modelo de documento IBS/CBS");
            }

            nfceRows.Add(CompleteIbsCbsDefaults(new(baseValues)
            {
                ["tipo_documento"] = tipoDocumento
            }));
        }

        if (nfeRows.Count == 0 && nfceRows.Count == 0)
        {
            throw FiscalIntegrationMessages.Incomplete("cenário de aplicação IBS/CBS");
        }
        // The base row is completed only after both scenario rows were copied from it, so each
        // copy went through CompleteIbsCbsDefaults on its own.
        return new IbsCbsNormalized(CompleteIbsCbsDefaults(baseValues), nfeRows, nfceRows);
    }
}
