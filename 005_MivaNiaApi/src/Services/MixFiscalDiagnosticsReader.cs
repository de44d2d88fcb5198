/*
 * Reads recent diagnostic events for one branch from two PostgreSQL monitor tables and classifies
 * each one by keyword, without writing anything. ReadAsync opens an unpooled read-only connection
 * with short timeouts and merges communication events and return checks in the half-open window
 * [FromUtc, ToUtc). It fetches one row beyond Limit to detect truncation. Each row's title and
 * detail text goes through Subject, Phase, Status and Error. Those classifiers lower-case their
 * input and test substrings in a fixed order, so the first match wins.
 */
using System.Data;
using MivaNia.Api.Models;
using Garrobex.Integration;
using Npgsql;

namespace MivaNia.Api.Services;

/// <summary>Read-only branch diagnostics. No mutation, normalization or Mix Fiscal contact.</summary>
public static class MixFiscalDiagnosticsReader
{
    public static async Task<MixFiscalDiagnosticResult> ReadAsync(
        GestoresConnectionSettingsDto settings,
        string database,
        string branchId,
        MixFiscalDiagnosticRequest request,
        CancellationToken cancellationToken)
    {
        // Connect timeout is 5 s and command timeout 8 s. The Options string also makes every
        // transaction in the session read-only and caps statements at 8000 ms and lock waits at
        // 1000 ms.
        NpgsqlConnectionStringBuilder builder = new()
        {
            Host = settings.Host,
            Port = settings.Port,
            Database = database,
            Username = settings.User,
            Password = settings.Password,
            Timeout = 5,
            CommandTimeout = 8,
            Pooling = false,
            Options = "-c default_transaction_read_only=on -c statement_timeout=8000 -c lock_timeout=1000",
        };

        await using var connection = new NpgsqlConnection(builder.ConnectionString);
        await connection.OpenAsync(cancellationToken);
        // RepeatableRead gives both halves of the union one snapshot, so the two tables are read
        // at the same point in time.
        await using var transaction = await connection.BeginTransactionAsync(
            IsolationLevel.RepeatableRead,
            cancellationToken);
        // The reader uses column positions (0 id, 1 source, 2 time, 3 status, 4 title, 5 detail, 6
        // duration, 7 HTTP code, 8 item count), so both union branches must keep this order. Ties
        // on time are ordered by source and then id, which keeps the paging order stable.
        await using var command = new NpgsqlCommand(
            """
            select * from (
                select id, 'communication' as source, occurred_at, left(status,32) as status,
                       left(title,512) as title, left(coalesce(detail,''),4096) as detail,
                       duration_ms, null::int as status_code, null::int as items_count
                from monitor_communication_events
                where branch_id = @branch and occurred_at >= @from and occurred_at < @to
                union all
                select id, 'return_check', checked_at,
                       case when success then 'success' else 'failed' end,
                       left(endpoint_name,64), left(coalesce(message,''),4096),
                       null::int, status_code, items_count
                from monitor_mixfiscal_return_checks
                where branch_id = @branch and checked_at >= @from and checked_at < @to
            ) events order by occurred_at desc, source, id desc limit @limit
            """, connection, transaction);
        command.Parameters.AddWithValue("branch", branchId);
        command.Parameters.AddWithValue("from", request.FromUtc);
        command.Parameters.AddWithValue("to", request.ToUtc);
        // With Limit 50, up to 51 rows come back; a 51st row sets the truncated flag and only 50
        // are returned.
        command.Parameters.AddWithValue("limit", request.Limit + 1);

        List<MixFiscalDiagnosticEvent> rows = new();
        await using (var data = await command.ExecuteReaderAsync(cancellationToken))
        {
            while (await data.ReadAsync(cancellationToken))
            {
                // Title and detail are joined so the keyword classifiers see both fields.
                string text = data.GetString(4) + " " + data.GetString(5);
                string subject = Subject(text);
                // Communication rows have a null status code, so their HTTP value is always null.
                int? http = data.IsDBNull(7) ? null : data.GetInt32(7);
                // HTTP codes outside 100–599 and negative durations or item counts are reported as
                // null.
                rows.Add(new MixFiscalDiagnosticEvent(
                    data.GetInt64(0),
                    data.GetString(1),
                    data.GetFieldValue<DateTimeOffset>(2),
                    Status(data.GetString(3)),
                    data.GetString(1) == "return_check" ? "query" : Phase(text),
                    subject,
                    // Local technical evidence alone cannot identify the provider document.
                    // Do not expose partial Mix Fiscal identifiers or invent conformity states.
                    data.GetString(1) != "return_check" || subject == "unknown" ? "unknown" : $"divergencia/{subject}",
                    http is >= 100 and <= 599 ? http : null,
                    data.IsDBNull(6) || data.GetInt32(6) < 0 ? null : data.GetInt32(6),
                    data.IsDBNull(8) || data.GetInt32(8) < 0 ? null : data.GetInt32(8),
                    Error(text, http, Status(data.GetString(3)))));
            }
        }

        // Transaction is opened read-only; rollback is defensive and leaves no changes behind.
        await transaction.RollbackAsync(cancellationToken);
        return new MixFiscalDiagnosticResult(
            "mixfiscal-diagnostics-v1",
            request.TargetCnpj,
            request.FromUtc,
            request.ToUtc,
            DateTimeOffset.UtcNow,
            rows.Count > request.Limit,
            rows.Take(request.Limit).ToArray());
    }

    public static string Subject(string text)
    {
        text = text.ToLowerInvariant();
        // Order decides overlaps: text mentioning both "icms" and "cbs" yields "ibs_cbs".
        return text.Contains("ibs") || text.Contains("cbs") ? "ibs_cbs"
            : text.Contains("pis") || text.Contains("cofins") ? "pis_cofins"
            : text.Contains("icms") ? "icms"
            : text.Contains("ncm") || text.Contains("cest") ? "ncm_cest"
            : "unknown";
    }

    public static string Phase(string text)
    {
        text = text.ToLowerInvariant();
        // "apply" is tested first, so text containing both "enviado" and "processado" is classed
        // as apply, not send.
        return text.Contains("aplic") || text.Contains("processad") || text.Contains("corrig") ? "apply"
            : text.Contains("catalog") || text.Contains("catálogo") ? "catalog"
            : text.Contains("envio") || text.Contains("enviad") ? "send"
            : text.Contains("consult") || text.Contains("resposta") || text.Contains("diverg") ? "query"
            : "unknown";
    }

    /// <summary>
    /// Any value not listed, including an empty status, maps to "unknown".
    /// </summary>
    public static string Status(string text) => text.ToLowerInvariant() switch
    {
        "success" => "success",
        "failed" or "error" => "failed",
        "attention" or "warning" => "attention",
        _ => "unknown",
    };

    /// <summary>
    /// HTTP codes are checked before text. A failed row with 503 yields "provider_unavailable" even
    /// if its text mentions a timeout, and a null code skips the three HTTP checks.
    /// </summary>
    public static string Error(string text, int? http, string status)
    {
        if (status == "success") return "none";
        text = text.ToLowerInvariant();
        if (http is 401 or 403) return "credentials";
        if (http == 429) return "rate_limit";
        if (http >= 500) return "provider_unavailable";
        if (text.Contains("timeout") || text.Contains("cancel") || text.Contains("tempo esperado")) return "timeout_or_cancelled";
        if (text.Contains("banco") || text.Contains("npgsql") || text.Contains("postgres")) return "database";
        if (text.Contains("valid") || text.Contains("integridade")) return "validation";
        return "unknown";
    }
}
