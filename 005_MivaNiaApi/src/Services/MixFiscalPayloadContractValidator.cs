/*
 * Checks JSON-derived payloads against a field contract chosen by route and returns messages in
 * Portuguese; an empty list means either a valid payload or a route with no contract here. Each
 * public entry point normalizes the route by trimming whitespace and slashes and lowercasing it,
 * then picks a per-record validator. List payloads go through ValidateItems, which prefixes each
 * message with the record index and stops after about 20 problems. Per-record validators append to
 * a shared error list through small Require helpers. Those helpers report missing values
 * themselves, so the range, enum and cross-field checks can stay silent on absent or unparseable
 * input.
 */
using System.Globalization;
using System.Collections;

namespace MivaNia.Api.Services;

public static class MixFiscalPayloadContractValidator
{
    /// <summary>
    /// Routes must match exactly after normalization. So " /Ofertas/Produtos/ " selects the
    /// offer-product contract, while a longer route that merely ends in one of these names gets no
    /// validation and an empty list.
    /// </summary>
    public static IReadOnlyList<string> ValidatePricingPayload(string path, IReadOnlyList<Dictionary<string, object?>> items)
    {
        return path.Trim().Trim('/').ToLowerInvariant() switch
        {
            "produtos" => ValidateItems("produtos", items, ValidatePricingProduct),
            "ofertas" => ValidateItems("ofertas", items, ValidatePricingOffer),
            "ofertas/produtos" => ValidateItems("ofertas/produtos", items, ValidatePricingOfferProduct),
            _ => []
        };
    }

    /// <summary>
    /// The object check runs before the route is examined, so a non-object payload is rejected even
    /// on a route with no fiscal contract. Routes match by suffix, so any prefix before
    /// c100_documentofiscal or c170 is accepted.
    /// </summary>
    public static IReadOnlyList<string> ValidateFiscalDocumentPayload(string path, object? payload)
    {
        if (payload is not IReadOnlyDictionary<string, object?> item)
        {
            return ["payload fiscal precisa ser um objeto JSON."];
        }

        return path.Trim().Trim('/').ToLowerInvariant() switch
        {
            var normalized when normalized.EndsWith("c100_documentofiscal", StringComparison.OrdinalIgnoreCase) => ValidateFiscalC100(item),
            var normalized when normalized.EndsWith("c170", StringComparison.OrdinalIgnoreCase) => ValidateFiscalC170(item),
            _ => []
        };
    }

    /// <summary>
    /// Only routes ending in sped/0200_tabelaidentificacaoitens are checked, and messages are
    /// labelled sped/0200[i] whatever prefix the route carries.
    /// </summary>
    public static IReadOnlyList<string> ValidateSped0200Payload(string path, IReadOnlyList<Dictionary<string, object?>> items)
    {
        if (!path.Trim().Trim('/').ToLowerInvariant().EndsWith("sped/0200_tabelaidentificacaoitens", StringComparison.OrdinalIgnoreCase))
        {
            return [];
        }

        return ValidateItems("sped/0200", items, ValidateSped0200Item);
    }

    /// <summary>
    /// The route is tested first, so a non-object payload on an unrelated route yields no error;
    /// only the four known suffixes lead to the object check.
    /// </summary>
    public static IReadOnlyList<string> ValidateSpedSinglePayload(string path, object? payload)
    {
        var normalized = path.Trim().Trim('/').ToLowerInvariant();
        if (!IsSpedSinglePayloadPath(normalized))
        {
            return [];
        }

        if (payload is not IReadOnlyDictionary<string, object?> item)
        {
            return ["payload SPED precisa ser um objeto JSON."];
        }

        // These suffixes must match IsSpedSinglePayloadPath. A suffix listed only there passes the
        // object check and then returns no errors, and a suffix listed only here is never reached.
        return normalized switch
        {
            var value when value.EndsWith("sped/0000_identificacaoentidade", StringComparison.OrdinalIgnoreCase) => ValidateSped0000(item),
            var value when value.EndsWith("sped/0150_cadastroparticipante", StringComparison.OrdinalIgnoreCase) => ValidateSped0150(item),
            var value when value.EndsWith("sped/0190_identificacaounidadesmedidas", StringComparison.OrdinalIgnoreCase) => ValidateSped0190(item),
            var value when value.EndsWith("sped/0220_fatoresconversaounidades", StringComparison.OrdinalIgnoreCase) => ValidateSped0220(item),
            _ => []
        };
    }

