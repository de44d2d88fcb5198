using MivaNia.Api.Models;
using Npgsql;

namespace MivaNia.Api.Services;

/// <summary>
/// Branch counters set by MixFiscal returns: the ICMS input CST kept as the branch's cest_ean
/// (branch-level row of monitor_product_tax_last_changes, blank product code). Like RecordAsync,
/// database failures are logged and nothing is reported written.
/// </summary>
public sealed partial class ProductTaxCounterService
{
    public async Task<IReadOnlyList<ProductTaxCounterWriteDto>> UpsertAsync(
        IntegrationSettingsDto settings,
        string branchId,
        ProductTaxCounterRequestDto request,
        CancellationToken cancellationToken)
    {
        if (request.CstEan is not { } cst || string.IsNullOrWhiteSpace(branchId)) return [];
        var value = cst.ToString("00", System.Globalization.CultureInfo.InvariantCulture);
        try
        {
            await using var connection = new NpgsqlConnection(
                DatabaseConnectionStrings.Support(settings.Gestores, _gestoresBootstrap.SupportDatabaseName, 120));
            await connection.OpenAsync(cancellationToken);
            await using var command = new NpgsqlCommand("""
with previous as (
    select current_value from monitor_product_tax_last_changes
    where branch_id = @branch_id and product_code = '' and field_name = 'cst_ean')
insert into monitor_product_tax_last_changes (
    branch_id, product_code, field_name, topic_key, previous_value, current_value, changed_at)
values (@branch_id, '', 'cst_ean', 'cest_ean', coalesce((select current_value from previous), ''), @value, now())
on conflict (branch_id, product_code, field_name) do update
set previous_value = monitor_product_tax_last_changes.current_value,
    current_value = excluded.current_value,
    changed_at = excluded.changed_at
where monitor_product_tax_last_changes.current_value is distinct from excluded.current_value
returning (select current_value from previous);
""", connection);
            command.Parameters.AddWithValue("branch_id", branchId.Trim());
            command.Parameters.AddWithValue("value", value);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            // No row back means the counter already held this CST: nothing was written.
            if (!await reader.ReadAsync(cancellationToken)) return [];
            var found = !reader.IsDBNull(0);
            return [new ProductTaxCounterWriteDto("cest_ean", "ENTRADA", "ICMS entrada", value, "CST do ICMS entrada",
                found ? "local atualizado" : "local criado", found, found ? reader.GetString(0) : string.Empty)];
        }
        catch (Exception exception) when (exception is NpgsqlException or TimeoutException)
        {
            _logger.LogWarning(exception, "Nao foi possivel gravar o cest_ean da filial {BranchId}.", branchId);
            return [];
        }
    }
}
