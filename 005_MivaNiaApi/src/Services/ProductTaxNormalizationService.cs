/*
 * Provides the helper logic behind product tax normalization. It builds short ICMS, PIS/COFINS and
 * IBS/CBS rule descriptions and checks a normalization request before any database work. It caches
 * table schemas per database target in the shared _schemaCache, guarded by _schemaLoadLock. Inside
 * the caller's transaction it takes an advisory lock keyed on a canonical text of the tax values,
 * runs scalar and list queries, and parses loose JSON and text into codes, percents and one-letter
 * operation or document types. It also produces the Portuguese audit and error messages shown to
 * users.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using MivaNia.Api.Models;
using Npgsql;
using NpgsqlTypes;

namespace MivaNia.Api.Services;

public sealed partial class ProductTaxNormalizationService : IProductTaxNormalizationService
{
    // The short ICMS and PIS/COFINS texts are built once, by Core's FiscalDescriptionService.
    private static readonly Core.Application.Products.FiscalDescriptionService Descriptions = new();

    internal static string BuildIcmsDescription(Dictionary<string, object?> values) => Descriptions.BuildIcmsDescription(values);

    private static string BuildPisCofinsDescription(Dictionary<string, object?> values) => Descriptions.BuildPisCofinsDescription(values);

    /// <summary>
    /// The dictionary indexer requires all five keys to be present, or it throws
    /// KeyNotFoundException. Only non-blank strings and non-zero decimals contribute. For example,
    /// cst_ibs_cbs "000", classtrib "000001" and aliq_cbs 0.9m give "IBS/CBS CST 000 - Class 000001
    /// - CBS 0.9%". If nothing qualifies, the fixed fallback text is used instead.
    /// </summary>
    private static string BuildIbsCbsDescription(Dictionary<string, object?> values)
    {
        var parts = new List<string>();
        AddPart(parts, values["cst_ibs_cbs"], "IBS/CBS CST ");
        AddPart(parts, values["classtrib"], "Class ");
        AddPercentPart(parts, values["aliq_ibs_estadual"], "IBS UF ");
        AddPercentPart(parts, values["aliq_ibs_municipal"], "IBS Mun ");
        AddPercentPart(parts, values["aliq_cbs"], "CBS ");
        return Shorten(parts.Count == 0 ? "IBS/CBS MonitorFiscal" : string.Join(" - ", parts), IcmsDescriptionMaxLength);
    }

    private static void AddPart(List<string> parts, object? value, string prefix)
    {
        if (value is string s && !string.IsNullOrWhiteSpace(s))
        {
            parts.Add(prefix + s);
        }
    }

    private static void AddPercentPart(List<string> parts, object? value, string prefix)
    {
        // A rate of exactly zero is omitted the same way as a missing or non-decimal value, so a
        // zero rate never appears in the text.
        if (value is not decimal d || d == 0)
        {
            return;
        }

        // Formats with the current thread culture, so 12.5000m becomes "12.5", or "12,5" under a
        // comma-decimal culture; at most four decimals are kept.
        parts.Add(prefix + d.ToString("0.####") + "%");
    }


    /// <summary>
    /// The cache key is host, port, database and user only. The requested table list is not part of
    /// it, so every later call for the same target receives whatever the first successful load
    /// returned.
    /// </summary>
    private async Task<TableSchemas> LoadTableSchemasAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        IReadOnlyList<string> tables,
        CancellationToken cancellationToken)
    {
        var cacheKey = $"{connection.Host}:{connection.Port}/{connection.Database}/{connection.UserName}";
        if (_schemaCache.TryGetValue(cacheKey, out var cached))
        {
            return cached;
        }

        // This is double-checked locking. The first lookup is lock-free, and the check is repeated
        // after WaitAsync because another caller may have finished loading while this one waited.
        await _schemaLoadLock.WaitAsync(cancellationToken);
        try
        {
            if (_schemaCache.TryGetValue(cacheKey, out cached))
            {
                return cached;
            }

            // The load runs on the caller's connection and transaction. A failure propagates, and
            // nothing is cached for the key.
            var loaded = await TableSchemas.LoadAsync(connection, transaction, tables, cancellationToken);
            _schemaCache[cacheKey] = loaded;
            return loaded;
        }
        finally
        {
            // Releasing in finally keeps the semaphore usable after a failed or cancelled load. If
            // WaitAsync itself is cancelled, the try block is never entered, so no release
            // happens.
            _schemaLoadLock.Release();
        }
    }

    /// <summary>
    /// pg_advisory_xact_lock blocks until the lock is granted and frees it automatically at commit
    /// or rollback. Concurrent transactions that resolve the same rule scope therefore run one
    /// after another. Because hashtextextended maps the text to a bigint, two different scopes can
    /// share a key and would also wait on each other.
    /// </summary>
    private static async Task LockTaxRuleResolutionAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string taxType,
        int cadastroBranch,
        Dictionary<string, object?> normalized,
        IEnumerable<Dictionary<string, object?>> details,
        CancellationToken cancellationToken)
    {
        var lockScope = BuildTaxRuleLockScope(taxType, cadastroBranch, normalized, details);
        await using var cmd = new NpgsqlCommand("select pg_advisory_xact_lock(hashtextextended(@lock_scope, 0));", connection, transaction);
        cmd.Parameters.Add("lock_scope", NpgsqlDbType.Text).Value = lockScope;
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// The scope is tax type, branch, canonical header values and sorted canonical detail values,
    /// joined by '|'. For example, " icms ", branch 3 and {cst:"00", aliq:18.00m} with no details
    /// give "ICMS|3|ALIQ=18;CST=00|".
    /// </summary>
    internal static string BuildTaxRuleLockScope(
        string taxType,
        int cadastroBranch,
        Dictionary<string, object?> normalized,
        IEnumerable<Dictionary<string, object?>> details)
    {
        // A null details sequence is treated as empty. Sorting ordinally makes the scope
        // independent of the order in which detail rows arrive.
        var detailValues = (details ?? [])
            .Select(CanonicalTaxValues)
            .OrderBy(value => value, StringComparer.Ordinal)
            .ToArray();
        return string.Join(
            '|',
            taxType.Trim().ToUpperInvariant(),
            cadastroBranch.ToString(CultureInfo.InvariantCulture),
            CanonicalTaxValues(normalized),
            string.Join("||", detailValues));
    }

    // Chave e valor entram na representacao para evitar colisao entre nomes ou percentuais,
    // mantendo a resolucao estavel apesar da ordem das chaves.
    private static string CanonicalTaxValues(Dictionary<string, object?> values) =>
        string.Join(
            ';',
            values
                .OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
                .Select(item => item.Key.Trim().ToUpperInvariant() + "=" + CanonicalTaxValue(item.Value)));

    /// <summary>
    /// The decimal, double and float arms come before IFormattable, which they also implement.
    /// Numbers are therefore cut to at most four decimals: 18m, 18.0m and 18.0000m all become "18".
    /// Null maps to an empty string, the same as "" after trimming.
    /// </summary>
    private static string CanonicalTaxValue(object? value) => value switch
    {
        null => string.Empty,
        decimal decimalValue => decimalValue.ToString("0.####", CultureInfo.InvariantCulture),
        double doubleValue => doubleValue.ToString("0.####", CultureInfo.InvariantCulture),
        float floatValue => floatValue.ToString("0.####", CultureInfo.InvariantCulture),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture)?.Trim().ToUpperInvariant() ?? string.Empty,
        _ => value.ToString()?.Trim().ToUpperInvariant() ?? string.Empty
    };

    private static string NormalizeRoundId(string? value)
    {
        // A blank id is replaced by a new GUID written as 32 hex digits without dashes.
        return string.IsNullOrWhiteSpace(value) ? Guid.NewGuid().ToString("N") : value.Trim();
    }

    private static string BuildAuditDetails(ProductTaxNormalizationChangeDto change)
    {
        // For fields ending in "_detalhes", the audit text is just the label plus the change
        // description, with no old-to-new codes.
        if (change.FieldName.EndsWith("_detalhes", StringComparison.OrdinalIgnoreCase))
        {
            return TaxTypeLabel(change.TaxType) + ": " + change.Description;
        }

        // When NewDescription is null, the change's general Description is shown for the new rule.
        return $"{TaxTypeLabel(change.TaxType)}: produto saiu de {TaxDisplay(change.OldId, change.OldDescription)} e foi vinculado a {TaxDisplay(change.NewId, change.NewDescription ?? change.Description)}. {(change.CreatedRule ? "Nova tributacao cadastrada." : "Tributacao existente reaproveitada.")}";
    }

    private static string TaxTypeLabel(string taxType)
    {
        // Matching is exact and case-sensitive, so "icms" falls to the generic "Tributacao" label.
        return taxType switch
        {
            "ICMS" => "ICMS",
            "PIS_COFINS" => "PIS/COFINS",
            "IBS_CBS" => "IBS/CBS",
            _ => "Tributacao"
        };
    }

    private static string TaxDisplay(long? id, string? description)
    {
        // For example, id 305 with "ICMS 18%" gives "codigo 305 (ICMS 18%)", and a null id with a
        // blank description gives "sem tributacao anterior".
        var text = string.IsNullOrWhiteSpace(description) ? "sem tributacao anterior" : description.Trim();
        return id.HasValue ? $"codigo {id} ({text})" : text;
    }

    private static void ValidateRequest(ProductTaxNormalizationRequestDto request)
    {
        // Checks run in this order and stop at the first ArgumentException. A branch above zero is
        // required, then a product id or code, then at least one tax block.
        if (request.CodFilialOperacional <= 0)
            throw new ArgumentException("Informe a filial operacional.");
        if (!request.IdProduto.HasValue && string.IsNullOrWhiteSpace(request.CodProduto))
            throw new ArgumentException("Informe id_produto ou cod_produto.");
        if (request.Icms is null && request.PisCofins is null && request.IbsCbs is null)
            throw new ArgumentException("Informe pelo menos uma tributacao para normalizar.");
        if (request.Icms is not null)
        {
            // Only codes that are present are checked, and only by their digit count; blank codes
            // pass.
            ValidateCodeSize(request.Icms.Cfop, 4, "CFOP");
            ValidateCodeSize(request.Icms.Cst, 3, "CST ICMS");
            ValidateCodeSize(request.Icms.Csosn, 3, "CSOSN");
        }
        if (request.PisCofins is not null)
        {
            ValidateCodeSize(request.PisCofins.CstVenda, 2, "CST PIS/COFINS de saida");
            ValidateCodeSize(request.PisCofins.CstVendaSuframa, 2, "CST PIS/COFINS venda SUFRAMA");
            ValidateCodeSize(request.PisCofins.CstDevFornecedor, 2, "CST PIS/COFINS devolucao fornecedor");
            ValidateCodeSize(request.PisCofins.CstDevCliente, 2, "CST PIS/COFINS devolucao cliente");
            ValidateCodeSize(request.PisCofins.CstCompraJ, 2, "CST PIS/COFINS compra PJ");
            ValidateCodeSize(request.PisCofins.CstCompraF, 2, "CST PIS/COFINS compra PF");
            ValidateCodeSize(request.PisCofins.NatRec, 3, "Natureza da receita");
            ValidateCodeSize(request.PisCofins.NatRecSuf, 3, "Natureza da receita SUFRAMA");
            ValidateCodeSize(request.PisCofins.NatRecDev, 3, "Natureza da receita devolucao");
            ValidateCodeSize(request.PisCofins.TpCredPj, 3, "Tipo de credito PIS/COFINS PJ");
            ValidateCodeSize(request.PisCofins.TpCredPf, 3, "Tipo de credito PIS/COFINS PF");
            ValidateCodeSize(request.PisCofins.TpCredDev, 3, "Tipo de credito PIS/COFINS devolucao");
        }
        if (request.IbsCbs is not null)
        {
            ValidateCodeSize(request.IbsCbs.CstIbsCbs, 3, "CST IBS/CBS");
            ValidateCodeSize(request.IbsCbs.Classtrib, 6, "Classificacao tributaria IBS/CBS");
            ValidateCodeSize(request.IbsCbs.Cstreg, 3, "CST regular IBS/CBS");
            ValidateCodeSize(request.IbsCbs.Cclasstribreg, 6, "Classificacao tributaria regular IBS/CBS");
        }
    }

    private static void ValidateCodeSize(string? value, int size, string label)
    {
        // Only the digits are measured, so "5.102" passes as a four-digit CFOP. "ABC" leaves no
        // digits, OnlyDigits returns null, and the null length fails the comparison, so it throws.
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }
        var normalized = OnlyDigits(value);
        if (normalized?.Length != size)
        {
            // The message quotes the trimmed raw value, not the digit-only form.
            throw new ArgumentException(label + " veio com tamanho diferente do esperado (" + value.Trim() + ").");
        }
    }

    /// <summary>
    /// Null parameter values are sent as DBNull. AddWithValue infers each database type from the
    /// CLR value. The result is the first column of the first row, and no row or a NULL gives null.
    /// </summary>
    private static async Task<long?> ExecuteNullableLongAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, string sql, Dictionary<string, object?> parameters, CancellationToken cancellationToken)
    {
        await using var cmd = new NpgsqlCommand(sql, connection, transaction);
        foreach (var item in parameters)
        {
            cmd.Parameters.AddWithValue(item.Key, item.Value ?? DBNull.Value);
        }
        var result = await cmd.ExecuteScalarAsync(cancellationToken);
        if (result is null || result is DBNull)
            return null;
        // Convert.ToInt64 accepts int, bigint or numeric scalars alike.
        return Convert.ToInt64(result);
    }

    /// <summary>
    /// Reads column 0 of every row in order. That column must be non-null, since Convert.ToInt64
    /// throws on DBNull.
    /// </summary>
    private static async Task<List<long>> ExecuteLongListAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, string sql, Dictionary<string, object?> parameters, CancellationToken cancellationToken)
    {
        await using var cmd = new NpgsqlCommand(sql, connection, transaction);
        foreach (var item in parameters)
        {
            cmd.Parameters.AddWithValue(item.Key, item.Value ?? DBNull.Value);
        }

        var result = new List<long>();
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            result.Add(Convert.ToInt64(reader.GetValue(0)));
        }

        return result;
    }

    /// <summary>
    /// Names are tried in order, and the first property holding non-blank text wins. Non-string
    /// values use their raw JSON text, so the number 18.5 yields "18.5". TryGetProperty throws if
    /// the element is not a JSON object.
    /// </summary>
    private static string? JsonText(JsonElement element, params string[] names)
    {
        foreach (var name in names)
        {
            if (!element.TryGetProperty(name, out var value) || value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            {
                continue;
            }
            var text = value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString();
            if (!string.IsNullOrWhiteSpace(text))
            {
                return text.Trim();
            }
        }
        return null;
    }

    private static int? JsonInt(JsonElement element, params string[] names)
    {
        var text = JsonText(element, names);
        // Only plain integers parse: "7" gives 7, while "7.0" or "7,5" give null.
        return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null;
    }

    private static decimal? JsonDecimal(JsonElement element, params string[] names)
    {
        var text = JsonText(element, names);
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        // A comma becomes a dot, so "18,5" parses as 18.5. "1.234,56" becomes "1.234.56", fails,
        // and yields null.
        text = text.Replace(',', '.');
        return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : null;
    }

    private static long ComposeId(int cadastroBranch, int code)
    {
        // Joins the decimal digits of both numbers, so branch 3 and code 45 give 345.
        return long.Parse($"{cadastroBranch}{code}");
    }

    private static long? GetNullableInt64(NpgsqlDataReader reader, int ordinal)
    {
        // A NULL column gives null; any integral or numeric column value is widened to long.
        return reader.IsDBNull(ordinal) ? null : Convert.ToInt64(reader.GetValue(ordinal));
    }

    private static string? NormalizeUpper(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToUpperInvariant();
    }

    private static string? NormalizeIcmsOperationType(string? value)
    {
        var normalized = NormalizeUpper(value);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return null;
        }

        // Accents are removed and runs of spaces collapsed before matching. "Saída  de
        // Transferência" becomes "SAIDA DE TRANSFERENCIA" and maps to "A".
        var simplified = RemoveDiacritics(normalized);
        simplified = string.Join(" ", simplified.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        // An unrecognised single letter passes through as given. Longer unrecognised text gives
        // null.
        return simplified switch
        {
            "COMPRA" or "C" => "C",
            "ENTRADA" or "E" => "E",
            "VENDA" or "V" => "V",
            "SAIDA" or "S" => "S",
            "ENTRADA TRANSFERENCIA" or "TRANSFERENCIA ENTRADA" or "ENTRADA DE TRANSFERENCIA" or "T" => "T",
            "SAIDA PARA TRANSFERENCIA" or "SAIDA TRANSFERENCIA" or "TRANSFERENCIA SAIDA" or "SAIDA DE TRANSFERENCIA" or "A" => "A",
            "ENTRADA DEVOLUCAO" or "DEVOLUCAO ENTRADA" or "ENTRADA DE DEVOLUCAO" or "D" => "D",
            "SAIDA PARA DEVOLUCAO" or "SAIDA DEVOLUCAO" or "DEVOLUCAO SAIDA" or "SAIDA DE DEVOLUCAO" or "L" => "L",
            _ => normalized.Length == 1 ? normalized : null
        };
    }

    private static string? NormalizeIbsCbsDocumentType(string? value)
    {
        var normalized = NormalizeUpper(value);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return null;
        }

        // Hyphens, underscores, slashes and spaces are dropped, so "NFC-e" becomes "NFCE" and maps
        // to "CF", and "CT-e OS" becomes "CTEOS" and maps to "CO".
        var compacted = RemoveDiacritics(normalized)
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Replace("_", string.Empty, StringComparison.Ordinal)
            .Replace("/", string.Empty, StringComparison.Ordinal)
            .Replace(" ", string.Empty, StringComparison.Ordinal);
        return compacted switch
        {
            "CF" or "CFE" or "SAT" or "NFCE" or "NFCECF" => "CF",
            "SE" or "NFS" or "NFSE" or "SERVICO" or "SERVICOS" => "SE",
            "CT" or "CTE" => "CT",
            "CO" or "CTEOSOS" or "CTEOS" or "CTE0S" => "CO",
            _ => normalized.Length <= 2 ? normalized : null
        };
    }

    private static string RemoveDiacritics(string value)
    {
        // FormD splits "Ã" into "A" plus a combining tilde. The marks are dropped and FormC
        // recomposes the rest, so "TRANSFERÊNCIA" becomes "TRANSFERENCIA" and "Ç" becomes "C".
        var decomposed = value.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        foreach (var character in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
            {
                builder.Append(character);
            }
        }

        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    private static bool IsEmptyValue(object? value)
    {
        // Null, DBNull and whitespace-only strings count as empty; zero and other values do not.
        return value is null or DBNull || (value is string text && string.IsNullOrWhiteSpace(text));
    }

    private static string FriendlyColumnList(IEnumerable<string> columns)
    {
        // Column names match exactly and case-sensitively. Unknown names are shown as given.
        return string.Join(", ", columns.Select(column => column switch
        {
            "cfop" => "CFOP",
            "uf_origem" => "UF de origem",
            "uf_destino" => "UF de destino",
            "cst" => "CST",
            "csosn" => "CSOSN",
            "cst_ibs_cbs" => "CST IBS/CBS",
            "classtrib" => "classificacao tributaria IBS/CBS",
            "aliq_ibs_estadual" => "aliquota IBS estadual",
            "reducao_ibs_estadual" => "reducao IBS estadual",
            "aliq_ibs_municipal" => "aliquota IBS municipal",
            "reducao_ibs_municipal" => "reducao IBS municipal",
            "aliq_cbs" => "aliquota CBS",
            "reducao_cbs" => "reducao CBS",
            "tipo_documento" => "tipo de documento",
            "tipo" => "tipo",
            _ => column
        }));
    }

    private static string BuildMissingRequiredColumnsMessage(string table, IReadOnlyList<string> missingRequiredColumns, IReadOnlyDictionary<string, object?> values)
    {
        var columns = string.Join(", ", missingRequiredColumns.Select(column => table + "." + column));

        // An ICMS-by-UF row missing cfop gets a message that names only cfop, plus context, even
        // when other columns are also missing.
        if (string.Equals(table, "cal_icms_uf", StringComparison.OrdinalIgnoreCase)
            && missingRequiredColumns.Any(column => string.Equals(column, "cfop", StringComparison.OrdinalIgnoreCase)))
        {
            var context = new List<string>();
            AddContext(context, values, "tipo", "tipo");
            AddContext(context, values, "uf_origem", "UF origem");
            AddContext(context, values, "uf_destino", "UF destino");
            AddContext(context, values, "cst", "CST");
            AddContext(context, values, "csosn", "CSOSN");

            var contextText = context.Count == 0 ? string.Empty : " Contexto: " + string.Join(", ", context) + ".";
            return "Nao foi possivel cadastrar o detalhe de ICMS por UF: campo faltante " + table + ".cfop (CFOP do detalhe ICMS)."
                + contextText
                + " Configure a regra fiscal de CFOP para a operacao e CST correspondente; CSOSN recebido nao substitui CST.";
        }

        // Any table whose name starts with cal_ibs_cbs gets the IBS/CBS message, which lists every
        // missing column in both raw and friendly form.
        if (table.StartsWith("cal_ibs_cbs", StringComparison.OrdinalIgnoreCase))
        {
            var context = new List<string>();
            AddContext(context, values, "tipo", "tipo");
            AddContext(context, values, "tipo_documento", "documento");
            AddContext(context, values, "uf_origem", "UF origem");
            AddContext(context, values, "uf_destino", "UF destino");
            AddContext(context, values, "cst_ibs_cbs", "CST IBS/CBS");
            AddContext(context, values, "classtrib", "ClassTrib");

            var contextText = context.Count == 0 ? string.Empty : " Contexto: " + string.Join(", ", context) + ".";
            return "Nao foi possivel cadastrar a regra IBS/CBS: "
                + $"faltam campos obrigatorios ({columns}: {FriendlyColumnList(missingRequiredColumns)})."
                + contextText
                + " O retorno fiscal precisa trazer esses codigos ou o cadastro atual do produto precisa ter regra IBS/CBS valida para reaproveitar.";
        }

        return $"Nao foi possivel cadastrar em {table}: faltam campos obrigatorios do Gestores ({columns}: {FriendlyColumnList(missingRequiredColumns)}).";
    }

    private static void AddContext(List<string> context, IReadOnlyDictionary<string, object?> values, string key, string label)
    {
        // Absent or empty values are skipped. The others are rendered by interpolation in the
        // current culture, as in "UF origem=SP".
        if (!values.TryGetValue(key, out var value) || IsEmptyValue(value))
        {
            return;
        }

        context.Add($"{label}={value}");
    }

    private static string? OnlyDigits(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        // char.IsDigit accepts any Unicode decimal digit, not only ASCII. "5.102" becomes "5102",
        // and "abc" gives null.
        var digits = new string(value.Where(char.IsDigit).ToArray());
        return digits.Length == 0 ? null : digits;
    }

    private static string? NormalizeTaxCode(string? value, int size)
    {
        var digits = OnlyDigits(value);
        // Shorter codes are left-padded with zeros, so "60" with size 3 becomes "060". Longer ones
        // are not truncated, so "1234" stays "1234".
        return digits is null ? null : digits.PadLeft(size, '0');
    }

    private static decimal? NormalizePercent(decimal? value)
    {
        // A negative value throws the exception built by FiscalIntegrationMessages.Incomplete;
        // null is allowed through.
        if (value is < 0)
        {
            throw FiscalIntegrationMessages.Incomplete("valor tributário válido (foi informado um valor negativo)");
        }

        // Rounds to four decimals, with midpoints away from zero, so 0.12345 becomes 0.1235.
        return value is null ? null : Math.Round(value.Value, 4, MidpointRounding.AwayFromZero);
    }

    private static decimal DecimalOrZero(object? value)
    {
        // Null, DBNull and blank text all count as zero.
        if (IsEmptyValue(value))
        {
            return 0;
        }
        if (value is decimal d)
        {
            return Math.Round(d, 4, MidpointRounding.AwayFromZero);
        }
        // Non-decimal values go through ToString, which uses the current culture. The pt-BR
        // fallback below therefore also catches comma-formatted doubles.
        var text = value?.ToString();
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }
        // The invariant parse runs first with thousands separators disabled, so "18.5" gives 18.5.
        // "18,5" and "1.234,56" fail that parse and are read by pt-BR as 18.5 and 1234.56.
        if (decimal.TryParse(text, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var parsed)
            || decimal.TryParse(text, NumberStyles.Number, CultureInfo.GetCultureInfo("pt-BR"), out parsed))
        {
            return Math.Round(parsed, 4, MidpointRounding.AwayFromZero);
        }
        // Text that neither culture can parse becomes zero instead of throwing.
        return 0;
    }
}