    /// <summary>
    /// The cap is checked only after a whole record is validated, so the list can exceed 20
    /// entries. For example, with 7 errors per record the counts go 7, 14, 21; the notice is then
    /// appended and the loop stops with 22 messages, leaving later records unchecked. An empty
    /// items list yields no errors.
    /// </summary>
    private static IReadOnlyList<string> ValidateItems(
        string label,
        IReadOnlyList<Dictionary<string, object?>> items,
        Func<IReadOnlyDictionary<string, object?>, List<string>> validate)
    {
        var errors = new List<string>();
        for (var index = 0; index < items.Count; index++)
        {
            var itemErrors = validate(items[index]);
            foreach (var error in itemErrors)
            {
                errors.Add($"{label}[{index}]: {error}");
            }

            if (errors.Count >= 20)
            {
                errors.Add("validacao interrompida apos 20 problema(s).");
                break;
            }
        }

        return errors;
    }

    private static List<string> ValidatePricingProduct(IReadOnlyDictionary<string, object?> item)
    {
        var errors = new List<string>();
        RequireText(item, "cnpj_empresa", errors);
        RequireText(item, "cod_item", errors);
        RequireText(item, "descr_item", errors);
        RequireText(item, "status", errors);
        RequireNumber(item, "valor_custo", errors);
        RequireNumber(item, "valor_venda", errors);
        RequireNumber(item, "qtde_estoque", errors);
        return errors;
    }

    /// <summary>
    /// Checks the offer's own identifiers and dates, then checks every element of produtos against
    /// the full offer-product contract, prefixing those messages with produtos[i].
    /// </summary>
    private static List<string> ValidatePricingOffer(IReadOnlyDictionary<string, object?> item)
    {
        var errors = new List<string>();
        RequireText(item, "idoferta", errors);
        RequireText(item, "descri_oferta", errors);
        RequireDateTimeText(item, "dtiniciopromocao", errors);
        RequireDateTimeText(item, "dtfimpromocao", errors);
        RequireOfferProducts(item, errors);
        return errors;
    }

    private static List<string> ValidatePricingOfferProduct(IReadOnlyDictionary<string, object?> item)
    {
        var errors = new List<string>();
        ValidatePricingOfferProductFields(item, errors);
        return errors;
    }

    /// <summary>
    /// Shared by the standalone offer-product route and by each element of an offer's produtos
    /// list, so a change here alters both contracts.
    /// </summary>
    private static void ValidatePricingOfferProductFields(IReadOnlyDictionary<string, object?> item, List<string> errors)
    {
        RequireText(item, "oferta_externo_id", errors);
        RequireText(item, "cnpj_empresa", errors);
        RequireText(item, "cod_item", errors);
        RequireText(item, "tipo_desconto", errors);
        RequireText(item, "tipo_promocao", errors);
        // RequireEnum ignores an empty value, so a missing tipo_desconto is reported once, by
        // RequireText above. A present value is trimmed and compared without case, so " percentual
        // " passes.
        RequireEnum(item, "tipo_desconto", ["PERCENTUAL", "DESCONTO_FIXO", "VALOR_FIXO", "SEM_VALOR"], errors);
        RequireDateTimeText(item, "dtiniciopromocao", errors);
        RequireDateTimeText(item, "dtfimpromocao", errors);
        RequireNumber(item, "valor_unitario", errors);
        RequireNumber(item, "valor_custo", errors);
        RequireNumber(item, "valor_venda", errors);
        RequireNumber(item, "qtde_estoque", errors);
        // The minimum check is silent when the value is missing or unparseable, leaving that
        // report to RequireNumber on the line above; a readable -1 adds the "maior ou igual a 0"
        // message.
        RequireNumberMinimum(item, "qtde_estoque", 0m, errors);
        RequireNumber(item, "custo_gerencial", errors);
        RequireNumber(item, "custo_nota", errors);
        RequireNumber(item, "valprecovarejo", errors);
        RequireNumber(item, "valprecopromocao", errors);
    }

