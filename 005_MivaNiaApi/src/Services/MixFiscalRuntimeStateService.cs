/*
 * Keeps per-branch runtime state in a PostgreSQL support database reached through the gestores
 * connection settings: when a branch's token last changed, when settings were last applied, and a
 * ledger of operation ids that stops the same id from starting twice for a branch. Each public
 * method builds its own unpooled connection, opens it, and makes sure both tables exist before
 * running its query. Table creation runs once per host, port, database and user scope, guarded by
 * a semaphore and a cached scope string shared across calls. Operation ids go from pending to
 * completed, or are deleted when released or when they expire.
 */
using System.Text.Json;
using Npgsql;
using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

public sealed class MixFiscalRuntimeStateService : IMixFiscalRuntimeStateService
{
    private readonly IGestoresBootstrapService _gestoresBootstrap;
    /// <summary>
    /// Single-slot gate, so only one caller at a time runs the create-table batch.
    /// </summary>
    private readonly SemaphoreSlim _schemaGate = new(1, 1);
    /// <summary>
    /// Only the last ensured scope is remembered, so alternating between two scopes reruns the
    /// create batch on each switch.
    /// </summary>
    private string? _ensuredSchemaScope;

    public MixFiscalRuntimeStateService(IGestoresBootstrapService gestoresBootstrap)
    {
        _gestoresBootstrap = gestoresBootstrap;
    }

    /// <summary>
    /// A branch with no row yields both values null, and a null column maps to null instead of
    /// throwing.
    /// </summary>
    public async Task<MixFiscalRuntimeStateDto> GetAsync(
        GestoresConnectionSettingsDto gestores,
        string branchId,
        CancellationToken cancellationToken)
    {
        var runtimeConnection = BuildConnection(gestores);

        await using var connection = new NpgsqlConnection(runtimeConnection.ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await EnsureTableAsync(connection, runtimeConnection.SchemaScope, cancellationToken);

        await using var command = new NpgsqlCommand(
            """
            select token_updated_at, last_applied_at
            from monitor_mixfiscal_runtime_state
            where branch_id = @branch_id;
            """,
            connection);

        command.Parameters.Add("branch_id", NpgsqlTypes.NpgsqlDbType.Text).Value = branchId;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            return new MixFiscalRuntimeStateDto(null, null);
        }

        return new MixFiscalRuntimeStateDto(
            reader.IsDBNull(0) ? null : reader.GetFieldValue<DateTimeOffset>(0),
            reader.IsDBNull(1) ? null : reader.GetFieldValue<DateTimeOffset>(1));
    }

