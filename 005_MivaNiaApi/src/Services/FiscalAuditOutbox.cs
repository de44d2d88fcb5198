/*
 * Records fiscal return payloads as rows in an outbox table on one PostgreSQL database, then later
 * copies pending rows into an audit log table on a second database. StoreAsync creates the table
 * if needed and inserts one row with a fresh event id, inside the caller's transaction.
 * DeliverAsync reads a batch of undelivered rows, expands each payload's "changes" array into one
 * audit insert per entry, and stamps delivered_at on the source row only after all of that row's
 * inserts have run.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MivaNia.Api.Models;
using Npgsql;
using NpgsqlTypes;

namespace MivaNia.Api.Services;

/// Guarda os retornos fiscais no Gestores e os entrega depois ao log de auditoria do banco de suporte.
internal static class FiscalAuditOutbox
{
    /// <summary>
    /// Uses the caller's connection and transaction, so the outbox row commits or rolls back
    /// together with the caller's other writes.
    /// </summary>
    internal static async Task StoreAsync(NpgsqlConnection connection, NpgsqlTransaction transaction,
        long product, int branch, object payload, CancellationToken token)
    {
        await using var command = new NpgsqlCommand(
            """
create table if not exists mivania_fiscal_outbox (
  event_id uuid primary key, product_id bigint not null, branch_id integer not null,
  payload jsonb not null, created_at timestamptz not null default now(), delivered_at timestamptz null);
insert into mivania_fiscal_outbox(event_id,product_id,branch_id,payload)
  values(@event,@product,@branch,@payload);
""", connection, transaction);
        command.Parameters.AddWithValue("event", Guid.NewGuid());
        command.Parameters.AddWithValue("product", product);
        command.Parameters.AddWithValue("branch", branch);
        // The payload is serialized with its property names unchanged, and DeliverAsync later
        // reads "changes", "productCode" and "roundId" from that JSON.
        command.Parameters.Add("payload", NpgsqlDbType.Jsonb).Value =
            JsonSerializer.Serialize(payload);
        await command.ExecuteNonQueryAsync(token);
    }

    internal static async Task DeliverAsync(
        GestoresConnectionSettingsDto settings, string supportDatabase, CancellationToken token)
    {
        await using var source = new NpgsqlConnection(DatabaseConnectionStrings.Gestores(settings));
        await source.OpenAsync(token);
        await using var exists = new NpgsqlCommand(
            "select to_regclass('mivania_fiscal_outbox') is not null", source);
        // to_regclass yields null for a missing relation, so delivery stops here when StoreAsync
        // has never created the table on this database.
        if (!Convert.ToBoolean(await exists.ExecuteScalarAsync(token))) return;

        var rows = new List<(Guid Event, int Branch, string Payload, DateTime Occurred)>();
        await using var read = new NpgsqlCommand(
            "select event_id,branch_id,payload::text,created_at from mivania_fiscal_outbox "
            + "where delivered_at is null order by created_at,event_id limit 100", source);
        // The reader is disposed before the loop, which frees the source connection for the later
        // mark updates.
        await using (var reader = await read.ExecuteReaderAsync(token))
            while (await reader.ReadAsync(token))
                rows.Add((reader.GetGuid(0), reader.GetInt32(1), reader.GetString(2), reader.GetDateTime(3)));
        if (rows.Count == 0) return;

        await using var dest = new NpgsqlConnection(
            DatabaseConnectionStrings.Support(settings, supportDatabase, 120));
        await dest.OpenAsync(token);
        foreach (var row in rows)
        {
            using var raw = JsonDocument.Parse(row.Payload);
            var root = raw.RootElement;
            // A payload without a "changes" array yields one placeholder element, so Read returns
            // "" for every key and one log row with an empty field name is still written.
            var changes = root.TryGetProperty("changes", out var arr) && arr.ValueKind == JsonValueKind.Array
                ? arr.EnumerateArray().ToArray()
                : [JsonSerializer.SerializeToElement(new { tipo = "fiscal_return" })];
            for (var i = 0; i < changes.Length; i++)
            {
                var change = changes[i];
                string Read(string key) => change.TryGetProperty(key, out var x) ? x.ToString() : "";
                var field = Read("FieldName");
                // For these three fields, the old and new values are value plus description
                // concatenated, e.g. "12" and "abc" give "12abc". Other fields use the id.
                var old = field is "ncm" or "cest" or "participa_lei_224_2025"
                    ? Read("OldValue") + Read("OldDescription")
                    : Read("OldId");
                var newValue = field is "ncm" or "cest" or "participa_lei_224_2025"
                    ? Read("NewValue") + Read("NewDescription")
                    : Read("NewId");
                // Deterministic key so that a redelivered change is not logged twice.
                var key = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes($"{row.Event}:{i}"))[..16]);
                await using var insert = new NpgsqlCommand(
                    """
insert into monitor_audit_logs(integration_event_id,occurred_at,action_type,entity_type,branch_id,
    product_code,field_name,source,details,new_data,round_id,old_value,new_value,old_data)
values(@event,@time,'product_tax_normalized','product',@branch,@product,@field,
    'MixFiscal retorno automatico',@details,@payload,@round,@old,@new,@before)
on conflict(integration_event_id) do nothing;
""", dest);
                insert.Parameters.AddWithValue("event", key);
                insert.Parameters.AddWithValue("time", row.Occurred);
                insert.Parameters.AddWithValue("branch", row.Branch.ToString(CultureInfo.InvariantCulture));
                // GetProperty throws when productCode is absent, which ends the whole batch, but
                // rows marked earlier stay delivered.
                insert.Parameters.AddWithValue("product", root.GetProperty("productCode").GetString() ?? "");
                insert.Parameters.AddWithValue("round",
                    root.TryGetProperty("roundId", out var r) ? r.ToString() : "");
                insert.Parameters.AddWithValue("field", field);
                insert.Parameters.AddWithValue("old", old);
                insert.Parameters.AddWithValue("new", newValue);
                insert.Parameters.AddWithValue("details", field + ": correção fiscal conferida e gravada no Gestores.");
                insert.Parameters.Add("payload", NpgsqlDbType.Jsonb).Value = JsonSerializer.Serialize(
                    new
                    {
                        provider = Read("TaxType"), current = Read("NewDescription"), changes = root
                    });
                insert.Parameters.Add("before", NpgsqlDbType.Jsonb).Value = JsonSerializer.Serialize(
                    new { provider = Read("TaxType"), previous = Read("OldDescription") });
                await insert.ExecuteNonQueryAsync(token);
            }
            // The two databases share no transaction. If the run fails before this update, the row
            // stays pending and is retried, and the conflict clause skips changes that were
            // already logged.
            await using var mark = new NpgsqlCommand(
                "update mivania_fiscal_outbox set delivered_at=now() where event_id=@event", source);
            mark.Parameters.AddWithValue("event", row.Event);
            await mark.ExecuteNonQueryAsync(token);
        }
    }
}