    private static void RequireOfferProducts(IReadOnlyDictionary<string, object?> item, List<string> errors)
    {
        if (!item.TryGetValue("produtos", out var raw) || raw is null)
        {
            errors.Add("campo produtos obrigatorio.");
            return;
        }

        // Only a sequence whose element type is Dictionary<string, object?> passes. A List<object>
        // holding dictionaries fails this type test, because covariance does not turn object
        // elements into dictionaries.
        if (raw is not IEnumerable<Dictionary<string, object?>> products)
        {
            errors.Add("campo produtos precisa ser uma lista de objetos.");
            return;
        }

        var productList = products.ToList();
        if (productList.Count == 0)
        {
            errors.Add("campo produtos precisa ter ao menos um item.");
            return;
        }

        // The limit also counts the offer's own field errors, because the same list is shared. A
        // product object with every field missing yields 15 messages, so with valid offer fields
        // the counts go 15 and then 30. The loop stops there, the notice below makes 31, and the
        // outer ValidateItems cap then ends the whole batch.
        for (var index = 0; index < productList.Count && errors.Count < 20; index++)
        {
            var productErrors = new List<string>();
            ValidatePricingOfferProductFields(productList[index], productErrors);
            foreach (var productError in productErrors)
            {
                errors.Add($"produtos[{index}]: {productError}");
            }
        }

        // The notice is added whenever the count has reached 20, even when every product was
        // already examined.
        if (errors.Count >= 20)
        {
            errors.Add("validacao de produtos interrompida apos 20 problema(s).");
        }
    }

    /// <summary>
    /// data_doc only has to be non-blank here, unlike the strict date-time format applied to offer
    /// dates.
    /// </summary>
    private static List<string> ValidateFiscalC100(IReadOnlyDictionary<string, object?> item)
    {
        var errors = new List<string>();
        RequireText(item, "cnpj_empresa", errors);
        RequireText(item, "ind_oper", errors);
        RequireText(item, "ind_emit", errors);
        RequireText(item, "cod_modelo", errors);
        RequireText(item, "cod_situacao", errors);
        RequireText(item, "num_doc", errors);
        RequireText(item, "data_doc", errors);
        RequireNumber(item, "valor_doc", errors);
        return errors;
    }

    private static List<string> ValidateFiscalC170(IReadOnlyDictionary<string, object?> item)
    {
        var errors = new List<string>();
        RequireText(item, "cnpj_empresa", errors);
        RequireText(item, "cod_modelo", errors);
        RequireText(item, "cod_situacao", errors);
        RequireText(item, "data_doc", errors);
        RequireText(item, "num_item", errors);
        RequireText(item, "cod_item", errors);
        RequireText(item, "cfop", errors);
        RequireNumber(item, "qtd", errors);
        RequireNumber(item, "valor_item", errors);
        RequireNumber(item, "custo_sem_imposto_erp", errors);
        RequireNumber(item, "custo_com_imposto_erp", errors);
        // Each cost must be strictly above zero only when valor_item reads as a positive number.
        // For example, valor_item 10 with custo_sem_imposto_erp 0 adds "precisa ser maior que 0",
        // while a valor_item of 0 or an unreadable one skips the check. Missing or non-numeric
        // costs are already reported by RequireNumber above.
        RequireNumberGreaterThanWhenPositive(item, "custo_sem_imposto_erp", 0m, "valor_item", errors);
        RequireNumberGreaterThanWhenPositive(item, "custo_com_imposto_erp", 0m, "valor_item", errors);
        return errors;
    }

