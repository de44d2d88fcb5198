/*
 * Turns one product's tax row into a scenario payload, and lines up the branch's default fiscal
 * scenarios with those the remote service returns. ReadProductTaxSnapshot reads fixed column
 * ordinals into two flat maps and three parsed lists of JSON detail rows.
 * BuildProductScenarioPayload scores those lists against the scenario to pick one ICMS detail and
 * one IBS detail, then copies only non-blank values under output keys, parsing rates to decimal.
 * EnsureScenariosAsync fetches the remote scenarios, keeps and saves those that match the two
 * default definitions, calls EnsureScenarioAsync for each definition left unmatched, and removes
 * duplicates by code.
 */
using System.Text.Json;
using System.Net.Http;
using MivaNia.Api.Models;
using Npgsql;

namespace MivaNia.Api.Services;

public sealed partial class Sped0200SendRequestService : ISped0200SendRequestService
{
    /// <summary>
    /// Reads by fixed ordinals 15 to 48, so the query must select its columns in exactly this
    /// order. Ordinals 33, 47 and 48 hold JSON arrays that are parsed into lists of row maps, and a
    /// blank or malformed value gives an empty list. The maps use case-insensitive keys, so lookups
    /// through ValueOrEmpty do not depend on key casing.
    /// </summary>
    private static ProductTaxSnapshot ReadProductTaxSnapshot(NpgsqlDataReader reader)
    {
        // These keys are the ones AddPisCofinsScenarioSnapshot looks up, so renaming one here
        // needs the same change there. Ordinal 33 is skipped because it is the JSON array passed
        // to the constructor below.
        var pisCofins = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["cst_entrada"] = GetString(reader, 15),
            ["aliq_entrada_pis"] = GetString(reader, 16),
            ["aliq_entrada_cofins"] = GetString(reader, 17),
            ["cst_saida"] = GetString(reader, 18),
            ["aliq_saida_pis"] = GetString(reader, 19),
            ["aliq_saida_cofins"] = GetString(reader, 20),
            ["nat_rec"] = GetString(reader, 21),
            ["cst_venda_suframa"] = GetString(reader, 22),
            ["nat_rec_suf"] = GetString(reader, 23),
            ["cst_dev_fornecedor"] = GetString(reader, 24),
            ["cst_dev_cliente"] = GetString(reader, 25),
            ["nat_rec_dev"] = GetString(reader, 26),
            ["cst_compra_f"] = GetString(reader, 27),
            ["aliq_cred_f_pis"] = GetString(reader, 28),
            ["aliq_cred_f_cofins"] = GetString(reader, 29),
            ["tp_cred_pj"] = GetString(reader, 30),
            ["tp_cred_pf"] = GetString(reader, 31),
            ["tp_cred_dev"] = GetString(reader, 32)
        };
        var ibsCbs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["cst_ibs_cbs"] = GetString(reader, 34),
            ["classtrib"] = GetString(reader, 35),
            ["aliq_ibs_estadual"] = GetString(reader, 36),
            ["reducao_ibs_estadual"] = GetString(reader, 37),
            ["aliq_ibs_municipal"] = GetString(reader, 38),
            ["reducao_ibs_municipal"] = GetString(reader, 39),
            ["aliq_cbs"] = GetString(reader, 40),
            ["reducao_cbs"] = GetString(reader, 41),
            ["cstreg"] = GetString(reader, 42),
            ["cclasstribreg"] = GetString(reader, 43),
            ["paliqefetregibsuf"] = GetString(reader, 44),
            ["paliqefetregibsmun"] = GetString(reader, 45),
            ["paliqefetregcbs"] = GetString(reader, 46)
        };

        // Argument order is PIS/COFINS map, the JSON array at 33, the IBS/CBS map, then the arrays
        // at 47 and 48.
        return new ProductTaxSnapshot(
            pisCofins,
            ParseJsonObjectArray(GetString(reader, 33)),
            ibsCbs,
            ParseJsonObjectArray(GetString(reader, 47)),
            ParseJsonObjectArray(GetString(reader, 48)));
    }

    /// <summary>
    /// Each section only writes non-blank values and uses its own output keys. A later section
    /// therefore never overwrites an earlier one, and RemoveNullPayloadValues runs last so it sees
    /// every entry the sections added.
    /// </summary>
    private static Dictionary<string, object?> BuildProductScenarioPayload(
        ScenarioInfo scenario,
        ProductTaxSnapshot taxSnapshot)
    {
        // Code must be non-null, because Trim is called on it directly.
        var payload = new Dictionary<string, object?>
        {
            ["cenario"] = scenario.Code.Trim()
        };

        AddPisCofinsScenarioSnapshot(payload, taxSnapshot.PisCofins);
        // The main detail is ranked by the types the scenario implies (V then S for output
        // scenarios). The entry detail is always ranked by C, then E, then T, so both may be the
        // same dictionary.
        var icmsDetail = FindBestIcmsDetail(scenario, taxSnapshot.IcmsDetails);
        var icmsEntryDetail = FindBestIcmsDetailForTypes(scenario, taxSnapshot.IcmsDetails, ["C", "E", "T"]);
        AddIcmsScenarioSnapshot(payload, scenario, icmsDetail, icmsEntryDetail);
        AddIbsCbsScenarioSnapshot(payload, scenario, taxSnapshot);
        RemoveNullPayloadValues(payload);
        return payload;
    }

    /// <summary>
    /// The source holds a single entry CST and a single output CST, so each one is written under
    /// both the PIS key and the COFINS key. Only the rates differ per tax.
    /// </summary>
    private static void AddPisCofinsScenarioSnapshot(
        Dictionary<string, object?> payload,
        IReadOnlyDictionary<string, string> pisCofins)
    {
        var entryCst = ValueOrEmpty(pisCofins, "cst_entrada");
        var outputCst = ValueOrEmpty(pisCofins, "cst_saida");

        AddText(payload, "cst_entrada_pis", entryCst);
        AddDecimal(payload, "aliq_entrada_pis", ValueOrEmpty(pisCofins, "aliq_entrada_pis"));
        AddText(payload, "cst_entrada_cofins", entryCst);
        AddDecimal(payload, "aliq_entrada_cofins", ValueOrEmpty(pisCofins, "aliq_entrada_cofins"));
        AddText(payload, "cst_saida_pis", outputCst);
        AddDecimal(payload, "aliq_saida_pis", ValueOrEmpty(pisCofins, "aliq_saida_pis"));
        AddText(payload, "cst_saida_cofins", outputCst);
        AddDecimal(payload, "aliq_saida_cofins", ValueOrEmpty(pisCofins, "aliq_saida_cofins"));
        AddText(payload, "nat_rec", ValueOrEmpty(pisCofins, "nat_rec"));
        AddText(payload, "cst_venda_suframa", ValueOrEmpty(pisCofins, "cst_venda_suframa"));
        AddText(payload, "nat_rec_suf", ValueOrEmpty(pisCofins, "nat_rec_suf"));
        AddText(payload, "cst_dev_fornecedor", ValueOrEmpty(pisCofins, "cst_dev_fornecedor"));
        AddText(payload, "cst_dev_cliente", ValueOrEmpty(pisCofins, "cst_dev_cliente"));
        AddText(payload, "nat_rec_dev", ValueOrEmpty(pisCofins, "nat_rec_dev"));
        AddText(payload, "cst_compra_f", ValueOrEmpty(pisCofins, "cst_compra_f"));
        AddDecimal(payload, "aliq_cred_f_pis", ValueOrEmpty(pisCofins, "aliq_cred_f_pis"));
        AddDecimal(payload, "aliq_cred_f_cofins", ValueOrEmpty(pisCofins, "aliq_cred_f_cofins"));
        AddText(payload, "tp_cred_pj", ValueOrEmpty(pisCofins, "tp_cred_pj"));
        AddText(payload, "tp_cred_pf", ValueOrEmpty(pisCofins, "tp_cred_pf"));
        AddText(payload, "tp_cred_dev", ValueOrEmpty(pisCofins, "tp_cred_dev"));
    }

    /// <summary>
    /// When no main detail was found, the entry detail also feeds the output fields. FirstText
    /// takes the first non-blank of several alias columns, for example cst before cst_saida.
    /// </summary>
    private static void AddIcmsScenarioSnapshot(
        Dictionary<string, object?> payload,
        ScenarioInfo scenario,
        IReadOnlyDictionary<string, string>? detail,
        IReadOnlyDictionary<string, string>? entryDetail)
    {
        detail ??= entryDetail;
        if (detail is not null)
        {
            AddText(payload, "cst_icms", FirstText(detail, "cst", "cst_saida"));
            AddText(payload, "csosn", ValueOrEmpty(detail, "csosn"));
            AddText(payload, "cfop", ValueOrEmpty(detail, "cfop"));
            AddText(payload, "cod_nat", FirstText(detail, "cod_nat", "cod_natureza", "cod_natureza_operacao"));
            AddDecimal(payload, "aliq_icms", FirstText(detail, "aliq_icms", "aliq_saida"));
            AddDecimal(payload, "red_base_icms", FirstText(detail, "red_base_icms", "redbase_saida", "aliq_reducao"));
            AddDecimal(payload, "red_base_st", FirstText(detail, "red_base_st", "redbase_st_saida", "st_reducao"));
            AddDecimal(payload, "base_icms", ValueOrEmpty(detail, "base_icms"));
            AddDecimal(payload, "aliq_icms_st", FirstText(detail, "aliq_icms_st", "aliq_st_saida"));
            AddDecimal(payload, "base_icms_st", ValueOrEmpty(detail, "base_icms_st"));
            AddDecimal(payload, "mva", ValueOrEmpty(detail, "mva"));
            AddDecimal(payload, "pfcp", ValueOrEmpty(detail, "pfcp"));
            AddText(payload, "modbc", ValueOrEmpty(detail, "modbc"));
            // cbenef is written only when the scenario's output code allows it, whichever detail
            // was chosen.
            if (FiscalScenarioConfiguration.AllowsCbenef(scenario.Output))
            {
                AddText(payload, "cbenef", FirstText(detail, "cbenef", "cod_benef"));
            }
            AddDecimal(payload, "aliq_icms_diferido", ValueOrEmpty(detail, "aliq_icms_diferido"));
            AddDecimal(payload, "aliq_icms_monofasico", ValueOrEmpty(detail, "aliq_icms_monofasico"));
            AddText(payload, "ccredpresumido", ValueOrEmpty(detail, "ccredpresumido"));
            AddDecimal(payload, "pcredpresumido", ValueOrEmpty(detail, "pcredpresumido"));
        }

        // Entry fields come only from entryDetail. The alias aliq_reducao can feed both
        // red_base_icms and red_base_icms_entrada.
        if (entryDetail is not null)
        {
            AddText(payload, "cst_icms_entrada", FirstText(entryDetail, "cst", "cst_entrada"));
            AddDecimal(payload, "aliq_icms_entrada", FirstText(entryDetail, "aliq_icms", "aliq_entrada"));
            AddDecimal(payload, "red_base_icms_entrada", FirstText(entryDetail, "red_base_icms", "redbase_entrada", "aliq_reducao"));
        }
    }

    /// <summary>
    /// The flat IBS/CBS fields are copied one to one. The NF-e detail is chosen by score, while the
    /// NFC-e detail is simply the first list element, with no scoring.
    /// </summary>
    private static void AddIbsCbsScenarioSnapshot(
        Dictionary<string, object?> payload,
        ScenarioInfo scenario,
        ProductTaxSnapshot taxSnapshot)
    {
        AddText(payload, "cst_ibs_cbs", ValueOrEmpty(taxSnapshot.IbsCbs, "cst_ibs_cbs"));
        AddText(payload, "classtrib", ValueOrEmpty(taxSnapshot.IbsCbs, "classtrib"));
        AddDecimal(payload, "aliq_ibs_estadual", ValueOrEmpty(taxSnapshot.IbsCbs, "aliq_ibs_estadual"));
        AddDecimal(payload, "reducao_ibs_estadual", ValueOrEmpty(taxSnapshot.IbsCbs, "reducao_ibs_estadual"));
        AddDecimal(payload, "aliq_ibs_municipal", ValueOrEmpty(taxSnapshot.IbsCbs, "aliq_ibs_municipal"));
        AddDecimal(payload, "reducao_ibs_municipal", ValueOrEmpty(taxSnapshot.IbsCbs, "reducao_ibs_municipal"));
        AddDecimal(payload, "aliq_cbs", ValueOrEmpty(taxSnapshot.IbsCbs, "aliq_cbs"));
        AddDecimal(payload, "reducao_cbs", ValueOrEmpty(taxSnapshot.IbsCbs, "reducao_cbs"));
        AddText(payload, "cstreg", ValueOrEmpty(taxSnapshot.IbsCbs, "cstreg"));
        AddText(payload, "cclasstribreg", ValueOrEmpty(taxSnapshot.IbsCbs, "cclasstribreg"));
        AddDecimal(payload, "paliqefetregibsuf", ValueOrEmpty(taxSnapshot.IbsCbs, "paliqefetregibsuf"));
        AddDecimal(payload, "paliqefetregibsmun", ValueOrEmpty(taxSnapshot.IbsCbs, "paliqefetregibsmun"));
        AddDecimal(payload, "paliqefetregcbs", ValueOrEmpty(taxSnapshot.IbsCbs, "paliqefetregcbs"));

        var ibsDetail = FindBestIbsNfeDetail(scenario, taxSnapshot.IbsNfeDetails);
        if (ibsDetail is not null)
        {
            AddText(payload, "uf_destino_ibs_cbs", ValueOrEmpty(ibsDetail, "uf_destino"));
            AddText(payload, "tipo_ibs_cbs", ValueOrEmpty(ibsDetail, "tipo"));
            AddText(payload, "id_sub_tipo_ibs_cbs", ValueOrEmpty(ibsDetail, "id_sub_tipo"));
        }

        var ibsNfceDetail = taxSnapshot.IbsNfceDetails.FirstOrDefault();
        if (ibsNfceDetail is not null)
        {
            AddText(payload, "tipo_documento_ibs_cbs", ValueOrEmpty(ibsNfceDetail, "tipo_documento"));
        }
    }

    private static IReadOnlyDictionary<string, string>? FindBestIcmsDetail(
        ScenarioInfo scenario,
        IReadOnlyList<Dictionary<string, string>> details)
    {
        var candidateTypes = IcmsTypesForScenario(scenario);
        return FindBestIcmsDetailForTypes(scenario, details, candidateTypes);
    }

    /// <summary>
    /// Ranks each detail row and returns the highest. The type adds 100 minus 5 per position in
    /// candidateTypes, and a matching origin UF adds 20. With an output UF, a matching destination
    /// adds 20. Without one, a blank destination adds 15 and a destination equal to the entry UF
    /// adds 10. A non-blank cfop adds 1. OrderByDescending is stable, so on a tie the earlier row
    /// wins. Returns null only for an empty list.
    /// </summary>
    private static IReadOnlyDictionary<string, string>? FindBestIcmsDetailForTypes(
        ScenarioInfo scenario,
        IReadOnlyList<Dictionary<string, string>> details,
        string[] candidateTypes)
    {
        if (details.Count == 0)
        {
            return null;
        }

        var ufEntrada = NormalizeUpperInvariant(scenario.UfEntrada);
        var ufSaida = NormalizeUpperInvariant(scenario.UfSaida);

        return details
            .OrderByDescending(detail =>
            {
                var score = 0;
                var type = NormalizeUpperInvariant(ValueOrEmpty(detail, "tipo"));
                var origem = NormalizeUpperInvariant(ValueOrEmpty(detail, "uf_origem"));
                var destino = NormalizeUpperInvariant(ValueOrEmpty(detail, "uf_destino"));

                if (candidateTypes.Contains(type))
                {
                    // A type missing from candidateTypes scores 0 here. Example with C,E,T: C
                    // gives 100, E gives 95, T gives 90. A single UF match (20) outweighs that
                    // gap.
                    score += 100 - Array.IndexOf(candidateTypes, type) * 5;
                }

                // Example with entry SP and no output UF. A row with tipo E, origin SP, blank
                // destination and cfop set scores 95+20+15+1=131. A row with tipo C, origin RJ,
                // destination SP and no cfop scores 100+10=110, so the E row wins.
                if (!string.IsNullOrWhiteSpace(ufEntrada) && origem == ufEntrada)
                {
                    score += 20;
                }

                if (string.IsNullOrWhiteSpace(ufSaida))
                {
                    if (string.IsNullOrWhiteSpace(destino))
                    {
                        score += 15;
                    }
                    else if (destino == ufEntrada)
                    {
                        score += 10;
                    }
                }
                else if (destino == ufSaida)
                {
                    score += 20;
                }

                if (!string.IsNullOrWhiteSpace(ValueOrEmpty(detail, "cfop")))
                {
                    score++;
                }

                return score;
            })
            .First();
    }

    /// <summary>
    /// Uses the same type weighting as the ICMS ranking, but with no origin check, no entry-UF
    /// fallback and no cfop bonus. Destination only adds 20 for a match, or 15 when both it and the
    /// output UF are blank.
    /// </summary>
    private static IReadOnlyDictionary<string, string>? FindBestIbsNfeDetail(
        ScenarioInfo scenario,
        IReadOnlyList<Dictionary<string, string>> details)
    {
        if (details.Count == 0)
        {
            return null;
        }

        var candidateTypes = IcmsTypesForScenario(scenario);
        var ufSaida = NormalizeUpperInvariant(scenario.UfSaida);

        return details
            .OrderByDescending(detail =>
            {
                var score = 0;
                var type = NormalizeUpperInvariant(ValueOrEmpty(detail, "tipo"));
                var destino = NormalizeUpperInvariant(ValueOrEmpty(detail, "uf_destino"));

                if (candidateTypes.Contains(type))
                {
                    score += 100 - Array.IndexOf(candidateTypes, type) * 5;
                }

                if (string.IsNullOrWhiteSpace(ufSaida))
                {
                    if (string.IsNullOrWhiteSpace(destino))
                    {
                        score += 15;
                    }
                }
                else if (destino == ufSaida)
                {
                    score += 20;
                }

                return score;
            })
            .First();
    }

    /// <summary>
    /// A non-blank Output makes this an output scenario, whatever its origin. Otherwise origin TR
    /// gives T,E,C, BO gives E,C, and anything else, including null, gives C,E. Earlier entries
    /// score higher in the rankings.
    /// </summary>
    private static string[] IcmsTypesForScenario(ScenarioInfo scenario)
    {
        if (!string.IsNullOrWhiteSpace(scenario.Output))
        {
            return ["V", "S"];
        }

        return NormalizeUpperInvariant(scenario.Origin) switch
        {
            "TR" => ["T", "E", "C"],
            "BO" => ["E", "C"],
            _ => ["C", "E"]
        };
    }

    /// <summary>
    /// Blank text, a non-array root or invalid JSON each give an empty list, and array elements
    /// that are not objects are skipped. Every property value is turned into text by
    /// JsonElementToString and trimmed. Two properties whose names differ only by case make
    /// ToDictionary throw ArgumentException, which the JsonException handler does not catch.
    /// </summary>
    private static IReadOnlyList<Dictionary<string, string>> ParseJsonObjectArray(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return Array.Empty<Dictionary<string, string>>();
        }

        try
        {
            using var document = JsonDocument.Parse(raw);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<Dictionary<string, string>>();
            }

            return document.RootElement
                .EnumerateArray()
                .Where(element => element.ValueKind == JsonValueKind.Object)
                .Select(element => element.EnumerateObject()
                    .ToDictionary(property => property.Name,
                        property => JsonElementToString(property.Value).Trim(),
                        StringComparer.OrdinalIgnoreCase))
                .ToArray();
        }
        catch (JsonException)
        {
            return Array.Empty<Dictionary<string, string>>();
        }
    }

    private static string ValueOrEmpty(IReadOnlyDictionary<string, string> source, string key)
    {
        return source.TryGetValue(key, out var value) ? value : string.Empty;
    }

    /// <summary>
    /// Returns the first key whose value is not null, empty or whitespace, or an empty string when
    /// none qualifies. Key order therefore sets the priority between alias columns.
    /// </summary>
    private static string FirstText(IReadOnlyDictionary<string, string> source, params string[] keys)
    {
        foreach (var key in keys)
        {
            var value = ValueOrEmpty(source, key);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// A blank value is skipped rather than written, so it never replaces a value already in the
    /// payload.
    /// </summary>
    private static void AddText(Dictionary<string, object?> payload, string key, string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            payload[key] = value.Trim();
        }
    }

    /// <summary>
    /// A comma is turned into a dot before parsing with the invariant culture, so "12,5" gives
    /// 12.5. The text "1.234,56" becomes "1.234.56" and fails to parse, and "1,234" reads as 1.234.
    /// A value that cannot be parsed is left out of the payload without any error.
    /// </summary>
    private static void AddDecimal(Dictionary<string, object?> payload, string key, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        var normalized = value.Trim().Replace(',', '.');
        if (decimal.TryParse(normalized, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var number))
        {
            payload[key] = number;
        }
    }

    /// <summary>
    /// Null and whitespace both become an empty string, so later comparisons treat them as equal.
    /// </summary>
    private static string NormalizeUpperInvariant(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// First fetches the remote scenarios and keeps only those that match a default definition;
    /// remote scenarios matching no definition are dropped from the result. Each kept one is saved
    /// with a fingerprint of the token, passed in place of the token itself. Definitions still
    /// unmatched are passed to EnsureScenarioAsync.
    /// </summary>
    private async Task<IReadOnlyList<ScenarioInfo>> EnsureScenariosAsync(
        GestoresConnectionSettingsDto settings,
        BranchIntegrationSettingsDto branch,
        string token,
        string cnpjEmpresa,
        BranchSpedProfile profile,
        CancellationToken cancellationToken)
    {
        var desiredDefinitions = BuildDefaultScenarioDefinitions(branch, profile);
        // If the remote call fails or returns nothing, this list is empty, so EnsureScenarioAsync
        // is called for every definition.
        var remoteScenarios = await ReadRemoteScenariosAsync(token, cnpjEmpresa, cancellationToken);
        var scenarios = remoteScenarios
            .Where(scenario => desiredDefinitions.Any(definition => ScenarioMatchesDefinition(scenario, definition)))
            .ToList();
        foreach (var scenario in scenarios)
        {
            await SaveScenarioAsync(settings, branch, cnpjEmpresa, scenario.Ref, scenario.Name, scenario.Code,
                TokenFingerprint(token), scenario.Origin, scenario.Output,
                scenario.UfEntrada, scenario.UfSaida, scenario.RawBody, cancellationToken);
        }

        foreach (var definition in desiredDefinitions)
        {
            // A definition counts as present only when origin, output and both UFs all compare
            // equal after normalization. Otherwise exactly one scenario is created for it.
            if (scenarios.All(scenario => !ScenarioMatchesDefinition(scenario, definition)))
            {
                var scenario = await EnsureScenarioAsync(settings, branch, token, cnpjEmpresa, profile, definition, cancellationToken);
                // Appending here lets the All check for later definitions see this result.
                scenarios.Add(scenario);
            }
        }

        // Removes duplicates by code, ignoring case and keeping the first. Remote scenarios come
        // before the ones added in the loop, so they win when codes collide.
        return scenarios
            .GroupBy(scenario => scenario.Code, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();
    }

    /// <summary>
    /// Name and Code are not compared. Because blank and null normalize to an empty string, a
    /// definition with a null Output or UfSaida matches a scenario whose value is empty or
    /// whitespace.
    /// </summary>
    private static bool ScenarioMatchesDefinition(ScenarioInfo scenario, ScenarioDefinition definition)
    {
        return string.Equals(
                NormalizeUpperInvariant(scenario.Origin),
                NormalizeUpperInvariant(definition.Origin),
                StringComparison.OrdinalIgnoreCase) &&
            string.Equals(
                NormalizeUpperInvariant(scenario.Output),
                NormalizeUpperInvariant(definition.Output),
                StringComparison.OrdinalIgnoreCase) &&
            string.Equals(
                NormalizeUpperInvariant(scenario.UfEntrada),
                NormalizeUpperInvariant(definition.UfEntrada),
                StringComparison.OrdinalIgnoreCase) &&
            string.Equals(
                NormalizeUpperInvariant(scenario.UfSaida),
                NormalizeUpperInvariant(definition.UfSaida),
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds two definitions from the branch UF. The entry one has the normalized entry origin, no
    /// output and no exit UF. The output one has origin ALL, the output code, and the branch UF on
    /// both sides. For branch 7, origin TR and UF "sp", the entry code is MONITOR_7_ENT_TR_SP.
    /// profile.Uf must be non-null.
    /// </summary>
    private static IReadOnlyList<ScenarioDefinition> BuildDefaultScenarioDefinitions(
        BranchIntegrationSettingsDto branch,
        BranchSpedProfile profile)
    {
        var uf = profile.Uf.Trim().ToUpperInvariant();
        var entryOrigin = FiscalScenarioConfiguration.NormalizeEntryOrigin(branch.DefaultEntryOrigin);
        var outputCode = FiscalScenarioConfiguration.NormalizeOutputCode(branch.DefaultOutputCode);
        return
        [
            new ScenarioDefinition(
                $"MONITOR_{branch.BranchId}_ENT_{entryOrigin}_{uf}",
                Shorten($"Entrada {entryOrigin} {uf}", 80),
                entryOrigin,
                null,
                uf,
                null),
            new ScenarioDefinition(
                $"MONITOR_{branch.BranchId}_SAI_{outputCode}_{uf}_{uf}",
                Shorten($"Saida {outputCode} {uf}->{uf}", 80),
                "ALL",
                outputCode,
                uf,
                uf)
        ];
    }

    /// <summary>
    /// A non-success status, an empty body or invalid JSON each give an empty list, while
    /// exceptions thrown by the HTTP call itself propagate. Each extracted item is read together
    /// with the full response body.
    /// </summary>
    private async Task<IReadOnlyList<ScenarioInfo>> ReadRemoteScenariosAsync(
        string token,
        string cnpjEmpresa,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, MixFiscalScenariosUri);
        // TryAddWithoutValidation adds the header without .NET's header-format checks. The token
        // is trimmed first.
        request.Headers.TryAddWithoutValidation("X-API-Key", token.Trim());

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode || string.IsNullOrWhiteSpace(body))
        {
            return [];
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            var items = ExtractJsonItems(document.RootElement);
            var cnpj = OnlyDigits(cnpjEmpresa);
            // Items that ReadScenarioInfo returns as null are dropped. An item with a CNPJ is kept
            // only when its digits equal the company's digits, so formatted and bare forms compare
            // equal. Items without a CNPJ are always kept, and duplicate codes keep their first
            // occurrence.
            return items
                .Select(item => ReadScenarioInfo(item, body))
                .Where(item => item is not null)
                .Select(item => item!)
                .Where(item => string.IsNullOrWhiteSpace(item.Cnpj) ||
                               string.Equals(OnlyDigits(item.Cnpj), cnpj, StringComparison.OrdinalIgnoreCase))
                .GroupBy(item => item.Code, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToArray();
        }
        catch (JsonException)
        {
            return [];
        }
    }
}
