/*
 * Reads pending MixFiscal product returns, writes approved NCM, CEST and LC 224 values to a
 * product in the Gestores database, and logs each change to the support database. Pending rows are
 * read in two passes: ReadPendingGroupsAsync picks up to 150 distinct branch, product and scenario
 * groups in arrival order, then ReadPendingRecordsAsync loads every eligible row for those groups.
 * ApplyDirectProductFieldsAsync runs the lookup, updates, readback and audit outbox write in one
 * transaction on one connection. Tax counters are recorded only after that transaction commits.
 * ResolveBranch merges branch metadata from the monitor list and the connection settings.
 */
using System.Globalization;
using System.Text.Json;
using MivaNia.Api.Models;
using Npgsql;

namespace MivaNia.Api.Services;

public sealed partial class ProductReturnApplicationService : IProductReturnApplicationService
{
    /// <summary>
    /// Returns null only when the id is in neither list. Otherwise each field takes the monitor
    /// value, then the settings value, then a default. For example, a blank monitor name with
    /// settings name "Loja" gives "Loja", and two blank names for branch 7 give "Filial 7".
    /// </summary>
    private static BranchInfo ResolveBranch(
        IntegrationSettingsDto settings,
        IReadOnlyList<BranchMonitorDto> branches,
        string branchId)
    {
        var monitorBranch = branches.FirstOrDefault(branch => branch.Id == branchId);
        var connectionBranch = settings.Branches.FirstOrDefault(branch => branch.BranchId == branchId);
        if (monitorBranch is null && connectionBranch is null)
        {
            return null;
        }

        return new BranchInfo(
            branchId,
            FirstNotBlank(monitorBranch?.Name, connectionBranch?.BranchName, $"Filial {branchId}"),
            FirstNotBlank(monitorBranch?.Cnpj, connectionBranch?.Cnpj, string.Empty),
            FirstNotBlank(monitorBranch?.Uf, connectionBranch?.Uf, string.Empty));
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed. Callers put their fallback
    /// last, so if every value is blank the result is an empty string.
    /// </summary>
    private static string FirstNotBlank(params string[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    }

    private async Task<IReadOnlyList<string>> ApplyDirectProductFieldsAsync(
        GestoresConnectionSettingsDto settings,
        ProductTaxNormalizationRequestDto request,
        BranchInfo branch,
        string ncm,
        string cest,
        string lc224Flag,
        CancellationToken cancellationToken)
    {
        // Keys are fixed column names and are also put into the SQL text below. Blank inputs are
        // left out, so a blank argument never clears a column.
        var updates = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(ncm)) updates["ncm"] = ncm;
        if (!string.IsNullOrWhiteSpace(cest)) updates["cest"] = cest;
        if (!string.IsNullOrWhiteSpace(lc224Flag)) updates["participa_lei_224_2025"] = lc224Flag;
        // With nothing to write, this returns before opening a connection.
        if (updates.Count == 0) return [];

        await using var connection = new NpgsqlConnection(BuildConnectionString(settings, settings.Database));
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        // The product is looked up under the cadastro branch, which can differ from the
        // operational branch in the request.
        var cadastroBranch = await ResolveCadastroBranchAsync(connection, transaction, request.CodFilialOperacional, cancellationToken);
        var product = await LoadProductForUpdateAsync(connection, transaction, cadastroBranch, request.CodProduto, cancellationToken);
        // A null ExpectedEan skips this check. A blank value, or a barcode that differs after
        // normalization, throws before any write, and the transaction is left uncommitted.
        if (request.ExpectedEan is not null &&
            (string.IsNullOrWhiteSpace(request.ExpectedEan) ||
             CatalogManifest.NormalizeBarcode(product.Ean) != CatalogManifest.NormalizeBarcode(request.ExpectedEan)))
            throw FiscalIntegrationMessages.Identity();
        // Target columns must exist or the call fails. The alteration-stamp columns below are
        // optional and set only when present.
        var columns = await ReadColumnsAsync(connection, transaction, "est_produto", cancellationToken);
        var changed = new List<ProductFieldChange>();
        foreach (var (fieldName, newValue) in updates)
        {
            if (!columns.Contains(fieldName)) throw new InvalidOperationException($"A coluna est_produto.{fieldName} nao existe no Gestores.");
            // The old value comes from the row loaded under lock. The default arm cannot be
            // reached, because the keys are limited to the three names above.
            var oldValue = fieldName.ToLowerInvariant() switch
            { "ncm" => product.Ncm, "cest" => product.Cest, "participa_lei_224_2025" => product.Lc224Flag, _ => string.Empty };
            // Values equal after normalization, ignoring case, are not written and not reported as
            // changed, but the readback loop still checks them.
            if (string.Equals(NormalizeComparable(oldValue), NormalizeComparable(newValue), StringComparison.OrdinalIgnoreCase)) continue;
            var sets = new List<string> { $"{fieldName} = @new_value" };
            if (columns.Contains("data_al")) sets.Add("data_al = current_date");
            if (columns.Contains("hora_al")) sets.Add("hora_al = current_time(0)");
            if (columns.Contains("use_al")) sets.Add("use_al = @user_name");
            await using var command = new NpgsqlCommand($"""
update est_produto
set {string.Join(", ", sets)}
where id_produto = @id_produto;
""", connection, transaction);
            command.Parameters.AddWithValue("new_value", newValue ?? string.Empty);
            command.Parameters.AddWithValue("user_name", request.UserName ?? IntegrationUser);
            command.Parameters.AddWithValue("id_produto", product.IdProduto);
            await command.ExecuteNonQueryAsync(cancellationToken);
            // ProductFieldChange receives oldValue with the null-forgiving operator, so a null
            // column value is passed on as null.
            changed.Add(new ProductFieldChange(fieldName, oldValue!, newValue ?? string.Empty));
        }
        // Reads back every requested field, not only the changed ones, inside the same
        // transaction. A mismatch throws before commit, so none of the updates persist.
        foreach (var (fieldName, expectedValue) in updates)
        {
            await using var verification = new NpgsqlCommand($"select {fieldName}::text from est_produto where id_produto=@id", connection, transaction);
            verification.Parameters.AddWithValue("id", product.IdProduto);
            var value = (await verification.ExecuteScalarAsync(cancellationToken))?.ToString();
            if (!string.Equals(NormalizeComparable(value), NormalizeComparable(expectedValue), StringComparison.OrdinalIgnoreCase))
                throw new FiscalIntegrationFailure(
                    "gestores",
                    "readback_mismatch",
                    "A conferência após a gravação não confirmou NCM/CEST. Esta transação foi desfeita; o item permanece pendente.",
                    false);
        }
        // The outbox entry is written in the same transaction, so it commits or is discarded
        // together with the updates. It is skipped when nothing changed.
        if (changed.Count > 0)
            await FiscalAuditOutbox.StoreAsync(
                connection,
                transaction,
                product.IdProduto,
                request.CodFilialOperacional,
                new
                {
                    productCode = product.CodProduto,
                    request.ExpectedEan,
                    roundId = request.AuditRoundId,
                    Before = new { product.Ncm, product.Cest, product.Lc224Flag },
                    changes = changed
                },
                cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        // Runs after commit and outside the transaction, so a failure here leaves the product
        // updates in place. A missing round id is sent as an empty string.
        if (changed.Count > 0)
            await _taxCounters.RecordAsync(
                settings,
                request.CodFilialOperacional.ToString(CultureInfo.InvariantCulture),
                request.AuditRoundId ?? string.Empty,
                changed.Select(change => new ProductTaxCounterChange(product.CodProduto, change.FieldName, change.OldValue, change.NewValue)).ToArray(),
                cancellationToken);
        // Returns only the fields actually written, in dictionary enumeration order, or an empty
        // array when every value already matched.
        return changed.Select(change => change.FieldName).ToArray();
    }

    /// <summary>
    /// Explains why a return cannot be applied. It checks the lowest id_produto row in the cadastro
    /// branch in this order: deleted, situation other than A, inactive flag. Reading sit and
    /// inativo through to_jsonb gives null instead of an error when a column is absent, and
    /// coalesce then treats that as A or N.
    /// </summary>
    private static async Task<string> BuildUnavailableProductMessageAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        int cadastroBranch,
        string productCode,
        CancellationToken cancellationToken)
    {
        await using var command = new NpgsqlCommand("""
select
    data_ex is not null as deleted,
    coalesce(upper(nullif(trim(to_jsonb(est_produto)->>'sit'), '')), 'A') as sit,
    coalesce(upper(nullif(trim(to_jsonb(est_produto)->>'inativo'), '')), 'N') as inativo
from est_produto
where cod_filial = @cod_filial
  and cod_produto::text = @cod_produto
order by id_produto
limit 1;
""", connection, transaction);
        command.Parameters.AddWithValue("cod_filial", cadastroBranch);
        command.Parameters.AddWithValue("cod_produto", productCode ?? string.Empty);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (await reader.ReadAsync(cancellationToken))
        {
            if (reader.GetBoolean(0)) return $"Produto {productCode} esta excluido no Gestores para a filial de cadastro {cadastroBranch}; retorno ignorado.";
            var situation = reader.GetString(1);
            if (!situation.Equals("A", StringComparison.OrdinalIgnoreCase)) return $"Produto {productCode} esta com situacao {situation} no Gestores para a filial de cadastro {cadastroBranch}; fora dos retornos automaticos.";
            var inactive = reader.GetString(2);
            // Only S, 1 or T count as inactive. Any other flag, such as N, falls through to the
            // cross-branch search.
            if (inactive is "S" or "1" or "T") return $"Produto {productCode} esta inativo no Gestores para a filial de cadastro {cadastroBranch}; retorno ignorado.";
        }
        // The first reader is closed explicitly before the second command runs on the same
        // connection, because Npgsql allows only one open reader per connection.
        await reader.DisposeAsync();
        // Finds the lowest branch where a non-deleted row for this product code exists.
        await using var crossBranch = new NpgsqlCommand("""
select cod_filial
from est_produto
where cod_produto::text = @cod_produto
  and data_ex is null
order by cod_filial
limit 1;
""", connection, transaction);
        crossBranch.Parameters.AddWithValue("cod_produto", productCode ?? string.Empty);
        // Matches only a non-null, non-DBNull scalar, so an empty result falls through to the
        // not-found message.
        if (await crossBranch.ExecuteScalarAsync(cancellationToken) is { } actualBranch and not DBNull)
            return $"Produto {productCode} existe na filial de cadastro {actualBranch}, mas o retorno veio para a filial de cadastro {cadastroBranch}; fora dos retornos automaticos.";
        return $"Produto {productCode} nao localizado no Gestores para a filial de cadastro {cadastroBranch}; retorno ignorado.";
    }

    /// <summary>
    /// Maps an operational branch to the branch that holds its product register, using the lowest
    /// cod_filial among active sharing rows. For example, operational branch 3 shared from branches
    /// 1 and 2 gives 1. With no active row, 3 is returned unchanged.
    /// </summary>
    private static async Task<int> ResolveCadastroBranchAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        int operationalBranch,
        CancellationToken cancellationToken)
    {
        await using var command = new NpgsqlCommand("""
select cod_filial
from cad_filiais_compartilhar_dados
where filial_comp = @filial_operacional
  and coalesce(upper(nullif(trim(to_jsonb(cad_filiais_compartilhar_dados)->>'sit'), '')), 'A') = 'A'
order by cod_filial
limit 1;
""", connection, transaction);
        command.Parameters.AddWithValue("filial_operacional", operationalBranch);
        var value = await command.ExecuteScalarAsync(cancellationToken);
        return value is null or DBNull ? operationalBranch : Convert.ToInt32(value);
    }