    private static List<string> ValidateSped0200Item(IReadOnlyDictionary<string, object?> item)
    {
        var errors = new List<string>();
        RequireText(item, "cnpj_empresa", errors);
        RequireText(item, "cod_item", errors);
        RequireText(item, "descr_item", errors);
        RequireText(item, "unid_inv", errors);
        RequireText(item, "tipo_item", errors);
        RequireNumber(item, "valor_unitario", errors);
        RequireNumber(item, "valor_custo", errors);
        RequireNumber(item, "valor_custo_medio", errors);
        RequireNumber(item, "valor_venda", errors);
        RequireNumber(item, "qtde_estoque", errors);
        RequireNumber(item, "margem", errors);
        // The array checks report structure, while ValidateProductPrices and
        // ValidateProductScenarios below report the fields of each object element with a
        // precos[i]. or cenarios[i]. prefix.
        RequireDictionaryArray(item, "precos", errors);
        RequireDictionaryArray(item, "cenarios", errors);
        ValidateProductPrices(item, errors);
        ValidateProductScenarios(item, errors);
        return errors;
    }

    private static List<string> ValidateSped0000(IReadOnlyDictionary<string, object?> item)
    {
        var errors = new List<string>();
        RequireText(item, "cnpj", errors);
        RequireText(item, "cod_municipio", errors);
        RequireText(item, "cod_versao", errors);
        RequireText(item, "nome", errors);
        RequireText(item, "origem_api", errors);
        RequireText(item, "perfil", errors);
        RequireText(item, "regime_tributario", errors);
        RequireText(item, "tipo_atividade", errors);
        RequireText(item, "uf", errors);
        RequireText(item, "cod_finalidade", errors);
        return errors;
    }

    private static List<string> ValidateSped0150(IReadOnlyDictionary<string, object?> item)
    {
        var errors = new List<string>();
        RequireText(item, "cnpj_empresa", errors);
        RequireText(item, "cod_participante", errors);
        RequireText(item, "ind_movimento", errors);
        RequireText(item, "nome", errors);
        RequireText(item, "cod_pais", errors);
        // Either identifier is enough; a single combined message is added only when both are
        // missing or blank.
        RequireEitherText(item, "cnpj", "cpf", errors);
        return errors;
    }

    private static List<string> ValidateSped0190(IReadOnlyDictionary<string, object?> item)
    {
        var errors = new List<string>();
        RequireText(item, "cnpj_empresa", errors);
        RequireText(item, "ind_movimento", errors);
        RequireText(item, "unidade", errors);
        RequireText(item, "descricao", errors);
        return errors;
    }

    private static List<string> ValidateSped0220(IReadOnlyDictionary<string, object?> item)
    {
        var errors = new List<string>();
        RequireText(item, "cnpj_empresa", errors);
        RequireText(item, "cod_item", errors);
        RequireText(item, "unid_inv", errors);
        RequireText(item, "unid_convertida", errors);
        RequireNumber(item, "fator_conversao", errors);
        return errors;
    }

    private static void ValidateProductPrices(IReadOnlyDictionary<string, object?> item, List<string> errors)
    {
        // Non-object elements are skipped silently here, but the index still counts them, so
        // precos[2] in a message refers to the third element of the original list.
        foreach (var (price, index) in EnumerateDictionaryArray(item, "precos"))
        {
            RequireText(price, "tabela", errors, $"precos[{index}].");
            RequireText(price, "tipo_venda", errors, $"precos[{index}].");
            RequireNumber(price, "preco_custo", errors, $"precos[{index}].");
            RequireNumber(price, "preco_venda", errors, $"precos[{index}].");
            RequireNumber(price, "margem", errors, $"precos[{index}].");
            RequireNumber(price, "markup", errors, $"precos[{index}].");
        }
    }

    private static void ValidateProductScenarios(IReadOnlyDictionary<string, object?> item, List<string> errors)
    {
        foreach (var (scenario, index) in EnumerateDictionaryArray(item, "cenarios"))
        {
            RequireText(scenario, "cenario", errors, $"cenarios[{index}].");
        }
    }

