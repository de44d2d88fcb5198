/*
 * Loads the latest per-field return records and their audit entries from a PostgreSQL support
 * database, and condenses them into one ProductReturnState per branch-and-product key.
 * ReadLatestReturnStatesAsync binds each requested product as a parameter pair in an inline VALUES
 * list. Above 1000 products it hands off to ReadLatestReturnStatesForLargeSetAsync, which filters
 * only by branch and drops unrequested keys in memory. Both paths run essentially the same
 * aggregation and read its twelve result columns by position, so the two SQL texts and both reader
 * loops must be changed together. BuildTopicStatuses and CanonicalTopicKey turn the last column's
 * module:field:status strings into a per-topic status map.
 */
using System.Text.Json;
using Dapper;
using MivaNia.Api.Models;
using Npgsql;

namespace MivaNia.Api.Services;

public sealed partial class ProductMonitorService : IProductMonitorService
{
    /// <summary>
    /// Returns a map from ProductKey to the product's aggregated return state. Products with no
    /// return rows get no entry, so callers must treat a missing key as "nothing received". The
    /// branchId argument is only passed on to the large-set path.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, ProductReturnState>> ReadLatestReturnStatesAsync(
        GestoresConnectionSettingsDto settings,
        IReadOnlyList<ProductRow> products,
        string branchId,
        CancellationToken cancellationToken)
    {
        // Empty input returns at once without opening a connection, which also avoids building a
        // VALUES clause with no rows.
        if (products.Count == 0)
        {
            return new Dictionary<string, ProductReturnState>();
        }

        // Each product adds two parameters, so 1000 products already means 2000 bound values.
        // Beyond that count the branch-wide query is used instead of a growing VALUES list.
        if (products.Count > 1000)
        {
            return await ReadLatestReturnStatesForLargeSetAsync(settings, products, branchId, cancellationToken);
        }

        // Keys compare ignoring case, so the in-memory lookups callers make with ProductKey match
        // regardless of how the database cased the branch or code.
        var states = new Dictionary<string, ProductReturnState>(StringComparer.OrdinalIgnoreCase);
        // Collects one "(@branch_id_i, @product_code_i)" tuple per product, to be joined into the
        // incoming CTE.
        var values = new List<string>(products.Count);

        try
        {
            // The await using declarations dispose the connection and command on every exit,
            // including the caught missing-table path below.
            await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Support(settings, _gestoresBootstrap.SupportDatabaseName, 120));
            await connection.OpenAsync(cancellationToken);
            await using var command = new NpgsqlCommand { Connection = connection };
            // Builds parameter names by index: for example, product 0 becomes "(@branch_id_0,
            // @product_code_0)" and product 1 becomes "(@branch_id_1, @product_code_1)".
            // Index-based names cannot collide, even when two products share a code.
            for (var i = 0; i < products.Count; i++)
            {
                var branchParameter = $"branch_id_{i}";
                var productParameter = $"product_code_{i}";
                values.Add($"(@{branchParameter}, @{productParameter})");
                // Branch and code are bound as text parameters and never spliced into the SQL.
                // Only the generated parameter names enter the statement text.
                command.Parameters.Add(branchParameter, NpgsqlTypes.NpgsqlDbType.Text).Value = products[i].BranchId;
                command.Parameters.Add(productParameter, NpgsqlTypes.NpgsqlDbType.Text).Value = products[i].Code;
            }

            // The incoming CTE restricts every later subquery to the requested pairs.
            // latest_fields keeps only the newest return row per branch, product and field, using
            // received_at descending with id descending as the tie-break. It maps that row to a
            // status: applied becomes corrected, needs_review stays, and needs_user becomes
            // application_issue, either through the USUARIO/MANUAL text check or the following
            // branch. Failed also becomes application_issue, and anything else is return_received.
            // latest_audit keeps the newest matching audit row per field, and latest_product_audit
            // keeps the newest matching audit time per product.
            command.CommandText = "with incoming(branch_id, product_code) as (\n    values " + string.Join(", ", values) + "\n" + """
),
latest_fields as (
    select distinct on (returns.branch_id, returns.product_code, returns.field_name)
        returns.branch_id,
        returns.product_code,
        returns.module,
        returns.field_name,
        returns.previous_value,
        returns.returned_value,
        returns.raw_item,
        returns.application_message,
        returns.status as source_status,
        returns.application_status,
        case
            when application_status = 'applied' then 'corrected'
            when status = 'needs_review' then 'needs_review'
            when status = 'needs_user'
                 and (
                    upper(concat_ws(' ',
                        coalesce(
                            returns.raw_item ->> 'status',
                            returns.raw_item ->> 'status_produto',
                            returns.raw_item ->> 'statusProduto',
                            returns.raw_item ->> 'situacao',
                            returns.raw_item ->> 'situaÃ§Ã£o',
                            returns.raw_item ->> 'situacaoProduto',
                            returns.raw_item ->> 'statusRetorno',
                            returns.raw_item ->> 'resultado',
                            ''),
                        coalesce(
                            returns.raw_item ->> 'mensagem',
                            returns.raw_item ->> 'message',
                            returns.raw_item ->> 'motivo',
                            returns.raw_item ->> 'detalhe',
                            returns.raw_item ->> 'observacao',
                            returns.raw_item ->> 'pendencia',
                            ''))) like '%USUARIO%'
                    or upper(concat_ws(' ',
                        coalesce(
                            returns.raw_item ->> 'status',
                            returns.raw_item ->> 'status_produto',
                            returns.raw_item ->> 'statusProduto',
                            returns.raw_item ->> 'situacao',
                            returns.raw_item ->> 'situaÃ§Ã£o',
                            returns.raw_item ->> 'situacaoProduto',
                            returns.raw_item ->> 'statusRetorno',
                            returns.raw_item ->> 'resultado',
                            ''),
                        coalesce(
                            returns.raw_item ->> 'mensagem',
                            returns.raw_item ->> 'message',
                            returns.raw_item ->> 'motivo',
                            returns.raw_item ->> 'detalhe',
                            returns.raw_item ->> 'observacao',
                            returns.raw_item ->> 'pendencia',
                            ''))) like '%MANUAL%'
                 ) then 'application_issue'
            when application_status = 'failed' or status = 'needs_user' then 'application_issue'
            else 'return_received'
        end as status,
        returns.received_at
    from monitor_mixfiscal_product_returns returns
    join incoming
      on incoming.branch_id = returns.branch_id
     and incoming.product_code = returns.product_code
    order by returns.branch_id, returns.product_code, returns.field_name, returns.received_at desc, returns.id desc
),
latest_audit as (
    select distinct on (audit.branch_id, audit.product_code, audit.field_name)
        audit.branch_id,
        audit.product_code,
        audit.field_name,
        audit.old_value,
        audit.new_value,
        audit.occurred_at
    from monitor_audit_logs audit
    join incoming
      on incoming.branch_id = audit.branch_id
     and incoming.product_code = audit.product_code
    where action_type in ('product_return_applied', 'product_tax_normalized')
    order by audit.branch_id, audit.product_code, audit.field_name, audit.occurred_at desc, audit.id desc
),
latest_product_audit as (
    select
        audit.branch_id,
        audit.product_code,
        max(audit.occurred_at) as occurred_at
    from monitor_audit_logs audit
    join incoming
      on incoming.branch_id = audit.branch_id
     and incoming.product_code = audit.product_code
    where action_type in ('product_return_applied', 'product_tax_normalized')
    group by audit.branch_id, audit.product_code
)
select
    lf.branch_id,
    lf.product_code,
    max(lf.received_at) as received_at,
    coalesce(max(lpa.occurred_at), max(lf.received_at)) as activity_at,
    bool_or(lf.status = 'needs_review') as needs_review,
    bool_or(lf.status = 'application_issue') as application_issue,
    case
        when bool_or(lf.application_status = 'failed') then 'gestores_application_failed'
        when bool_or(lf.source_status = 'needs_user') then 'mixfiscal_requires_completion'
        else 'unknown_application_issue'
    end as application_issue_kind,
    bool_or(lf.status = 'corrected') as corrected,
    left(
        coalesce(
            (array_agg(
            concat_ws(' — ',
                coalesce(
                    nullif(lf.raw_item ->> 'status', ''),
                    nullif(lf.raw_item ->> 'status_produto', ''),
                    nullif(lf.raw_item ->> 'statusProduto', ''),
                    nullif(lf.raw_item ->> 'situacao', ''),
                    nullif(lf.raw_item ->> 'situaÃ§Ã£o', ''),
                    nullif(lf.raw_item ->> 'situacaoProduto', ''),
                    nullif(lf.raw_item ->> 'statusRetorno', ''),
                    nullif(lf.raw_item ->> 'resultado', '')),
                coalesce(
                    nullif(lf.raw_item ->> 'mensagem', ''),
                    nullif(lf.raw_item ->> 'message', ''),
                    nullif(lf.raw_item ->> 'motivo', ''),
                    nullif(lf.raw_item ->> 'justificativa', ''),
                    nullif(lf.raw_item ->> 'detalhe', ''),
                    nullif(lf.raw_item ->> 'detalhes', ''),
                    nullif(lf.raw_item ->> 'observacao', ''),
                    nullif(lf.raw_item ->> 'pendencia', ''),
                    nullif(lf.raw_item ->> 'solicitacao', ''),
                    nullif(lf.raw_item ->> 'instrucoes', '')))
            order by lf.received_at desc)
            filter (where lf.status = 'needs_review'))[1],
            ''),
        2000) as review_message,
    left(
        coalesce(
            (array_agg(nullif(trim(lf.application_message), '') order by lf.received_at desc)
            filter (where lf.application_status = 'failed'))[1],
            (array_agg(
                concat_ws(' — ',
                    coalesce(
                        nullif(lf.raw_item ->> 'status', ''),
                        nullif(lf.raw_item ->> 'status_produto', ''),
                        nullif(lf.raw_item ->> 'statusProduto', ''),
                        nullif(lf.raw_item ->> 'situacao', ''),
                        nullif(lf.raw_item ->> 'statusRetorno', ''),
                        nullif(lf.raw_item ->> 'resultado', '')),
                    coalesce(
                        nullif(lf.raw_item ->> 'mensagem', ''),
                        nullif(lf.raw_item ->> 'message', ''),
                        nullif(lf.raw_item ->> 'motivo', ''),
                        nullif(lf.raw_item ->> 'detalhe', ''),
                        nullif(lf.raw_item ->> 'observacao', ''),
                        nullif(lf.raw_item ->> 'pendencia', ''),
                        nullif(lf.raw_item ->> 'solicitacao', ''),
                        nullif(lf.raw_item ->> 'instrucoes', '')))
                order by lf.received_at desc)
            filter (where lf.source_status = 'needs_user'))[1],
            (array_agg(nullif(trim(lf.application_message), '') order by lf.received_at desc)
            filter (where lf.status = 'application_issue'))[1],
            ''),
        2000) as application_issue_message,
    array_agg(
        case
            when nullif(la.old_value, '') is not null or nullif(la.new_value, '') is not null
                then lf.field_name || ': ' || coalesce(nullif(la.old_value, ''), '-') || ' -> ' || coalesce(nullif(la.new_value, ''), '-')
            when nullif(lf.previous_value, '') is not null or nullif(lf.returned_value, '') is not null
                then lf.field_name || ': ' || coalesce(nullif(lf.previous_value, ''), '-') || ' -> ' || coalesce(nullif(lf.returned_value, ''), '-')
            else lf.field_name
        end
        order by lf.field_name
    ) as fields,
    array_agg(
        distinct coalesce(lf.module, '') || ':' || coalesce(lf.field_name, '') || ':' || coalesce(lf.status, '')
    ) as module_statuses
from latest_fields lf
left join latest_audit la
  on la.branch_id = lf.branch_id
 and la.product_code = lf.product_code
 and la.field_name = lf.field_name
left join latest_product_audit lpa
  on lpa.branch_id = lf.branch_id
 and lpa.product_code = lf.product_code
group by lf.branch_id, lf.product_code;
""";

            // The final select returns one row per product, in this order: 0 and 1 are branch and
            // code, 2 is the newest return time, 3 is the newest audit time falling back to 2, and
            // 4, 5 and 7 flag whether any field is needs_review, application_issue or corrected.
            // Column 6 names the issue kind, 8 and 9 are the newest matching messages trimmed to
            // 2000 characters, 10 holds per-field change texts and 11 holds distinct
            // module:field:status strings.
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // The key is rebuilt from the returned columns rather than taken from the input
                // list, so it is in the same form callers look up with ProductKey.
                var key = ProductKey(GetString(reader, 0), GetString(reader, 1));
                // The SQL coalesces both messages to an empty string when no row matches, so these
                // are empty rather than null in the normal case.
                var reviewMessage = GetString(reader, 8);
                var applicationIssueMessage = GetString(reader, 9);
                var applicationIssueKind = GetString(reader, 6);
                // Each entry reads "field: old -> new", preferring audit values over the return's
                // values and using "-" for a blank side. For example, an audit with empty old and
                // new value "5" on field cst gives "cst: - -> 5". Blank entries are dropped, and
                // duplicates that differ only in case are merged.
                var fields = reader.IsDBNull(10)
                    ? Array.Empty<string>()
                    : reader.GetFieldValue<string[]>(10)
                        .Where(field => !string.IsNullOrWhiteSpace(field))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToArray();
                // A null array yields an empty, case-insensitive map, so consumers never have to
                // check for null.
                var topicStatuses = reader.IsDBNull(11)
                    ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    : BuildTopicStatuses(reader.GetFieldValue<string[]>(11));
                // Precedence is needs_review, then application_issue, then corrected, then
                // return_received. For example, a product with one corrected field and one field
                // needing review reports needs_review.
                var state = reader.GetBoolean(4)
                    ? "needs_review"
                    : reader.GetBoolean(5)
                        ? "application_issue"
                        : reader.GetBoolean(7)
                            ? "corrected"
                            : "return_received";
                // The indexer assignment means a repeated key, such as two rows whose branch or
                // code differ only in case, overwrites instead of throwing.
                states[key] = new ProductReturnState(
                    state,
                    reader.GetFieldValue<DateTimeOffset>(2),
                    reader.GetFieldValue<DateTimeOffset>(3),
                    reviewMessage,
                    applicationIssueMessage,
                    applicationIssueKind,
                    fields,
                    topicStatuses);
            }
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UndefinedTable)
        {
            // A missing table (UndefinedTable) returns the dictionary as it stands, so a database
            // without these tables yields no states instead of an error. Any other exception
            // propagates to the caller.
            return states;
        }

        return states;
    }

    /// <summary>
    /// Same result shape as ReadLatestReturnStatesAsync, but the query is bounded by branch instead
    /// of by product list. Its cost therefore follows how much return data the branch holds, not
    /// how many products were requested.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, ProductReturnState>> ReadLatestReturnStatesForLargeSetAsync(
        GestoresConnectionSettingsDto settings,
        IReadOnlyList<ProductRow> products,
        string branchId,
        CancellationToken cancellationToken)
    {
        // The requested keys, compared ignoring case, used to discard rows for products the caller
        // did not ask for.
        var productKeys = products.Select(product => ProductKey(product.BranchId, product.Code))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var states = new Dictionary<string, ProductReturnState>(StringComparer.OrdinalIgnoreCase);

        try
        {
            // Opens the same support database as the small-set path, with identical arguments, so
            // both paths see the same data.
            await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Support(settings, _gestoresBootstrap.SupportDatabaseName, 120));
            await connection.OpenAsync(cancellationToken);
            // This text has no incoming CTE. Each subquery filters with "@branch_id is null or
            // branch_id = @branch_id", so a null bound value reads every branch. The status
            // mapping and final aggregation, including column order, match the small-set query.
            await using var command = new NpgsqlCommand("""
with latest_fields as (
    select distinct on (branch_id, product_code, field_name)
        branch_id,
        product_code,
        module,
        field_name,
        previous_value,
        returned_value,
        raw_item,
        application_message,
        status as source_status,
        application_status,
        case
            when application_status = 'applied' then 'corrected'
            when status = 'needs_review' then 'needs_review'
            when status = 'needs_user'
                 and (
                    upper(concat_ws(' ',
                        coalesce(
                            raw_item ->> 'status',
                            raw_item ->> 'status_produto',
                            raw_item ->> 'statusProduto',
                            raw_item ->> 'situacao',
                            raw_item ->> 'situaÃ§Ã£o',
                            raw_item ->> 'situacaoProduto',
                            raw_item ->> 'statusRetorno',
                            raw_item ->> 'resultado',
                            ''),
                        coalesce(
                            raw_item ->> 'mensagem',
                            raw_item ->> 'message',
                            raw_item ->> 'motivo',
                            raw_item ->> 'detalhe',
                            raw_item ->> 'observacao',
                            raw_item ->> 'pendencia',
                            ''))) like '%USUARIO%'
                    or upper(concat_ws(' ',
                        coalesce(
                            raw_item ->> 'status',
                            raw_item ->> 'status_produto',
                            raw_item ->> 'statusProduto',
                            raw_item ->> 'situacao',
                            raw_item ->> 'situaÃ§Ã£o',
                            raw_item ->> 'situacaoProduto',
                            raw_item ->> 'statusRetorno',
                            raw_item ->> 'resultado',
                            ''),
                        coalesce(
                            raw_item ->> 'mensagem',
                            raw_item ->> 'message',
                            raw_item ->> 'motivo',
                            raw_item ->> 'detalhe',
                            raw_item ->> 'observacao',
                            raw_item ->> 'pendencia',
                            ''))) like '%MANUAL%'
                 ) then 'application_issue'
            when application_status = 'failed' or status = 'needs_user' then 'application_issue'
            else 'return_received'
        end as status,
        received_at
    from monitor_mixfiscal_product_returns
    where (@branch_id is null or branch_id = @branch_id)
    order by branch_id, product_code, field_name, received_at desc, id desc
),
latest_audit as (
    select distinct on (branch_id, product_code, field_name)
        branch_id,
        product_code,
        field_name,
        old_value,
        new_value,
        occurred_at
    from monitor_audit_logs
    where action_type in ('product_return_applied', 'product_tax_normalized')
      and (@branch_id is null or branch_id = @branch_id)
    order by branch_id, product_code, field_name, occurred_at desc, id desc
),
latest_product_audit as (
    select
        branch_id,
        product_code,
        max(occurred_at) as occurred_at
    from monitor_audit_logs
    where action_type in ('product_return_applied', 'product_tax_normalized')
      and (@branch_id is null or branch_id = @branch_id)
    group by branch_id, product_code
)
select
    lf.branch_id,
    lf.product_code,
    max(lf.received_at) as received_at,
    coalesce(max(lpa.occurred_at), max(lf.received_at)) as activity_at,
    bool_or(lf.status = 'needs_review') as needs_review,
    bool_or(lf.status = 'application_issue') as application_issue,
    case
        when bool_or(lf.application_status = 'failed') then 'gestores_application_failed'
        when bool_or(lf.source_status = 'needs_user') then 'mixfiscal_requires_completion'
        else 'unknown_application_issue'
    end as application_issue_kind,
    bool_or(lf.status = 'corrected') as corrected,
    left(
        coalesce(
            (array_agg(
            concat_ws(' — ',
                coalesce(
                    nullif(lf.raw_item ->> 'status', ''),
                    nullif(lf.raw_item ->> 'status_produto', ''),
                    nullif(lf.raw_item ->> 'statusProduto', ''),
                    nullif(lf.raw_item ->> 'situacao', ''),
                    nullif(lf.raw_item ->> 'situaÃ§Ã£o', ''),
                    nullif(lf.raw_item ->> 'situacaoProduto', ''),
                    nullif(lf.raw_item ->> 'statusRetorno', ''),
                    nullif(lf.raw_item ->> 'resultado', '')),
                coalesce(
                    nullif(lf.raw_item ->> 'mensagem', ''),
                    nullif(lf.raw_item ->> 'message', ''),
                    nullif(lf.raw_item ->> 'motivo', ''),
                    nullif(lf.raw_item ->> 'justificativa', ''),
                    nullif(lf.raw_item ->> 'detalhe', ''),
                    nullif(lf.raw_item ->> 'detalhes', ''),
                    nullif(lf.raw_item ->> 'observacao', ''),
                    nullif(lf.raw_item ->> 'pendencia', ''),
                    nullif(lf.raw_item ->> 'solicitacao', ''),
                    nullif(lf.raw_item ->> 'instrucoes', '')))
            order by lf.received_at desc)
            filter (where lf.status = 'needs_review'))[1],
            ''),
        2000) as review_message,
    left(
        coalesce(
            (array_agg(nullif(trim(lf.application_message), '') order by lf.received_at desc)
            filter (where lf.application_status = 'failed'))[1],
            (array_agg(
                concat_ws(' — ',
                    coalesce(
                        nullif(lf.raw_item ->> 'status', ''),
                        nullif(lf.raw_item ->> 'status_produto', ''),
                        nullif(lf.raw_item ->> 'statusProduto', ''),
                        nullif(lf.raw_item ->> 'situacao', ''),
                        nullif(lf.raw_item ->> 'statusRetorno', ''),
                        nullif(lf.raw_item ->> 'resultado', '')),
                    coalesce(
                        nullif(lf.raw_item ->> 'mensagem', ''),
                        nullif(lf.raw_item ->> 'message', ''),
                        nullif(lf.raw_item ->> 'motivo', ''),
                        nullif(lf.raw_item ->> 'detalhe', ''),
                        nullif(lf.raw_item ->> 'observacao', ''),
                        nullif(lf.raw_item ->> 'pendencia', ''),
                        nullif(lf.raw_item ->> 'solicitacao', ''),
                        nullif(lf.raw_item ->> 'instrucoes', '')))
                order by lf.received_at desc)
            filter (where lf.source_status = 'needs_user'))[1],
            (array_agg(nullif(trim(lf.application_message), '') order by lf.received_at desc)
            filter (where lf.status = 'application_issue'))[1],
            ''),
        2000) as application_issue_message,
    array_agg(
        case
            when nullif(la.old_value, '') is not null or nullif(la.new_value, '') is not null
                then lf.field_name || ': ' || coalesce(nullif(la.old_value, ''), '-') || ' -> ' || coalesce(nullif(la.new_value, ''), '-')
            when nullif(lf.previous_value, '') is not null or nullif(lf.returned_value, '') is not null
                then lf.field_name || ': ' || coalesce(nullif(lf.previous_value, ''), '-') || ' -> ' || coalesce(nullif(lf.returned_value, ''), '-')
            else lf.field_name
        end
        order by lf.field_name
    ) as fields,
    array_agg(
        distinct coalesce(lf.module, '') || ':' || coalesce(lf.field_name, '') || ':' || coalesce(lf.status, '')
    ) as module_statuses
from latest_fields lf
left join latest_audit la
  on la.branch_id = lf.branch_id
 and la.product_code = lf.product_code
 and la.field_name = lf.field_name
left join latest_product_audit lpa
  on lpa.branch_id = lf.branch_id
 and lpa.product_code = lf.product_code
group by lf.branch_id, lf.product_code;
""", connection);
            // One parameter serves all three subqueries, so they always apply the same branch
            // scope.
            AddTextParameter(command, "branch_id", branchId);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                var key = ProductKey(GetString(reader, 0), GetString(reader, 1));
                // Rows for branches or products outside the requested set are skipped here, after
                // aggregation. The returned map can therefore never hold more keys than were
                // requested.
                if (!productKeys.Contains(key))
                {
                    continue;
                }

                // From here the column handling is identical to the small-set loop, and it depends
                // on the same column positions.
                var reviewMessage = GetString(reader, 8);
                var applicationIssueMessage = GetString(reader, 9);
                var applicationIssueKind = GetString(reader, 6);
                var fields = reader.IsDBNull(10)
                    ? Array.Empty<string>()
                    : reader.GetFieldValue<string[]>(10)
                        .Where(field => !string.IsNullOrWhiteSpace(field))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToArray();
                var topicStatuses = reader.IsDBNull(11)
                    ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    : BuildTopicStatuses(reader.GetFieldValue<string[]>(11));
                // Same precedence as the small-set path: needs_review, then application_issue,
                // then corrected, then return_received.
                var state = reader.GetBoolean(4)
                    ? "needs_review"
                    : reader.GetBoolean(5)
                        ? "application_issue"
                        : reader.GetBoolean(7)
                            ? "corrected"
                            : "return_received";
                states[key] = new ProductReturnState(
                    state,
                    reader.GetFieldValue<DateTimeOffset>(2),
                    reader.GetFieldValue<DateTimeOffset>(3),
                    reviewMessage,
                    applicationIssueMessage,
                    applicationIssueKind,
                    fields,
                    topicStatuses);
            }
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UndefinedTable)
        {
            // As in the small-set path, a missing table yields the states collected so far instead
            // of an error.
            return states;
        }

        return states;
    }

    /// <summary>
    /// Groups status strings by topic and reduces each group to one status with ResolveTopicStatus.
    /// Entries that cannot be parsed or that produce a blank topic are ignored, so the result may
    /// be empty.
    /// </summary>
    private static IReadOnlyDictionary<string, string> BuildTopicStatuses(IEnumerable<string> rawStatuses)
    {
        var grouped = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in rawStatuses)
        {
            // A split count of 3 keeps any further colons in the last part. For example,
            // "icms:cst:corrected" gives ["icms", "cst", "corrected"], while "a:b:c:d" gives ["a",
            // "b", "c:d"]. TrimEntries strips the spaces around each part.
            var parts = raw.Split(':', 3, StringSplitOptions.TrimEntries);
            // Accepts only module:field:status or module:status. A string with no colon gives one
            // part and is skipped.
            if (parts.Length is not (2 or 3))
            {
                continue;
            }

            // Three parts derive the topic from module and field, while two parts canonicalise the
            // module name alone.
            var topicKey = parts.Length == 3 ? TopicKey(parts[0], parts[1]) : CanonicalTopicKey(parts[0]);
            if (string.IsNullOrWhiteSpace(topicKey))
            {
                continue;
            }

            // The first status seen for a topic creates its list, and later ones append, so
            // several fields that map to one topic are resolved together.
            if (!grouped.TryGetValue(topicKey, out var values))
            {
                values = [];
                grouped[topicKey] = values;
            }

            // The status is the last part in both accepted shapes.
            values.Add(parts[^1]);
        }

        // The resulting map also compares keys ignoring case, matching the grouping dictionary.
        return grouped.ToDictionary(
            item => item.Key,
            item => ResolveTopicStatus(item.Value),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps a module name onto a shared topic key. Known aliases collapse to one name, and other
    /// names go through TopicKey. An empty or whitespace-only name returns an empty string, which
    /// BuildTopicStatuses then skips.
    /// </summary>
    private static string CanonicalTopicKey(string module)
    {
        // Lowercasing first makes the alias match case-insensitive. For example, " ICMS_Saida "
        // normalises to "icms_saida".
        var normalized = module.Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        // For example, "icms_saida" becomes "icms", "pis/cofins" becomes "pis_cofins", "cbs"
        // becomes "ibs_cbs" and "ncm_cest" becomes "ncm". Unlisted names fall through unchanged.
        var candidate = normalized switch
        {
            "icms" or "icms_saida" or "icms_entrada" => "icms",
            "pis_cofins" or "pis/cofins" or "pis" or "piscofins" => "pis_cofins",
            "ibs" or "cbs" or "ibs_cbs" => "ibs_cbs",
            "ncm_cest" => "ncm",
            _ => normalized,
        };

        // A value that differs from the input means an alias matched, and that alias result wins
        // without consulting TopicKey. Aliases that map to themselves, such as "icms", still go on
        // to TopicKey.
        if (!string.Equals(candidate, normalized, StringComparison.OrdinalIgnoreCase))
        {
            return candidate;
        }

        // If TopicKey cannot classify the name and returns "unknown", the normalised name is kept
        // instead. For example, an unrecognised "cest" would stay "cest" rather than becoming
        // "unknown".
        var inferred = TopicKey(normalized);
        return inferred == "unknown" ? normalized : inferred;
    }
}
