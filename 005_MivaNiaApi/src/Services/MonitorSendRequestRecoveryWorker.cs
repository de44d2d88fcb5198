/*
 * Runs once after backend startup to close out send requests that a previous run left pending or
 * processing. After an initial wait it re-reads settings every minute until the Gestores
 * connection is configured. It then validates the support database, deletes operation locks held
 * by dead processes on this machine and, if no unexpired lock remains, marks requests older than
 * six hours as failed and logs a communication event. A skipped pass is retried a minute later.
 * The first pass that completes ends the worker, and so does any unexpected exception, which is
 * logged and not retried.
 */
using MivaNia.Api.Models;
using Npgsql;

namespace MivaNia.Api.Services;

public sealed class MonitorSendRequestRecoveryWorker : BackgroundService
{
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMinutes(1);
    private readonly IMonitorDataService _monitorData;
    private readonly IGestoresBootstrapService _gestoresBootstrap;
    private readonly ICommunicationEventService _communicationEvents;
    private readonly ILogger<MonitorSendRequestRecoveryWorker> _logger;

    public MonitorSendRequestRecoveryWorker(
        IMonitorDataService monitorData,
        IGestoresBootstrapService gestoresBootstrap,
        ICommunicationEventService communicationEvents,
        ILogger<MonitorSendRequestRecoveryWorker> logger)
    {
        _monitorData = monitorData;
        _gestoresBootstrap = gestoresBootstrap;
        _communicationEvents = communicationEvents;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Cancellation during this wait or any later delay is caught by the filtered catch
            // below, so shutdown ends the worker without logging an error.
            await Task.Delay(StartupDelay, stoppingToken);

            while (!stoppingToken.IsCancellationRequested)
            {
                // Settings are read again on every iteration, so a connection configured while the
                // backend runs is picked up on the next one-minute retry.
                var settings = _monitorData.GetSettings();
                if (!IsConfigured(settings))
                {
                    await Task.Delay(RetryDelay, stoppingToken);
                    continue;
                }

                var completed = await RecoverOnceAsync(settings, stoppingToken);
                if (completed)
                {
                    // Returning here ends ExecuteAsync, so recovery does not run again for the
                    // lifetime of the host.
                    return;
                }

                await Task.Delay(RetryDelay, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Because this catch sits outside the loop, a failure in any pass stops recovery for
            // good instead of waiting for another retry.
            _logger.LogError(exception, "Monitor send request recovery failed during backend startup.");
        }
    }

    /// <summary>
    /// Returns false when the pass was skipped and should be retried. Returns true once the
    /// stale-request update has run, even if it changed no rows.
    /// </summary>
    private async Task<bool> RecoverOnceAsync(IntegrationSettingsDto settings, CancellationToken cancellationToken)
    {
        var gestoresStatus = await _gestoresBootstrap.ValidateAndEnsureAsync(settings.Gestores, cancellationToken);
        if (!gestoresStatus.GestoresConnected || !gestoresStatus.SupportDatabaseReady)
        {
            _logger.LogWarning("Send request recovery skipped: {Message}", gestoresStatus.Message);
            return false;
        }

        await using var connection = new NpgsqlConnection(BuildSupportConnectionString(settings.Gestores));
        await connection.OpenAsync(cancellationToken);

        // Dead locks are cleared before the active-lock check, so a lock left by a crashed local
        // process does not block recovery until its locked_until expires.
        await ReleaseDeadLocalMixFiscalLockAsync(connection, cancellationToken);

        if (await HasActiveMixFiscalLockAsync(connection, cancellationToken))
        {
            _logger.LogInformation("Send request recovery skipped because a MixFiscal operation lock is active.");
            return false;
        }

        var recovered = await MarkStaleRequestsFailedAsync(connection, cancellationToken);
        if (recovered == 0)
        {
            _logger.LogInformation("Send request recovery completed with no stale requests.");
            return true;
        }

        // The event is written only when at least one request was changed, and its message
        // includes the number of rows updated.
        await _communicationEvents.LogAsync(settings.Gestores, new CommunicationEventCreateDto(
            "MonitorFiscal",
            "Monitor -> Gestores",
            "attention",
            "Solicitacoes antigas encerradas",
            $"{recovered} solicitacao(oes) antiga(s) que ficaram sem conclusao foram marcadas para revisao apos a inicializacao."), cancellationToken);
        _logger.LogInformation("Send request recovery marked {Count} stale request(s) as failed.", recovered);
        return true;
    }

    private static async Task ReleaseDeadLocalMixFiscalLockAsync(
        NpgsqlConnection connection,
        CancellationToken cancellationToken)
    {
        // Only unexpired locks whose owner_name matches this machine are read. Locks from other
        // hosts are never released here.
        var locks = new List<(string LockKey, string OwnerId, int? ProcessId)>();
        await using (var command = new NpgsqlCommand(
            """
            select lock_key, owner_id, owner_process_id
            from monitor_operation_locks
            where owner_name = @owner_name
              and locked_until > now()
            """,
            connection))
        {
            command.Parameters.AddWithValue("owner_name", Environment.MachineName);

            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                locks.Add((
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.IsDBNull(2) ? null : reader.GetInt32(2)));
            }
        }

        var currentProcessId = Environment.ProcessId;
        foreach (var lockInfo in locks)
        {
            // A lock is kept only if it has a process id that is either this process or a process
            // that is still running. For example, a lock with pid 4120 where no process 4120
            // exists makes IsProcessAlive return false, so the lock is deleted.
            if (lockInfo.ProcessId.HasValue &&
                (lockInfo.ProcessId.Value == currentProcessId ||
                IsProcessAlive(lockInfo.ProcessId.Value)))
            {
                continue;
            }

            // The delete matches both lock_key and owner_id, so a lock that another owner took
            // under the same key after the read is left alone.
            await using var command = new NpgsqlCommand(
                """
                delete from monitor_operation_locks
                where lock_key = @lock_key
                  and owner_id = @owner_id;
                """,
                connection);
            command.Parameters.AddWithValue("lock_key", lockInfo.LockKey);
            command.Parameters.AddWithValue("owner_id", lockInfo.OwnerId);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    /// <summary>
    /// GetProcessById throws ArgumentException when no process has the id, and both caught
    /// exceptions are treated as a dead process.
    /// </summary>
    private static bool IsProcessAlive(int processId)
    {
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Checks for any unexpired lock regardless of key or owner, including live locks held by this
    /// machine.
    /// </summary>
    private static async Task<bool> HasActiveMixFiscalLockAsync(
        NpgsqlConnection connection,
        CancellationToken cancellationToken)
    {
        await using var command = new NpgsqlCommand(
            """
            select exists (
                select 1
                from monitor_operation_locks
                where locked_until > now()
            );
            """,
            connection);

        var result = await command.ExecuteScalarAsync(cancellationToken);
        // A null scalar is read as no active lock.
        return (bool)(result ?? false);
    }

    private static async Task<int> MarkStaleRequestsFailedAsync(
        NpgsqlConnection connection,
        CancellationToken cancellationToken)
    {
        // Age comes from started_at, falling back to requested_at and then created_at. A
        // processing request started seven hours ago is failed, while one started five hours ago
        // is left alone. An existing last_response is kept.
        await using var command = new NpgsqlCommand(
            """
            update monitor_send_requests
            set status = 'failed',
                message = 'Solicitacao ficou sem conclusao apos reinicio do backend. Execute novamente se ainda for necessario.',
                last_response = coalesce(
                    last_response,
                    'Solicitacao ficou sem conclusao apos reinicio do backend. Execute novamente se ainda for necessario.'
                ),
                finished_at = now(),
                updated_at = now()
            where status in ('pending', 'processing')
              and coalesce(started_at, requested_at, created_at) < now() - interval '6 hours';
            """,
            connection);

        // The affected row count is what RecoverOnceAsync uses to decide whether to log an event.
        return await command.ExecuteNonQueryAsync(cancellationToken);
    }

    private string BuildSupportConnectionString(GestoresConnectionSettingsDto settings)
    {
        // Settings go through Resolve before use, and the database name comes from the bootstrap
        // service rather than from the settings.
        settings = GestoresConnectionXmlSettings.Resolve(settings);
        // With pooling off, disposing the connection closes it. Connecting times out after 5
        // seconds and each command after 30.
        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = settings.Host.Trim(),
            Port = settings.Port,
            Database = _gestoresBootstrap.SupportDatabaseName,
            Username = settings.User.Trim(),
            Password = settings.Password,
            Timeout = 5,
            CommandTimeout = 30,
            Pooling = false
        };

        return builder.ConnectionString;
    }

    private static bool IsConfigured(IntegrationSettingsDto settings)
    {
        // This is the same check that keeps the loop in ExecuteAsync waiting until a connection is
        // configured.
        return GestoresConnectionXmlSettings.IsConfigured(settings.Gestores);
    }
}