    /// <summary>
    /// Any non-null value whose string form is not blank counts as present, so numbers and booleans
    /// pass. The prefix places a field inside a nested list in the message.
    /// </summary>
    private static void RequireText(IReadOnlyDictionary<string, object?> item, string key, List<string> errors, string prefix = "")
    {
        if (!item.TryGetValue(key, out var raw) || raw is null || string.IsNullOrWhiteSpace(raw.ToString()))
        {
            errors.Add($"campo obrigatorio '{prefix}{key}' vazio.");
        }
    }

    private static void RequireNumber(IReadOnlyDictionary<string, object?> item, string key, List<string> errors, string prefix = "")
    {
        if (!item.TryGetValue(key, out var raw) || raw is null)
        {
            errors.Add($"campo numerico obrigatorio '{prefix}{key}' vazio.");
            return;
        }

        // Native numeric values, as a deserializer produces them, pass without parsing.
        if (raw is byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal)
        {
            return;
        }

        // A string is accepted if it parses in either the invariant or the pt-BR format, with
        // thousands separators allowed. For example, "1.234,56" fails invariant parsing but passes
        // pt-BR. Only parseability is checked here; TryReadNumber reads the actual value for range
        // checks.
        if (decimal.TryParse(raw.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out _)
            || decimal.TryParse(raw.ToString(), NumberStyles.Number, CultureInfo.GetCultureInfo("pt-BR"), out _))
        {
            return;
        }

        errors.Add($"campo '{prefix}{key}' precisa ser numerico.");
    }

