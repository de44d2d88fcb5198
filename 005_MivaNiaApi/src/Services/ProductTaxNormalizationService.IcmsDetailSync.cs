/*
 * Updates existing ICMS detail rows for one calculation and branch, one method for cal_icms_uf and
 * one for calc_icms_ecf. Each method builds its SET list from the incoming values whose keys exist
 * in the table schema, leaving out identity, key and audit columns. It then appends the alteration
 * audit columns, filled with today's date, the current time and the integration user. Rows are
 * matched on their key columns, with stored and incoming values normalized, and only rows whose
 * sit is blank, missing or 'A' are changed. Both run inside the caller's connection and
 * transaction.
 */
using Npgsql;
using System.Data;
using System.Text.Json;

namespace MivaNia.Api.Services;

public sealed partial class ProductTaxNormalizationService : IProductTaxNormalizationService
{
    private enum IcmsOperationDirection
    {
        Incoming,
        Outgoing
    }

    /// <summary>
    /// Returns the number of rows the UPDATE affected. That is 0 when nothing matched, and it can
    /// exceed 1 if several active rows share the same key values.
    /// </summary>
    private static async Task<int> SyncIcmsDetailRowAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long calcId,
        int cadastroBranch,
        Dictionary<string, object> detailValues,
        TableSchema detailSchema,
        CancellationToken cancellationToken)
    {
        // The key columns (tipo, uf_origem, uf_destino, cfop) are WHERE criteria, so they are
        // never rewritten. Keeping them out of SET also stops their parameter names from clashing
        // with the SET parameters of the same name.
        var skipUpdateColumns = new HashSet<string>(new[]
        {
            "id_calc_uf",
            "cod_calc_uf",
            "id_calc_icms",
            "cod_filial",
            "tipo",
            "uf_origem",
            "uf_destino",
            "cfop",
            "sit",
            "data_in",
            "hora_in",
            "use_in",
            "data_al",
            "hora_al",
            "use_al"
        }, StringComparer.OrdinalIgnoreCase);

        // Keys are compared case-insensitively, so "CFOP" and "cfop" count as the same key, and
        // the first spelling seen is the one used as both column and parameter name.
        var updateColumns = detailValues.Keys
            .Where(key => detailSchema.HasColumn(key) && !skipUpdateColumns.Contains(key))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The audit columns are added here, after the skip filter has removed any incoming version
        // of them. Each is therefore set exactly once with generated values, and an update still
        // runs when only these columns are present.
        if (detailSchema.HasColumn("data_al"))
        {
            updateColumns.Add("data_al");
        }

        if (detailSchema.HasColumn("hora_al"))
        {
            updateColumns.Add("hora_al");
        }

        if (detailSchema.HasColumn("use_al"))
        {
            updateColumns.Add("use_al");
        }

        // This is reached only when no data column survived the filter and the schema has none of
        // the three audit columns.
        if (updateColumns.Count == 0)
        {
            return 0;
        }

        var setClause = updateColumns
            .Select(column => $"{column} = @{column}")
            .ToList();

        // Reading sit through to_jsonb(row)->>'sit' does not fail when the table has no sit
        // column. In that case the value is null, coalesce turns it into 'A', and the row counts
        // as active.
        var updateSql = $@"update cal_icms_uf
set {string.Join(", ", setClause)}
where id_calc_icms = @id_calc_icms
  and cod_filial = @cod_filial
  and coalesce(upper(nullif(trim(to_jsonb(cal_icms_uf)->>'sit'), '')), 'A') = 'A'
  and {IcmsOperationTypeSql("tipo")} = @tipo
  and coalesce(trim(upper(uf_origem::text)), '') = @uf_origem
  and coalesce(trim(upper(uf_destino::text)), '') = @uf_destino
  and coalesce(regexp_replace(cfop::text, '[^0-9]', '', 'g'), '') = @cfop;";

        await using var command = new NpgsqlCommand(updateSql, connection, transaction);
        command.Parameters.Add("id_calc_icms", NpgsqlTypes.NpgsqlDbType.Bigint).Value = calcId;
        command.Parameters.Add("cod_filial", NpgsqlTypes.NpgsqlDbType.Integer).Value = cadastroBranch;
        // A missing or null incoming key becomes an empty string. This matches stored nulls, which
        // the WHERE clause coalesces to ''.
        command.Parameters.Add("tipo", NpgsqlTypes.NpgsqlDbType.Text).Value = NormalizeIcmsOperationType(detailValues.GetValueOrDefault("tipo")?.ToString()) ?? string.Empty;
        command.Parameters.Add("uf_origem", NpgsqlTypes.NpgsqlDbType.Text).Value = NormalizeUpper(detailValues.GetValueOrDefault("uf_origem")?.ToString()) ?? string.Empty;
        command.Parameters.Add("uf_destino", NpgsqlTypes.NpgsqlDbType.Text).Value = NormalizeUpper(detailValues.GetValueOrDefault("uf_destino")?.ToString()) ?? string.Empty;
        // The stored cfop is also reduced to digits, so a row holding '5.102' matches an incoming
        // value whose digits are 5102.
        command.Parameters.Add("cfop", NpgsqlTypes.NpgsqlDbType.Text).Value = OnlyDigits(detailValues.GetValueOrDefault("cfop")?.ToString()) ?? string.Empty;

        foreach (var column in updateColumns)
        {
            object? updateValue;
            // These case labels are lowercase literals. They match because the audit columns were
            // appended as lowercase literals and any incoming variants were already skipped.
            switch (column)
            {
                case "data_al":
                    updateValue = DateTime.Today;
                    break;
                case "hora_al":
                    updateValue = GestoresCurrentTime();
                    break;
                case "use_al":
                    updateValue = IntegrationUser;
                    break;
                default:
                    updateValue = detailValues.GetValueOrDefault(column);
                    break;
            }

            // A null value is sent as DBNull, which writes SQL NULL.
            command.Parameters.AddWithValue(column, updateValue ?? DBNull.Value);
        }

        return await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// This works the same way as SyncIcmsDetailRowAsync, but for calc_icms_ecf. Here the match is
    /// on st, uf_origem, cfop, cst and csosn, and there is no destination state.
    /// </summary>
    private static async Task<int> SyncIcmsStDetailRowAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long calcId,
        int cadastroBranch,
        Dictionary<string, object> detailValues,
        TableSchema detailSchema,
        CancellationToken cancellationToken)
    {
        // st, cfop, cst and csosn are matching keys here, so they are skipped for the same
        // parameter-name and key-preservation reasons.
        var skipUpdateColumns = new HashSet<string>(new[]
        {
            "id_calc_ecf",
            "cod_calc_ecf",
            "id_calc_icms",
            "cod_filial",
            "st",
            "uf_origem",
            "cfop",
            "cst",
            "csosn",
            "sit",
            "data_in",
            "hora_in",
            "use_in",
            "data_al",
            "hora_al",
            "use_al"
        }, StringComparer.OrdinalIgnoreCase);

        var updateColumns = detailValues.Keys
            .Where(key => detailSchema.HasColumn(key) && !skipUpdateColumns.Contains(key))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (detailSchema.HasColumn("data_al"))
        {
            updateColumns.Add("data_al");
        }

        if (detailSchema.HasColumn("hora_al"))
        {
            updateColumns.Add("hora_al");
        }

        if (detailSchema.HasColumn("use_al"))
        {
            updateColumns.Add("use_al");
        }

        if (updateColumns.Count == 0)
        {
            return 0;
        }

        var setClause = updateColumns
            .Select(column => $"{column} = @{column}")
            .ToList();

        // cst and csosn are compared as digits only on the stored side, in the same way as cfop.
        var updateSql = $@"update calc_icms_ecf
set {string.Join(", ", setClause)}
where id_calc_icms = @id_calc_icms
  and cod_filial = @cod_filial
  and coalesce(upper(nullif(trim(to_jsonb(calc_icms_ecf)->>'sit'), '')), 'A') = 'A'
  and coalesce(trim(upper(st::text)), '') = @st
  and coalesce(trim(upper(uf_origem::text)), '') = @uf_origem
  and coalesce(regexp_replace(cfop::text, '[^0-9]', '', 'g'), '') = @cfop
  and coalesce(regexp_replace(cst::text, '[^0-9]', '', 'g'), '') = @cst
  and coalesce(regexp_replace(csosn::text, '[^0-9]', '', 'g'), '') = @csosn;";

        await using var command = new NpgsqlCommand(updateSql, connection, transaction);
        command.Parameters.Add("id_calc_icms", NpgsqlTypes.NpgsqlDbType.Bigint).Value = calcId;
        command.Parameters.Add("cod_filial", NpgsqlTypes.NpgsqlDbType.Integer).Value = cadastroBranch;
        command.Parameters.Add("st", NpgsqlTypes.NpgsqlDbType.Text).Value = NormalizeUpper(detailValues.GetValueOrDefault("st")?.ToString()) ?? string.Empty;
        command.Parameters.Add("uf_origem", NpgsqlTypes.NpgsqlDbType.Text).Value = NormalizeUpper(detailValues.GetValueOrDefault("uf_origem")?.ToString()) ?? string.Empty;
        command.Parameters.Add("cfop", NpgsqlTypes.NpgsqlDbType.Text).Value = OnlyDigits(detailValues.GetValueOrDefault("cfop")?.ToString()) ?? string.Empty;
        // Both tax codes pass through NormalizeTaxCode with 3 as its second argument before
        // comparison, and an empty result matches stored nulls.
        command.Parameters.Add("cst", NpgsqlTypes.NpgsqlDbType.Text).Value = NormalizeTaxCode(detailValues.GetValueOrDefault("cst")?.ToString(), 3) ?? string.Empty;
        command.Parameters.Add("csosn", NpgsqlTypes.NpgsqlDbType.Text).Value = NormalizeTaxCode(detailValues.GetValueOrDefault("csosn")?.ToString(), 3) ?? string.Empty;

        foreach (var column in updateColumns)
        {
            object? updateValue;
            switch (column)
            {
                case "data_al":
                    updateValue = DateTime.Today;
                    break;
                case "hora_al":
                    updateValue = GestoresCurrentTime();
                    break;
                case "use_al":
                    updateValue = IntegrationUser;
                    break;
                default:
                    updateValue = detailValues.GetValueOrDefault(column);
                    break;
            }

            // Update values go through AddWithValue, so their database type is inferred from the
            // .NET value instead of being fixed as it is for the key parameters.
            command.Parameters.AddWithValue(column, updateValue ?? DBNull.Value);
        }

        return await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
