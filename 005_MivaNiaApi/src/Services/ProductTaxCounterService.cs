/*
 * Turns product tax field changes for a branch into per-topic correction counters in a PostgreSQL
 * support database. RecordAsync trims each change and maps its field to a topic with ResolveTopic.
 * It drops entries that have no branch, topic or product, or whose values did not change. In one
 * transaction, each entry first claims its state row, and only a claimed row raises the topic
 * total and overwrites the last-change row. Database and timeout failures are logged and
 * swallowed, so callers never see them.
 */
using Npgsql;
using System.Data.Common;
using System.Linq;
using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

public sealed partial class ProductTaxCounterService(
    IGestoresBootstrapService gestoresBootstrap,
    ILogger<ProductTaxCounterService> logger)
    : IProductTaxCounterService
{
    private readonly IGestoresBootstrapService _gestoresBootstrap = gestoresBootstrap;
    private readonly ILogger<ProductTaxCounterService> _logger = logger;

    public async Task RecordAsync(
        GestoresConnectionSettingsDto settings,
        string branchId,
        string? operationId,
        IReadOnlyList<ProductTaxCounterChange> changes,
        CancellationToken cancellationToken)
    {
        // branchId must be non-null because Trim is called on it; a blank branch makes the filter
        // below drop every entry, so nothing is written.
        var normalizedBranch = branchId.Trim();
        // A missing operation id gets a fresh 32-hex-digit GUID, so the call is treated as a new
        // event and its changes are not taken as a replay.
        var normalizedOperation = string.IsNullOrWhiteSpace(operationId)
            ? Guid.NewGuid().ToString("N")
            : operationId.Trim();
        // Null values become empty strings before comparing, and the comparison ignores case. A
        // change from " 123 " to "123" or from "abc" to "ABC" is dropped, and so is any field
        // ResolveTopic does not know.
        var entries = changes
            .Select(change => new CounterEntry(
                ResolveTopic(change.FieldName),
                change.ProductCode?.Trim() ?? string.Empty,
                change.FieldName?.Trim() ?? string.Empty,
                change.PreviousValue?.Trim() ?? string.Empty,
                change.CurrentValue?.Trim() ?? string.Empty))
            .Where(entry => !string.IsNullOrWhiteSpace(normalizedBranch)
                && !string.IsNullOrWhiteSpace(entry.TopicKey)
                && !string.IsNullOrWhiteSpace(entry.ProductCode)
                && !string.Equals(entry.PreviousValue, entry.CurrentValue, StringComparison.OrdinalIgnoreCase))
            .ToArray();

        // With nothing to record, no connection is opened.
        if (entries.Length == 0)
        {
            return;
        }

        try
        {
            await using var connection = new NpgsqlConnection(
                DatabaseConnectionStrings.Support(settings, _gestoresBootstrap.SupportDatabaseName, 120));
            await connection.OpenAsync(cancellationToken);
            await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

            // Holds the (topic, product) pairs claimed in this call. If ncm and cod_ncm both
            // change for product P, the first claims the row, and the second finds the event key
            // already stored but the pair in this set, so the ncm total rises by 2.
            var countedRows = new HashSet<(string, string)>();
            foreach (var entry in entries)
            {
                // Keying by operation alone makes a retried operation count nothing. ncm and
                // cod_ncm share a topic and state row, so the first of them to claim the row in
                // this call lets the other count too.
                var inserted = await UpsertCurrentStateAsync(
                    connection,
                    transaction,
                    normalizedBranch,
                    entry,
                    normalizedOperation,
                    cancellationToken);
                // An unclaimed row that was not counted earlier in this call means the same
                // operation is being replayed, so the total and the last-change row stay as they
                // are.
                if (!inserted && !countedRows.Contains((entry.TopicKey, entry.ProductCode)))
                {
                    continue;
                }

                countedRows.Add((entry.TopicKey, entry.ProductCode));
                await IncrementTotalAsync(connection, transaction, normalizedBranch, entry.TopicKey, cancellationToken);
                await UpsertLastChangeAsync(connection, transaction, normalizedBranch, entry, cancellationToken);
            }

            // Committing only after the loop means a failure on any entry leaves none of this
            // call's updates in the database.
            await transaction.CommitAsync(cancellationToken);
        }
        catch (Exception exception) when (exception is NpgsqlException or TimeoutException)
        {
            // Only Npgsql and timeout errors are swallowed, so cancellation and other exceptions
            // still reach the caller. Both usings are disposed before this runs, and disposing the
            // uncommitted transaction rolls it back.
            _logger.LogWarning(
                exception,
                "Nao foi possivel atualizar os contadores fiscais compactos da filial {BranchId}.",
                normalizedBranch);
        }
    }

    /// <summary>
    /// A true result means this call claimed the row. Because of "is distinct from", a stored key
    /// that is null counts as different and is claimed.
    /// </summary>
    private static async Task<bool> UpsertCurrentStateAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string branchId,
        CounterEntry entry,
        string eventKey,
        CancellationToken cancellationToken)
    {
        // Returns a row only on first insert or when the stored event key differs, so replaying
        // the same operation never counts twice.
        var command = new NpgsqlCommand(
            """
            insert into monitor_tax_correction_state (
                branch_id, topic_key, product_code, first_corrected_at, last_corrected_at, last_event_key)
            values (@branch_id, @topic_key, @product_code, now(), now(), @event_key)
            on conflict (branch_id, topic_key, product_code) do update
            set last_corrected_at = now(),
                last_event_key = excluded.last_event_key
            where monitor_tax_correction_state.last_event_key is distinct from excluded.last_event_key
            returning 1;
            """,
            connection,
            transaction);
        await using var disposableCommand = command;
        command.Parameters.AddWithValue("branch_id", branchId);
        command.Parameters.AddWithValue("topic_key", entry.TopicKey);
        command.Parameters.AddWithValue("product_code", entry.ProductCode);
        command.Parameters.AddWithValue("event_key", eventKey);
        // The row rejected by the conflict's where clause returns nothing, so ExecuteScalar gives
        // null and the result is false.
        return await command.ExecuteScalarAsync(cancellationToken) is not null;
    }

    /// <summary>
    /// The first correction for a branch and topic creates a count of 1. Later ones add 1 and move
    /// last_changed_at, while first_changed_at keeps its first value.
    /// </summary>
    private static async Task IncrementTotalAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string branchId,
        string topicKey,
        CancellationToken cancellationToken)
    {
        var command = new NpgsqlCommand(
            """
            insert into monitor_tax_correction_totals (
                branch_id, topic_key, correction_count, first_changed_at, last_changed_at)
            values (@branch_id, @topic_key, 1, now(), now())
            on conflict (branch_id, topic_key) do update
            set correction_count = monitor_tax_correction_totals.correction_count + 1,
                last_changed_at = now();
            """,
            connection,
            transaction);
        await using var disposableCommand = command;
        command.Parameters.AddWithValue("branch_id", branchId);
        command.Parameters.AddWithValue("topic_key", topicKey);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// The key is branch, product and field name, so ncm and cod_ncm keep separate rows even though
    /// they share a topic. Only the latest previous and current values are kept.
    /// </summary>
    private static async Task UpsertLastChangeAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string branchId,
        CounterEntry entry,
        CancellationToken cancellationToken)
    {
        var command = new NpgsqlCommand(
            """
            insert into monitor_product_tax_last_changes (
                branch_id, product_code, field_name, topic_key, previous_value, current_value, changed_at)
            values (@branch_id, @product_code, @field_name, @topic_key, @previous_value, @current_value, now())
            on conflict (branch_id, product_code, field_name) do update
            set topic_key = excluded.topic_key,
                previous_value = excluded.previous_value,
                current_value = excluded.current_value,
                changed_at = excluded.changed_at;
            """,
            connection,
            transaction);
        await using var disposableCommand = command;
        command.Parameters.AddWithValue("branch_id", branchId);
        command.Parameters.AddWithValue("product_code", entry.ProductCode);
        command.Parameters.AddWithValue("field_name", entry.FieldName);
        command.Parameters.AddWithValue("topic_key", entry.TopicKey);
        command.Parameters.AddWithValue("previous_value", entry.PreviousValue);
        command.Parameters.AddWithValue("current_value", entry.CurrentValue);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Matching happens after trimming and lowercasing, so " COD_NCM " gives "ncm". A null or
    /// unlisted field gives an empty topic, which RecordAsync drops.
    /// </summary>
    private static string ResolveTopic(string? fieldName)
    {
        return fieldName?.Trim().ToLowerInvariant() switch
        {
            "id_calc_icms" => "icms",
            "id_figura" => "pis_cofins",
            "id_calc_ibs_cbs" or "id_calc_ibs_cbs_detalhes" => "ibs_cbs",
            "ncm" or "cod_ncm" => "ncm",
            "cest" => "cest",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Every field holds a trimmed, non-null string, built in RecordAsync.
    /// </summary>
    private sealed record CounterEntry(
        string TopicKey,
        string ProductCode,
        string FieldName,
        string PreviousValue,
        string CurrentValue);
}