    /// <summary>
    /// Inserts one row per change on its own connection without a transaction, so a failure partway
    /// leaves the earlier rows written.
    /// </summary>
    private async Task InsertSupportAuditLogsAsync(
        GestoresConnectionSettingsDto settings,
        ProductTaxNormalizationRequestDto request,
        BranchInfo branch,
        ProductRow product,
        IReadOnlyList<ProductFieldChange> changes,
        CancellationToken cancellationToken)
    {
        await using var connection = new NpgsqlConnection(BuildConnectionString(settings, _gestoresBootstrap.SupportDatabaseName));
        await connection.OpenAsync(cancellationToken);
        // Normalized once so every row from this call shares one round id. When the request has
        // none, a new 32-digit hex GUID is used.
        var roundId = NormalizeRoundId(request.AuditRoundId);

        foreach (var change in changes)
        {
            await using var command = new NpgsqlCommand("""
insert into monitor_audit_logs (
    action_type,
    entity_type,
    branch_id,
    branch_name,
    branch_cnpj,
    product_code,
    product_description,
    ean,
    ncm,
    barcode,
    field_name,
    old_value,
    new_value,
    old_data,
    new_data,
    source,
    user_name,
    details,
    round_id
)
values (
    'product_return_applied',
    'product',
    @branch_id,
    @branch_name,
    @branch_cnpj,
    @product_code,
    @product_description,
    @ean,
    @ncm,
    @barcode,
    @field_name,
    @old_value,
    @new_value,
    @old_data,
    @new_data,
    @source,
    @user_name,
    @details,
    @round_id
);
""", connection);
            command.Parameters.AddWithValue("branch_id", request.CodFilialOperacional.ToString(CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("branch_name", ValueOrDbNull(branch?.Name));
            command.Parameters.AddWithValue("branch_cnpj", ValueOrDbNull(branch?.Cnpj));
            command.Parameters.AddWithValue("product_code", product.CodProduto);
            command.Parameters.AddWithValue("product_description", product.Description);
            command.Parameters.AddWithValue("ean", ValueOrDbNull(product.Ean));
            command.Parameters.AddWithValue("ncm", ValueOrDbNull(product.Ncm));
            // The barcode column receives the EAN as well, so ean and barcode hold the same value.
            command.Parameters.AddWithValue("barcode", ValueOrDbNull(product.Ean));
            command.Parameters.AddWithValue("field_name", change.FieldName);
            command.Parameters.AddWithValue("old_value", change.OldValue);
            command.Parameters.AddWithValue("new_value", change.NewValue);
            // Typed as Jsonb so the serialized snapshots are stored as JSON. Each snapshot carries
            // the ids, the field name and one side of the change.
            command.Parameters.Add("old_data", NpgsqlTypes.NpgsqlDbType.Jsonb).Value = JsonSerializer.Serialize(new
            {
                id_produto = product.IdProduto,
                cod_produto = product.CodProduto,
                field = change.FieldName,
                value = change.OldValue
            });
            command.Parameters.Add("new_data", NpgsqlTypes.NpgsqlDbType.Jsonb).Value = JsonSerializer.Serialize(new
            {
                id_produto = product.IdProduto,
                cod_produto = product.CodProduto,
                field = change.FieldName,
                value = change.NewValue
            });
            // Falls back to a fixed source label when the request gives none. user_name becomes
            // NULL instead of IntegrationUser.
            command.Parameters.AddWithValue("source", request.Source ?? "MixFiscal retorno automatico");
            command.Parameters.AddWithValue("user_name", ValueOrDbNull(request.UserName));
            command.Parameters.AddWithValue("details", $"Correcao feita no campo {change.FieldName} do produto.");
            command.Parameters.AddWithValue("round_id", roundId);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Trims a supplied id. A blank or null id gets a new GUID in "N" format, 32 hex digits without
    /// hyphens.
    /// </summary>
    private static string NormalizeRoundId(string value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? Guid.NewGuid().ToString("N")
            : value.Trim();
    }

    /// <summary>
    /// Returns every eligible row for the selected groups, oldest first, or an empty list without a
    /// second query when no group is pending.
    /// </summary>
    private async Task<IReadOnlyList<ReturnRecord>> ReadPendingRecordsAsync(
        GestoresConnectionSettingsDto settings,
        string branchId,
        CancellationToken cancellationToken)
    {
        var selectedGroups = await ReadPendingGroupsAsync(settings, branchId, cancellationToken);
        if (selectedGroups.Count == 0)
        {
            return [];
        }

        // Bounds the VALUES list at 150 groups, which is 450 parameters. ReadPendingGroupsAsync
        // already stops at this count.
        var groups = selectedGroups.Take(150).ToArray();
        var selectedValues = new List<string>(groups.Length);
        for (var i = 0; i < groups.Length; i++)
        {
            // Placeholder index i matches the parameters added below for groups[i].
            selectedValues.Add($"(@branch_id_{i}, @product_code_{i}, @scenario_code_{i})");
        }

        await using var connection = new NpgsqlConnection(BuildConnectionString(settings, _gestoresBootstrap.SupportDatabaseName));
        await connection.OpenAsync(cancellationToken);
        // Repeats the status and retry filters of the group probe, so only rows that are still
        // eligible are returned. The scenario code is compared through coalesce because groups
        // store a missing scenario as an empty string.
        await using var command = new NpgsqlCommand($"""
with selected(branch_id, product_code, scenario_code) as (
    values {string.Join(", ", selectedValues)}
)
select
    r.id,
    r.branch_id,
    coalesce(r.branch_name, ''),
    coalesce(r.scenario_code, ''),
    r.module,
    r.endpoint_name,
    r.product_code,
    r.field_name,
    r.returned_value,
    r.status,
    r.raw_item::text,
    r.application_status
from monitor_mixfiscal_product_returns r
join selected s
  on s.branch_id = r.branch_id
 and s.product_code = r.product_code
 and s.scenario_code = coalesce(r.scenario_code, '')
where r.status not in ('needs_user', 'needs_review')
  and (r.application_status = 'pending' or (r.application_status = 'retry' and r.attempt_count < 8 and r.next_attempt_at <= now()))
order by r.received_at asc, r.id asc;
""", connection);
        command.CommandTimeout = PendingReadCommandTimeoutSeconds;
        for (var i = 0; i < groups.Length; i++)
        {
            // Text typing gives the VALUES columns a known type for the join with the returns
            // table.
            command.Parameters.Add($"branch_id_{i}", NpgsqlTypes.NpgsqlDbType.Text).Value = groups[i].BranchId;
            command.Parameters.Add($"product_code_{i}", NpgsqlTypes.NpgsqlDbType.Text).Value = groups[i].ProductCode;
            command.Parameters.Add($"scenario_code_{i}", NpgsqlTypes.NpgsqlDbType.Text).Value = groups[i].ScenarioCode;
        }
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);

        var records = new List<ReturnRecord>();
        while (await reader.ReadAsync(cancellationToken))
        {
            // The description starts as "Produto" plus the product code. Column 8, returned_value,
            // is the only nullable read.
            records.Add(new ReturnRecord(
                reader.GetInt64(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5),
                reader.GetString(6),
                "Produto " + reader.GetString(6),
                reader.GetString(7),
                reader.IsDBNull(8) ? null : reader.GetString(8),
                reader.GetString(9),
                reader.GetString(10),
                reader.GetString(11)));
        }

        return await EnrichPendingRecordDescriptionsAsync(
            settings,
            records,
            cancellationToken);
    }

    /// <summary>
    /// Probes up to PendingReadProbeRows eligible rows in arrival order and reduces them to
    /// distinct groups in first-seen order.
    /// </summary>
    private async Task<IReadOnlyList<ReturnGroupKey>> ReadPendingGroupsAsync(
        GestoresConnectionSettingsDto settings,
        string branchId,
        CancellationToken cancellationToken)
    {
        await using var connection = new NpgsqlConnection(BuildConnectionString(settings, _gestoresBootstrap.SupportDatabaseName));
        await connection.OpenAsync(cancellationToken);
        await using var command = new NpgsqlCommand("""
select
    r.branch_id,
    r.product_code,
    coalesce(r.scenario_code, '')
from monitor_mixfiscal_product_returns r
where r.status not in ('needs_user', 'needs_review')
  and (r.application_status = 'pending' or (r.application_status = 'retry' and r.attempt_count < 8 and r.next_attempt_at <= now()))
  and (@branch_id is null or r.branch_id = @branch_id)
order by r.received_at asc, r.id asc
limit @limit;
""", connection);
        command.CommandTimeout = PendingReadCommandTimeoutSeconds;
        // When the normalized branch id is null, the @branch_id is null test matches rows from
        // every branch.
        AddTextParameter(command, "branch_id", NormalizeNullable(branchId));
        command.Parameters.Add("limit", NpgsqlTypes.NpgsqlDbType.Integer).Value = PendingReadProbeRows;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);

        var groups = new List<ReturnGroupKey>();
        var seen = new HashSet<ReturnGroupKey>();
        while (await reader.ReadAsync(cancellationToken))
        {
            var group = new ReturnGroupKey(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2));
            // Repeats are dropped and first-seen order is kept. For example, rows (1,A,""),
            // (1,A,""), (1,B,"") give two groups, A then B.
            if (seen.Add(group))
            {
                groups.Add(group);
            }
            // Stops reading once 150 groups are collected, even if the probe returned more rows.
            if (groups.Count >= 150)
            {
                break;
            }
        }
        return groups;
    }
}
