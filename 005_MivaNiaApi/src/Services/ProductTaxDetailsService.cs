/*
 * Looks up a product's tax setup in a branch and returns up to three rule summaries, for ICMS,
 * PIS/COFINS and IBS/CBS, as labelled display values. GetAsync validates its input, opens one
 * PostgreSQL connection and finds the product's three rule ids. For each id present, a per-tax
 * reader first checks the rule's status, then reads a description and condition rows serialized as
 * JSON. Those rows are parsed into case-insensitive dictionaries, and Values turns them into
 * display labels with percentages formatted for pt-BR. Every query reads the optional 'sit' column
 * through to_jsonb, so a table without that column still works and counts as active.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using MivaNia.Api.Models;
using Npgsql;
using NpgsqlTypes;

namespace MivaNia.Api.Services;

public sealed class ProductTaxDetailsService : IProductTaxDetailsService
{
    private const int MaxConditionsPerRule = 60;

    /// <summary>
    /// Returns an empty rule list, not an error, when the connection is not configured or the
    /// product is not found. Bad branch or code input throws ArgumentException.
    /// </summary>
    public async Task<ProductTaxDetailsDto> GetAsync(
        GestoresConnectionSettingsDto settings,
        string branchId,
        string productCode,
        CancellationToken cancellationToken)
    {
        settings = GestoresConnectionXmlSettings.Resolve(settings);

        if (!GestoresConnectionXmlSettings.IsConfigured(settings))
        {
            return new ProductTaxDetailsDto([]);
        }

        // Parsing is culture-invariant, and only positive integers pass, so "0", "-3" and "abc"
        // are all rejected.
        if (!int.TryParse(branchId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var branch) || branch <= 0)
        {
            throw new ArgumentException("Filial do produto invalida.");
        }

        // Surrounding spaces are removed before the checks, so " 123 " is queried as "123"; a null
        // code becomes null and is rejected.
        var normalizedProductCode = productCode?.Trim();
        if (string.IsNullOrWhiteSpace(normalizedProductCode) || normalizedProductCode.Length > MaxConditionsPerRule)
        {
            throw new ArgumentException("Codigo do produto invalido.");
        }

        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Gestores(settings));
        await connection.OpenAsync(cancellationToken);

        var product = await ReadProductTaxIdsAsync(connection, branch, normalizedProductCode, cancellationToken);
        if (product is null)
        {
            return new ProductTaxDetailsDto([]);
        }

        // Rules are added in a fixed order (ICMS, PIS/COFINS, IBS/CBS), and a null id simply
        // leaves that tax out of the result.
        var rules = new List<ProductTaxRuleDetailsDto>(3);
        if (product.IcmsId.HasValue)
        {
            rules.Add(await ReadIcmsAsync(connection, product.IcmsId.Value, cancellationToken));
        }

        if (product.PisCofinsId.HasValue)
        {
            rules.Add(await ReadPisCofinsAsync(connection, product.PisCofinsId.Value, cancellationToken));
        }

        if (product.IbsCbsId.HasValue)
        {
            rules.Add(await ReadIbsCbsAsync(connection, product.IbsCbsId.Value, cancellationToken));
        }

        return new ProductTaxDetailsDto(rules);
    }

    /// <summary>
    /// Holds the three nullable rule ids from the product row: id_calc_icms, id_figura (used for
    /// PIS/COFINS) and id_calc_ibs_cbs.
    /// </summary>
    private sealed record ProductTaxIds(long? IcmsId, long? PisCofinsId, long? IbsCbsId);

    /// <summary>
    /// Returns null when no live, active product matches. Rows with data_ex set are excluded, and a
    /// missing or blank 'sit' counts as 'A'.
    /// </summary>
    private static async Task<ProductTaxIds?> ReadProductTaxIdsAsync(
        NpgsqlConnection connection,
        int branchId,
        string productCode,
        CancellationToken cancellationToken)
    {
        // The code is compared as text, so numeric and character cod_produto columns both match.
        // If several rows match, the lowest id_produto is used.
        const string sql = """
            select p.id_calc_icms, p.id_figura, p.id_calc_ibs_cbs
            from est_produto p
            where p.cod_filial = @branch_id
              and p.cod_produto::text = @product_code
              and p.data_ex is null
              and coalesce(upper(nullif(trim(to_jsonb(p)->>'sit'), '')), 'A') = 'A'
            order by p.id_produto
            limit 1;
            """;

        await using var command = new NpgsqlCommand(sql, connection) { CommandTimeout = 15 };
        command.Parameters.Add("branch_id", NpgsqlDbType.Integer).Value = branchId;
        command.Parameters.Add("product_code", NpgsqlDbType.Varchar).Value = productCode;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            return null;
        }

        long? icms = reader.IsDBNull(0) ? null : reader.GetInt64(0);
        long? pisCofins = reader.IsDBNull(1) ? null : reader.GetInt64(1);
        long? ibsCbs = reader.IsDBNull(2) ? null : reader.GetInt64(2);
        return new ProductTaxIds(icms, pisCofins, ibsCbs);
    }

    /// <summary>
    /// Returns the status-only result early when the rule is missing, deleted or inactive.
    /// Otherwise it reads up to 60 active per-state rows, ordered by id_calc_uf, as conditions.
    /// </summary>
    private static async Task<ProductTaxRuleDetailsDto> ReadIcmsAsync(NpgsqlConnection connection, long taxId, CancellationToken cancellationToken)
    {
        var unavailable = await ReadUnavailableRuleAsync(connection, "ICMS", taxId, cancellationToken);
        if (unavailable is not null)
        {
            return unavailable;
        }

        const string descriptionSql = """
            select coalesce(nullif(trim(desc_calc_icms), ''), id_calc_icms::text)
            from cal_icms
            where id_calc_icms = @tax_id
              and coalesce(upper(nullif(trim(to_jsonb(cal_icms)->>'sit'), '')), 'A') = 'A'
            limit 1;
            """;

        const string conditionsSql = """
            select to_jsonb(uf)::text
            from cal_icms_uf uf
            where uf.id_calc_icms = @tax_id
              and coalesce(upper(nullif(trim(to_jsonb(uf)->>'sit'), '')), 'A') = 'A'
            order by uf.id_calc_uf
            limit @max_conditions;
            """;

        // The description falls back to the id text when desc_calc_icms is blank, or when no
        // active row is returned.
        var description = await ReadDescriptionAsync(connection, descriptionSql, taxId, cancellationToken);
        var rows = await ReadJsonRowsAsync(connection, conditionsSql, taxId, cancellationToken);
        var conditions = rows.Select(row => new ProductTaxConditionDetailsDto(
            BuildIcmsScope(row),
            Values(row,
            [
                ("CST", "cst"),
                ("CSOSN", "csosn"),
                ("Alíquota ICMS", "aliq_icms"),
                ("Redução da base", "aliq_reducao"),
                ("Alíquota ICMS-ST", "aliq_icms_st"),
                ("Redução ST", "st_reducao"),
                ("FCP", "pfcp"),
                ("MVA", "mva"),
                ("Benefício fiscal", "cbenef"),
                ("ICMS diferido", "aliq_icms_diferido"),
                ("ICMS monofásico", "aliq_icms_monofasico"),
                ("Crédito presumido", "ccredpresumido"),
                ("Percentual crédito presumido", "pcredpresumido"),
                ("Modalidade da base", "modbc"),
                ("ICMS desonerado", "calcular_icms_desonerado")
            ]))).ToArray();

        return new ProductTaxRuleDetailsDto(
            "ICMS",
            description,
            conditions,
            "active");
    }

    /// <summary>
    /// A PIS/COFINS rule has no condition table here. Its single fis_figura row is both the one
    /// condition, scoped "Regra vigente", and the source of the description.
    /// </summary>
    private static async Task<ProductTaxRuleDetailsDto> ReadPisCofinsAsync(NpgsqlConnection connection, long taxId, CancellationToken cancellationToken)
    {
        var unavailable = await ReadUnavailableRuleAsync(connection, "PIS/COFINS", taxId, cancellationToken);
        if (unavailable is not null)
        {
            return unavailable;
        }

        const string figureSql = """
            select to_jsonb(figura)::text
            from fis_figura figura
            where figura.id_figura = @tax_id
              and coalesce(upper(nullif(trim(to_jsonb(figura)->>'sit'), '')), 'A') = 'A'
            limit 1;
            """;

        var rows = await ReadJsonRowsAsync(connection, figureSql, taxId, cancellationToken);
        var conditions = rows.Select(row => new ProductTaxConditionDetailsDto("Regra vigente", Values(row,
        [
            ("CST de venda", "cst_venda"),
            ("CST de entrada", "cst_compra_j"),
            ("Alíquota PIS", "aliq_pis"),
            ("Alíquota COFINS", "aliq_cofins"),
            ("Natureza da receita", "nat_rec")
        ]))).ToArray();

        // When no active row was read, FirstOrDefault gives null, Text returns null, and the id
        // becomes the description.
        var description = Text(rows.FirstOrDefault(), "desc_figura") ?? taxId.ToString(CultureInfo.InvariantCulture);
        return new ProductTaxRuleDetailsDto("PIS/COFINS", description, conditions, "active");
    }

    /// <summary>
    /// IBS/CBS conditions come from two tables, and each row is tagged 'NF-e' or 'NFC-e' so the
    /// scope can show which document it belongs to.
    /// </summary>
    private static async Task<ProductTaxRuleDetailsDto> ReadIbsCbsAsync(NpgsqlConnection connection, long taxId, CancellationToken cancellationToken)
    {
        var unavailable = await ReadUnavailableRuleAsync(connection, "IBS/CBS", taxId, cancellationToken);
        if (unavailable is not null)
        {
            return unavailable;
        }

        const string descriptionSql = """
            select coalesce(nullif(trim(desc_calc_ibs_cbs), ''), id_calc_ibs_cbs::text)
            from cal_ibs_cbs
            where id_calc_ibs_cbs = @tax_id
              and coalesce(upper(nullif(trim(to_jsonb(cal_ibs_cbs)->>'sit'), '')), 'A') = 'A'
            limit 1;
            """;

        // The LIMIT after UNION ALL caps the combined NF-e and NFC-e rows, not each table
        // separately.
        const string conditionsSql = """
            select 'NF-e' as source, to_jsonb(nfe)::text as payload
            from cal_ibs_cbs_nfe nfe
            where nfe.id_calc_ibs_cbs = @tax_id
              and coalesce(upper(nullif(trim(to_jsonb(nfe)->>'sit'), '')), 'A') = 'A'
            union all
            select 'NFC-e' as source, to_jsonb(nfce)::text as payload
            from cal_ibs_cbs_nfce nfce
            where nfce.id_calc_ibs_cbs = @tax_id
              and coalesce(upper(nullif(trim(to_jsonb(nfce)->>'sit'), '')), 'A') = 'A'
            limit @max_conditions;
            """;

        var description = await ReadDescriptionAsync(connection, descriptionSql, taxId, cancellationToken);
        var taggedRows = await ReadSourcedJsonRowsAsync(connection, conditionsSql, taxId, cancellationToken, payloadColumn: 1);
        var conditions = taggedRows.Select(row => new ProductTaxConditionDetailsDto(
            BuildIbsCbsScope(row.Source, row.Values),
            Values(row.Values,
            [
                ("CST IBS/CBS", "cst_ibs_cbs"),
                ("Classificação tributária", "classtrib"),
                ("Alíquota IBS estadual", "aliq_ibs_estadual"),
                ("Redução IBS estadual", "reducao_ibs_estadual"),
                ("Alíquota IBS municipal", "aliq_ibs_municipal"),
                ("Redução IBS municipal", "reducao_ibs_municipal"),
                ("Alíquota CBS", "aliq_cbs"),
                ("Redução CBS", "reducao_cbs"),
                ("Alíquota efetiva IBS estadual", "paliqefetregibsuf"),
                ("Alíquota efetiva IBS municipal", "paliqefetregibsmun"),
                ("Alíquota efetiva CBS", "paliqefetregcbs"),
                ("CST do regime específico", "cstreg"),
                ("Classificação do regime específico", "cclasstribreg")
            ]))).ToArray();

        return new ProductTaxRuleDetailsDto(
            "IBS/CBS",
            description,
            conditions,
            "active");
    }

    /// <summary>
    /// Returns null only when the rule exists and its 'sit' is 'A' (blank or absent counts as 'A').
    /// With no row, the result is "missing" with the id as description. 'E' gives "deleted", and
    /// any other status gives "inactive". Example: a sit of " e " is trimmed and uppercased to 'E',
    /// so it gives "deleted".
    /// </summary>
    private static async Task<ProductTaxRuleDetailsDto?> ReadUnavailableRuleAsync(
        NpgsqlConnection connection,
        string taxType,
        long taxId,
        CancellationToken cancellationToken)
    {
        // The interpolated SQL below only uses names from this fixed mapping; any other taxType
        // throws before a query is built.
        var (table, idColumn, descriptionColumn) = taxType switch
        {
            "ICMS" => ("cal_icms", "id_calc_icms", "desc_calc_icms"),
            "PIS/COFINS" => ("fis_figura", "id_figura", "desc_figura"),
            "IBS/CBS" => ("cal_ibs_cbs", "id_calc_ibs_cbs", "desc_calc_ibs_cbs"),
            _ => throw new ArgumentException("Tipo tributário inválido.")
        };

        // Unlike the detail queries, this one does not filter on 'sit', so inactive and deleted
        // rows are still found and reported.
        var sql = $"select coalesce(nullif(trim({descriptionColumn}), ''), {idColumn}::text), coalesce(upper(nullif(trim(to_jsonb(t)->>'sit'), '')), 'A') from {table} t where {idColumn} = @tax_id limit 1";
        await using var command = new NpgsqlCommand(sql, connection) { CommandTimeout = 15 };
        command.Parameters.Add("tax_id", NpgsqlDbType.Bigint).Value = taxId;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            return new ProductTaxRuleDetailsDto(taxType, taxId.ToString(CultureInfo.InvariantCulture), [], "missing");
        }

        var status = reader.GetString(1);
        return status == "A"
            ? null
            : new ProductTaxRuleDetailsDto(taxType, reader.GetString(0), [], status == "E" ? "deleted" : "inactive");
    }

    /// <summary>
    /// Runs a single-value description query and falls back to the id as text when no row comes
    /// back.
    /// </summary>
    private static async Task<string> ReadDescriptionAsync(NpgsqlConnection connection, string sql, long taxId, CancellationToken cancellationToken)
    {
        await using var command = new NpgsqlCommand(sql, connection) { CommandTimeout = 15 };
        command.Parameters.Add("tax_id", NpgsqlDbType.Bigint).Value = taxId;
        var value = await command.ExecuteScalarAsync(cancellationToken);
        return value?.ToString()?.Trim() ?? taxId.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Used for queries whose only column is the JSON payload, so every Source is empty and only
    /// the dictionaries are returned.
    /// </summary>
    private static async Task<IReadOnlyList<Dictionary<string, string?>>> ReadJsonRowsAsync(
        NpgsqlConnection connection,
        string sql,
        long taxId,
        CancellationToken cancellationToken)
    {
        var rows = await ReadSourcedJsonRowsAsync(connection, sql, taxId, cancellationToken, payloadColumn: 0);
        return rows.Select(row => row.Values).ToArray();
    }

    /// <summary>
    /// Pairs a row's parsed JSON columns with the label of the table it came from ('NF-e', 'NFC-e',
    /// or empty).
    /// </summary>
    private sealed record SourcedTaxRow(string Source, Dictionary<string, string?> Values);

    /// <summary>
    /// Reads the payload from column payloadColumn and, when that is 1, the source label from
    /// column 0. Blank or null payloads are skipped, so the list can be shorter than the row count.
    /// </summary>
    private static async Task<IReadOnlyList<SourcedTaxRow>> ReadSourcedJsonRowsAsync(
        NpgsqlConnection connection,
        string sql,
        long taxId,
        CancellationToken cancellationToken,
        int payloadColumn = 1)
    {
        await using var command = new NpgsqlCommand(sql, connection) { CommandTimeout = 15 };
        command.Parameters.Add("tax_id", NpgsqlDbType.Bigint).Value = taxId;
        // Added to every command, including the PIS/COFINS query, which has no @max_conditions
        // placeholder.
        command.Parameters.Add("max_conditions", NpgsqlDbType.Integer).Value = MaxConditionsPerRule;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var rows = new List<SourcedTaxRow>();
        while (await reader.ReadAsync(cancellationToken))
        {
            var payload = reader.IsDBNull(payloadColumn) ? null : reader.GetString(payloadColumn);
            if (!string.IsNullOrWhiteSpace(payload))
            {
                var source = payloadColumn == 0 || reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                rows.Add(new SourcedTaxRow(source, ParseValues(payload)));
            }
        }

        return rows;
    }

    /// <summary>
    /// Turns a JSON object into a case-insensitive map. JSON nulls are dropped, strings are
    /// trimmed, and other values keep their raw text, so 18.5 becomes "18.5" and true becomes
    /// "true". Because of the case-insensitive comparer, two keys differing only in case would make
    /// ToDictionary throw.
    /// </summary>
    private static Dictionary<string, string?> ParseValues(string payload)
    {
        using var document = JsonDocument.Parse(payload);
        return document.RootElement
            .EnumerateObject()
            .Where(property => property.Value.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined)
            .ToDictionary(
                property => property.Name,
                property => property.Value.ValueKind == JsonValueKind.String
                    ? property.Value.GetString()?.Trim() ?? string.Empty
                    : property.Value.GetRawText(),
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps each (Label, Key) pair to a display value and leaves out blank fields, so a condition
    /// only shows the columns that have data. Percentage keys are reformatted; for example,
    /// aliq_icms "18.5" is shown as "18,5%".
    /// </summary>
    private static IReadOnlyDictionary<string, string> Values(
        IReadOnlyDictionary<string, string?> row,
        IReadOnlyList<(string Label, string Key)> fields)
    {
        var values = new Dictionary<string, string>();
        foreach (var field in fields)
        {
            var raw = Text(row, field.Key);
            if (string.IsNullOrWhiteSpace(raw) && field.Key.Equals("aliq_reducao", StringComparison.OrdinalIgnoreCase))
            {
                // Backward compatibility for installations that have not yet applied the
                // explicit ICMS normal reduction column migration.
                raw = Text(row, "reducao");
            }
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            // The check uses the requested key, so a value taken from the "reducao" fallback is
            // still formatted as a percentage under "Redução da base".
            values[field.Label] = IsPercentage(field.Key) ? FormatPercentage(raw) : raw;
        }

        return values;
    }

    /// <summary>
    /// Joins the non-blank origin state, destination state, type and CFOP with " · ". Example: SP,
    /// RJ, no type and cfop 5102 give "SP · RJ · CFOP 5102". With all four blank, the result is
    /// "Condição da regra".
    /// </summary>
    private static string BuildIcmsScope(IReadOnlyDictionary<string, string?> row)
    {
        var items = new[]
        {
            Text(row, "uf_origem"), Text(row, "uf_destino"), Text(row, "tipo"),
            Text(row, "cfop") is { Length: > 0 } cfop ? "CFOP " + cfop : null
        };
        return string.Join(" · ", items.Where(value => !string.IsNullOrWhiteSpace(value)).DefaultIfEmpty("Condição da regra"));
    }

    /// <summary>
    /// Same as the ICMS scope, but it starts with the source tag and adds tipo_documento, so a row
    /// can read "NF-e · SP · RJ".
    /// </summary>
    private static string BuildIbsCbsScope(string source, IReadOnlyDictionary<string, string?> row)
    {
        var items = new[] { source, Text(row, "uf_origem"), Text(row, "uf_destino"), Text(row, "tipo"), Text(row, "tipo_documento") };
        return string.Join(" · ", items.Where(value => !string.IsNullOrWhiteSpace(value)).DefaultIfEmpty("Condição da regra"));
    }

    /// <summary>
    /// Returns the trimmed value, or null when the map is null, the key is absent or the value is
    /// blank; callers rely on null meaning "nothing to show".
    /// </summary>
    private static string? Text(IReadOnlyDictionary<string, string?>? values, string key)
    {
        return values?.TryGetValue(key, out var value) == true && !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : null;
    }

    /// <summary>
    /// Prefix checks ignore case, but the exact names listed are matched case-sensitively.
    /// st_reducao is listed separately because it does not start with "reducao".
    /// </summary>
    private static bool IsPercentage(string key) =>
        key.StartsWith("aliq_", StringComparison.OrdinalIgnoreCase) ||
        key.StartsWith("reducao", StringComparison.OrdinalIgnoreCase) ||
        key.StartsWith("paliq", StringComparison.OrdinalIgnoreCase) ||
        key is "pfcp" or "mva" or "st_reducao" or "pcredpresumido";

    /// <summary>
    /// Tries invariant parsing first without thousands separators, so "1,5" is not read as 15. When
    /// that fails, pt-BR parsing reads "1,5" as 1.5 and "1.234,5" as 1234.5. The number is printed
    /// in pt-BR with at most four decimals and no grouping, so "12.0000" gives "12%" and "1.234,5"
    /// gives "1234,5%".
    /// </summary>
    private static string FormatPercentage(string raw)
    {
        if (decimal.TryParse(raw, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var invariant) ||
            decimal.TryParse(raw, NumberStyles.Number, CultureInfo.GetCultureInfo("pt-BR"), out invariant))
        {
            return invariant.ToString("0.####", CultureInfo.GetCultureInfo("pt-BR")) + "%";
        }

        // Text that cannot be parsed is kept and gets a "%" suffix unless it already ends with
        // one, so "18%" stays "18%".
        return raw.EndsWith('%') ? raw : raw + "%";
    }
}