    /// <summary>
    /// Upserts the row keyed by branch_id, so repeated calls update a branch's single row instead
    /// of failing on the primary key.
    /// </summary>
    public async Task RecordAppliedAsync(
        GestoresConnectionSettingsDto gestores,
        string branchId,
        string branchCnpj,
        bool tokenChanged,
        DateTimeOffset appliedAt,
        CancellationToken cancellationToken)
    {
        var runtimeConnection = BuildConnection(gestores);

        await using var connection = new NpgsqlConnection(runtimeConnection.ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await EnsureTableAsync(connection, runtimeConnection.SchemaScope, cancellationToken);

        await using var command = new NpgsqlCommand(
            """
            insert into monitor_mixfiscal_runtime_state (
                branch_id,
                branch_cnpj,
                token_updated_at,
                last_applied_at,
                updated_at
            )
            values (
                @branch_id,
                @branch_cnpj,
                @token_updated_at,
                @last_applied_at,
                now()
            )
            on conflict (branch_id) do update
            set branch_cnpj = excluded.branch_cnpj,
                token_updated_at = coalesce(excluded.token_updated_at, monitor_mixfiscal_runtime_state.token_updated_at),
                last_applied_at = excluded.last_applied_at,
                updated_at = now();
            """,
            connection);

        command.Parameters.Add("branch_id", NpgsqlTypes.NpgsqlDbType.Text).Value = branchId;
        command.Parameters.Add("branch_cnpj", NpgsqlTypes.NpgsqlDbType.Text).Value = branchCnpj;
        // Null is sent when the token is unchanged, and the coalesce in the conflict clause then
        // keeps the stored time. Example: a call with tokenChanged true at T stores T; a later
        // call with false keeps T while last_applied_at moves forward.
        command.Parameters.Add("token_updated_at", NpgsqlTypes.NpgsqlDbType.TimestampTz).Value =
            tokenChanged ? appliedAt : DBNull.Value;
        command.Parameters.Add("last_applied_at", NpgsqlTypes.NpgsqlDbType.TimestampTz).Value = appliedAt;

        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Double-checked: the unlocked test skips the gate on the common path, and the test is
    /// repeated after the wait because another caller may have finished the batch meanwhile.
    /// </summary>
    private async Task EnsureTableAsync(
        NpgsqlConnection connection,
        string schemaScope,
        CancellationToken cancellationToken)
    {
        if (string.Equals(_ensuredSchemaScope, schemaScope, StringComparison.Ordinal))
        {
            return;
        }

        await _schemaGate.WaitAsync(cancellationToken);
        try
        {
            if (string.Equals(_ensuredSchemaScope, schemaScope, StringComparison.Ordinal))
            {
                return;
            }

            await using var command = new NpgsqlCommand(
                """
                create table if not exists monitor_mixfiscal_runtime_state (
                    branch_id text primary key,
                    branch_cnpj text not null,
                    token_updated_at timestamptz null,
                    last_applied_at timestamptz not null,
                    updated_at timestamptz not null default now()
                );

                create index if not exists ix_monitor_mixfiscal_runtime_state_cnpj
                    on monitor_mixfiscal_runtime_state (branch_cnpj);

                create table if not exists monitor_mixfiscal_runtime_operations (
                    branch_id text not null,
                    operation_id text not null,
                    status text not null,
                    created_at timestamptz not null default now(),
                    completed_at timestamptz null,
                    primary key (branch_id, operation_id)
                );

                create index if not exists ix_monitor_mixfiscal_runtime_operations_expiry
                    on monitor_mixfiscal_runtime_operations (status, created_at);
                """,
                connection);

            await command.ExecuteNonQueryAsync(cancellationToken);
            // Set only after the batch succeeds, so a failed or cancelled batch is tried again on
            // the next call.
            _ensuredSchemaScope = schemaScope;
        }
        finally
        {
            // In finally so a failing or cancelled batch cannot leave the gate held and block
            // every later caller.
            _schemaGate.Release();
        }
    }

    private async Task ExecuteOperationStateAsync(
        GestoresConnectionSettingsDto gestores,
        string branchId,
        string operationId,
        string sql,
        CancellationToken cancellationToken)
    {
        var runtimeConnection = BuildConnection(gestores);

        await using var connection = new NpgsqlConnection(runtimeConnection.ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await EnsureTableAsync(connection, runtimeConnection.SchemaScope, cancellationToken);

        await using var command = new NpgsqlCommand(sql, connection);
        command.Parameters.Add("branch_id", NpgsqlTypes.NpgsqlDbType.Text).Value = branchId;
        command.Parameters.Add("operation_id", NpgsqlTypes.NpgsqlDbType.Text).Value = operationId;
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Deletes pending rows older than 5 minutes, so an id left pending that long can be started
    /// again, and completed rows older than 30 days; ids beginning with "run:" are never removed by
    /// this sweep.
    /// </summary>
    private static async Task ExpireOperationsAsync(NpgsqlConnection connection, CancellationToken cancellationToken)
    {
        await using var command = new NpgsqlCommand(
            """
            delete from monitor_mixfiscal_runtime_operations
            where operation_id not like 'run:%'
              and ((status = 'pending' and created_at < now() - interval '5 minutes')
               or (status = 'completed' and completed_at < now() - interval '30 days'));
            """,
            connection);

        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// The database is always the bootstrap support database, not one taken from the settings.
    /// Pooling is off, so each call opens a new physical connection, with a 5 second connect
    /// timeout and a 20 second command timeout.
    /// </summary>
    private RuntimeConnection BuildConnection(GestoresConnectionSettingsDto gestores)
    {
        var normalized = GestoresConnectionXmlSettings.Resolve(gestores);
        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = normalized.Host.Trim(),
            Port = normalized.Port,
            Database = _gestoresBootstrap.SupportDatabaseName,
            Username = normalized.User.Trim(),
            Password = normalized.Password,
            Timeout = 5,
            CommandTimeout = 20,
            Pooling = false
        };

        // Built from the trimmed host and user and leaves out the password, so a password change
        // alone does not rerun the create batch. Example: host " db ", port 5432 and user "app"
        // give "db:5432/" followed by the support database name and "/app".
        var schemaScope = $"{normalized.Host.Trim()}:{normalized.Port}/{_gestoresBootstrap.SupportDatabaseName}/{normalized.User.Trim()}";
        return new RuntimeConnection(builder.ConnectionString, schemaScope);
    }

    /// <summary>
    /// Returns Started when this call inserted the pending row, AlreadyCompleted when the id already
    /// completed, otherwise InProgress.
    /// </summary>
    public async Task<MixFiscalRuntimeOperationStartResult> TryStartOperationAsync(
        GestoresConnectionSettingsDto gestores,
        string branchId,
        string operationId,
        CancellationToken cancellationToken)
    {
        var runtimeConnection = BuildConnection(gestores);

        await using var connection = new NpgsqlConnection(runtimeConnection.ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await EnsureTableAsync(connection, runtimeConnection.SchemaScope, cancellationToken);
        // The sweep runs before the insert, so an expired pending row is deleted first and this
        // call can claim the id.
        await ExpireOperationsAsync(connection, cancellationToken);

        await using var insert = new NpgsqlCommand(
            """
            insert into monitor_mixfiscal_runtime_operations (
                branch_id,
                operation_id,
                status,
                created_at,
                completed_at
            )
            values (@branch_id, @operation_id, 'pending', now(), null)
            on conflict (branch_id, operation_id) do nothing
            returning operation_id;
            """,
            connection);
        insert.Parameters.Add("branch_id", NpgsqlTypes.NpgsqlDbType.Text).Value = branchId;
        insert.Parameters.Add("operation_id", NpgsqlTypes.NpgsqlDbType.Text).Value = operationId;
        // The returning clause produces a row only when this call inserted; on conflict nothing is
        // returned and the scalar is null.
        if (await insert.ExecuteScalarAsync(cancellationToken) is not null)
        {
            return MixFiscalRuntimeOperationStartResult.Started;
        }

        await using var status = new NpgsqlCommand(
            """
            select status
            from monitor_mixfiscal_runtime_operations
            where branch_id = @branch_id
              and operation_id = @operation_id;
            """,
            connection);
        status.Parameters.Add("branch_id", NpgsqlTypes.NpgsqlDbType.Text).Value = branchId;
        status.Parameters.Add("operation_id", NpgsqlTypes.NpgsqlDbType.Text).Value = operationId;
        // If the row was deleted between the two statements, for example by a release, the value
        // is null and the result falls to InProgress.
        var value = await status.ExecuteScalarAsync(cancellationToken);
        var currentStatus = value?.ToString();
        // Compared case-insensitively; any status other than completed, including pending, counts
        // as still in progress.
        return string.Equals(currentStatus, "completed", StringComparison.OrdinalIgnoreCase)
            ? MixFiscalRuntimeOperationStartResult.AlreadyCompleted
            : MixFiscalRuntimeOperationStartResult.InProgress;
    }

    /// <summary>
    /// Only a pending row is changed; completing an unknown, expired or already completed id
    /// affects no rows and raises no error.
    /// </summary>
    public async Task CompleteOperationAsync(
        GestoresConnectionSettingsDto gestores,
        string branchId,
        string operationId,
        CancellationToken cancellationToken)
    {
        await ExecuteOperationStateAsync(
            gestores,
            branchId,
            operationId,
            """
            update monitor_mixfiscal_runtime_operations
            set status = 'completed',
                completed_at = now()
            where branch_id = @branch_id
              and operation_id = @operation_id
              and status = 'pending';
            """,
            cancellationToken);
    }

    /// <summary>
    /// Drops a pending claim so the same id can be started again; a completed row is left as it is.
    /// </summary>
    public async Task ReleasePendingOperationAsync(
        GestoresConnectionSettingsDto gestores,
        string branchId,
        string operationId,
        CancellationToken cancellationToken)
    {
        await ExecuteOperationStateAsync(
            gestores,
            branchId,
            operationId,
            """
            delete from monitor_mixfiscal_runtime_operations
            where branch_id = @branch_id
              and operation_id = @operation_id
              and status = 'pending';
            """,
            cancellationToken);
    }

    /// <summary>
    /// Pairs the connection string with the scope key that EnsureTableAsync compares against.
    /// </summary>
    private sealed record RuntimeConnection(string ConnectionString, string SchemaScope);
}