    private static void RequireDateTimeText(IReadOnlyDictionary<string, object?> item, string key, List<string> errors, string prefix = "")
    {
        if (!item.TryGetValue(key, out var raw) || raw is null || string.IsNullOrWhiteSpace(raw.ToString()))
        {
            errors.Add($"campo obrigatorio '{prefix}{key}' vazio.");
            return;
        }

        // The format is exact and 24-hour after trimming, so a value with a "T" separator, without
        // seconds or with a zone suffix fails.
        if (!DateTime.TryParseExact(raw.ToString()!.Trim(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
        {
            errors.Add($"campo '{prefix}{key}' precisa estar no formato yyyy-MM-dd HH:mm:ss.");
        }
    }

    private static void RequireNumberMinimum(IReadOnlyDictionary<string, object?> item, string key, decimal minimum, List<string> errors, string prefix = "")
    {
        if (!TryReadNumber(item, key, out var value))
        {
            return;
        }

        if (value < minimum)
        {
            errors.Add($"campo '{prefix}{key}' precisa ser maior ou igual a {minimum.ToString(CultureInfo.InvariantCulture)}.");
        }
    }

    private static void RequireNumberGreaterThanWhenPositive(
        IReadOnlyDictionary<string, object?> item,
        string key,
        decimal minimum,
        string whenPositiveKey,
        List<string> errors,
        string prefix = "")
    {
        // A missing, zero, negative or unreadable trigger field turns the rule off completely.
        if (!TryReadNumber(item, whenPositiveKey, out var whenPositive) || whenPositive <= 0m)
        {
            return;
        }

        if (!TryReadNumber(item, key, out var value))
        {
            return;
        }

        if (value <= minimum)
        {
            errors.Add($"campo '{prefix}{key}' precisa ser maior que {minimum.ToString(CultureInfo.InvariantCulture)}.");
        }
    }

    private static void RequireEnum(
        IReadOnlyDictionary<string, object?> item,
        string key,
        IReadOnlyCollection<string> allowedValues,
        List<string> errors,
        string prefix = "")
    {
        if (!item.TryGetValue(key, out var raw) || raw is null || string.IsNullOrWhiteSpace(raw.ToString()))
        {
            return;
        }

        var value = raw.ToString()!.Trim();
        if (!allowedValues.Contains(value, StringComparer.OrdinalIgnoreCase))
        {
            errors.Add($"campo '{prefix}{key}' precisa ser um de: {string.Join(", ", allowedValues)}.");
        }
    }

    /// <summary>
    /// Returns false for a missing, null or unparseable value, which lets the range helpers stay
    /// silent. A decimal is taken as is, and other numeric types are converted through their string
    /// form.
    /// </summary>
    private static bool TryReadNumber(IReadOnlyDictionary<string, object?> item, string key, out decimal value)
    {
        value = 0m;
        if (!item.TryGetValue(key, out var raw) || raw is null)
        {
            return false;
        }

        if (raw is decimal direct)
        {
            value = direct;
            return true;
        }

        if (raw is byte or sbyte or short or ushort or int or uint or long or ulong or float or double)
        {
            return decimal.TryParse(raw.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out value);
        }

        // Invariant is tried first, without thousands separators, so "1.5" reads as one and a half
        // and "1,5" falls through to pt-BR, which reads it the same.
        return decimal.TryParse(raw.ToString(), NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value)
               || decimal.TryParse(raw.ToString(), NumberStyles.Number, CultureInfo.GetCultureInfo("pt-BR"), out value);
    }

    private static void RequireEitherText(IReadOnlyDictionary<string, object?> item, string firstKey, string secondKey, List<string> errors)
    {
        var hasFirst = item.TryGetValue(firstKey, out var firstRaw) && firstRaw is not null && !string.IsNullOrWhiteSpace(firstRaw.ToString());
        var hasSecond = item.TryGetValue(secondKey, out var secondRaw) && secondRaw is not null && !string.IsNullOrWhiteSpace(secondRaw.ToString());
        if (!hasFirst && !hasSecond)
        {
            errors.Add($"informe '{firstKey}' ou '{secondKey}'.");
        }
    }

    /// <summary>
    /// Only the first element decides. A leading object passes whatever follows it, and a leading
    /// non-object reports "precisa conter objetos JSON". An empty list, a string or any
    /// non-enumerable value falls through to the "vazia" message.
    /// </summary>
    private static void RequireDictionaryArray(IReadOnlyDictionary<string, object?> item, string key, List<string> errors)
    {
        if (!item.TryGetValue(key, out var raw) || raw is null)
        {
            errors.Add($"lista obrigatoria '{key}' vazia.");
            return;
        }

        if (raw is IEnumerable enumerable && raw is not string)
        {
            foreach (var value in enumerable)
            {
                if (value is IReadOnlyDictionary<string, object?>)
                {
                    return;
                }

                errors.Add($"lista '{key}' precisa conter objetos JSON.");
                return;
            }
        }

        errors.Add($"lista obrigatoria '{key}' vazia.");
    }

    /// <summary>
    /// Lazy iterator that yields nothing when the key is missing or the value is not a non-string
    /// sequence. It pairs each object element with its position in the full list.
    /// </summary>
    private static IEnumerable<(IReadOnlyDictionary<string, object?> Item, int Index)> EnumerateDictionaryArray(IReadOnlyDictionary<string, object?> item, string key)
    {
        if (!item.TryGetValue(key, out var raw) || raw is not IEnumerable enumerable || raw is string)
        {
            yield break;
        }

        var index = 0;
        foreach (var value in enumerable)
        {
            if (value is IReadOnlyDictionary<string, object?> dictionary)
            {
                yield return (dictionary, index);
            }
            index++;
        }
    }

    /// <summary>
    /// Gatekeeper for ValidateSpedSinglePayload; its suffix list must be kept in step with the
    /// switch in that method.
    /// </summary>
    private static bool IsSpedSinglePayloadPath(string normalizedPath)
    {
        return normalizedPath.EndsWith("sped/0000_identificacaoentidade", StringComparison.OrdinalIgnoreCase)
               || normalizedPath.EndsWith("sped/0150_cadastroparticipante", StringComparison.OrdinalIgnoreCase)
               || normalizedPath.EndsWith("sped/0190_identificacaounidadesmedidas", StringComparison.OrdinalIgnoreCase)
               || normalizedPath.EndsWith("sped/0220_fatoresconversaounidades", StringComparison.OrdinalIgnoreCase);
    }
}
