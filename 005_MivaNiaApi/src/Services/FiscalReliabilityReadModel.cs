/*
 * Builds a reliability snapshot of stored fiscal product returns for the requested branches, read
 * from a support PostgreSQL database. ReadAsync first turns branch settings into a JSON map of
 * expected context values. It then runs two queries that share the same latest CTE on one
 * connection: one for totals and timestamps, one that groups pending fields by failure source. The
 * first reader is disposed before the second command runs, and the results are folded into a
 * status, a Portuguese message and the DTO.
 */
using System.Text.Json;
using MivaNia.Api.Models;
using Npgsql;
using NpgsqlTypes;

namespace MivaNia.Api.Services;

/// <summary>
/// FailureSources maps each failure category to its number of pending fields. OldestVerifiedAt
/// defaults to null and decides the stale status.
/// </summary>
public sealed record FiscalReliabilitySnapshotDto(
    string Status, string Message, DateTimeOffset CheckedAt, int ReceivedProducts,
    int VerifiedProducts, int PendingFields, DateTimeOffset? LastReceivedAt,
    DateTimeOffset? LastVerifiedAt,
    IReadOnlyDictionary<string, int> FailureSources, DateTimeOffset? OldestVerifiedAt = null);

internal static class FiscalReliabilitySnapshot
{
    internal static async Task<FiscalReliabilitySnapshotDto> ReadAsync(IntegrationSettingsDto settings,
        string supportDatabase, string[] branches, CancellationToken token)
    {
        await using var connection = new NpgsqlConnection(
            DatabaseConnectionStrings.Support(settings.Gestores, supportDatabase, 120));
        await connection.OpenAsync(token);
        // Keyed by BranchId, and only for branches present in both the settings and the requested
        // array. ToDictionary throws if the settings repeat a BranchId. A requested branch with no
        // settings gets no key, so its comparisons yield null and coalesce turns valid_context
        // into false.
        var contexts = JsonSerializer.Serialize(settings.Branches.Where(b => branches.Contains(b.BranchId))
            .ToDictionary(b => b.BranchId,
                b => new
                {
                    cnpj = new string(b.Cnpj.Where(char.IsDigit).ToArray()),
                    uf = b.Uf.Trim().ToUpperInvariant(),
                    output = FiscalScenarioConfiguration.NormalizeOutputCode(b.DefaultOutputCode),
                    credential = ProductReturnApplicationService.CredentialHash(b.TokenAlias),
                    fiscal = ProductReturnApplicationService.FiscalContextHash(b)
                }));
        // For each branch, product, scenario (null read as empty), module and field, latest keeps
        // only the newest non-superseded row, with id breaking ties on received_at. A product is
        // verified only if every one of its latest fields has a valid context, is applied, has
        // applied_at and is not awaiting review. Pending counts fields, not products.
        const string sql = """
with latest as (
  select distinct on (branch_id,product_code,coalesce(scenario_code,''),module,field_name)
    branch_id,product_code,application_status,error_source,received_at,applied_at,status,
    coalesce(raw_item->>'__branch_cnpj' = @contexts::jsonb->branch_id->>'cnpj' and
        raw_item->>'__source_uf' = @contexts::jsonb->branch_id->>'uf' and
        raw_item->>'__source_output' = @contexts::jsonb->branch_id->>'output' and
        raw_item->>'__credential_hash' = @contexts::jsonb->branch_id->>'credential' and
        raw_item->>'__fiscal_context_hash' = @contexts::jsonb->branch_id->>'fiscal',false) valid_context
  from monitor_mixfiscal_product_returns
  where branch_id=any(@branches) and application_status<>'superseded'
  order by branch_id,product_code,coalesce(scenario_code,''),module,field_name,received_at desc,id desc
), products as (
  select branch_id,product_code,bool_and(valid_context and application_status='applied' and applied_at is not null and status not in ('needs_user','needs_review')) verified
  from latest group by branch_id,product_code
)
select (select count(*) from products), (select count(*) from products where verified),
  count(*) filter(where not valid_context or application_status<>'applied' or applied_at is null or status in ('needs_user','needs_review')),
  max(received_at),max(applied_at) filter(where application_status='applied' and valid_context),
  min(applied_at) filter(where application_status='applied' and valid_context) from latest;
""";
        int received, verified, pending;
        DateTimeOffset? lastReceived, lastVerified, oldestVerified;
        await using (var command = new NpgsqlCommand(sql, connection))
        {
            // Parameters belong to one command, so the second command binds them again.
            command.Parameters.Add("contexts",NpgsqlDbType.Jsonb).Value=contexts;
            command.Parameters.Add("branches",NpgsqlDbType.Array | NpgsqlDbType.Text).Value=branches;
            await using var reader=await command.ExecuteReaderAsync(token);
            // An aggregate without group by always returns exactly one row. The bigint counts pass
            // through checked casts, which throw OverflowException above int.MaxValue.
            await reader.ReadAsync(token);
            received=checked((int)reader.GetInt64(0));
            verified=checked((int)reader.GetInt64(1));
            pending=checked((int)reader.GetInt64(2));
            // max and min return null when no row qualifies, for example when nothing is applied
            // yet.
            lastReceived = reader.IsDBNull(3) ? (DateTimeOffset?)null : reader.GetFieldValue<DateTimeOffset>(3);
            lastVerified = reader.IsDBNull(4) ? (DateTimeOffset?)null : reader.GetFieldValue<DateTimeOffset>(4);
            oldestVerified = reader.IsDBNull(5) ? (DateTimeOffset?)null : reader.GetFieldValue<DateTimeOffset>(5);
        }
        var sources=new Dictionary<string,int>(StringComparer.Ordinal);
        // Its where clause matches the first query's pending filter, so each pending field falls
        // into exactly one group and the counts add up to pending. Precedence is configuration
        // first, then mixfiscal_review, then error_source or awaiting_validation.
        await using var groups=new NpgsqlCommand("""
with latest as (
  select distinct on (branch_id,product_code,coalesce(scenario_code,''),module,field_name)
    branch_id,product_code,application_status,error_source,received_at,applied_at,status,
    coalesce(raw_item->>'__branch_cnpj' = @contexts::jsonb->branch_id->>'cnpj' and
        raw_item->>'__source_uf' = @contexts::jsonb->branch_id->>'uf' and
        raw_item->>'__source_output' = @contexts::jsonb->branch_id->>'output' and
        raw_item->>'__credential_hash' = @contexts::jsonb->branch_id->>'credential' and
        raw_item->>'__fiscal_context_hash' = @contexts::jsonb->branch_id->>'fiscal',false) valid_context
  from monitor_mixfiscal_product_returns
  where branch_id=any(@branches) and application_status<>'superseded'
  order by branch_id,product_code,coalesce(scenario_code,''),module,field_name,received_at desc,id desc
)select case when not valid_context then 'configuration' when status in ('needs_user','needs_review') then 'mixfiscal_review' else coalesce(error_source,'awaiting_validation') end,count(*)
from latest where not valid_context or application_status<>'applied' or applied_at is null or status in ('needs_user','needs_review') group by 1;
""",connection);
        groups.Parameters.Add("contexts",NpgsqlDbType.Jsonb).Value=contexts;
        groups.Parameters.Add("branches",NpgsqlDbType.Array | NpgsqlDbType.Text).Value=branches;
        await using var groupReader=await groups.ExecuteReaderAsync(token);
        while(await groupReader.ReadAsync(token)) sources[groupReader.GetString(0)]=checked((int)groupReader.GetInt64(1));
        // For example, an oldest applied field from 30 hours ago marks the snapshot stale, while
        // one from 10 hours ago does not.
        var stale=oldestVerified is { } oldest && oldest<DateTimeOffset.UtcNow.AddHours(-24);
        // The checks run in order: not_checked when there are no products, then attention, then
        // stale, then verified. For example, received=3, verified=2, pending=1 gives attention
        // even if the data is also stale.
        return new FiscalReliabilitySnapshotDto(received==0?"not_checked":pending>0?"attention":stale?"stale":"received_fields_verified",
            received==0?"Ainda não há retornos fiscais persistidos para estas filiais.":
            $"{verified}/{received} produto(s) com os campos recebidos conferidos; {pending} campo(s) pendente(s). A conferência se refere aos retornos recebidos e aos cenários consultados; confira as datas antes de usar esta informação.",
            DateTimeOffset.UtcNow,received,verified,pending,lastReceived,lastVerified,sources,oldestVerified);
    }
}
