using Npgsql;
using NpgsqlTypes;

namespace MivaNia.Api.Services;

/// <summary>
/// One MixFiscal exchange per lock key across every MivaNia process on the support database: a lease
/// is a row of monitor_operation_locks (owner id, machine name, process id) held for two minutes and
/// renewed by a heartbeat. A row whose locked_until has passed may be taken by another owner; the old
/// holder then finds its heartbeat refused and its OwnershipLostToken cancelled.
/// </summary>
public sealed class MixFiscalCommunicationCoordinator(IMonitorDataService monitorData, IGestoresBootstrapService bootstrap)
    : IMixFiscalCommunicationCoordinator
{
    private const string DefaultLockKey = "mixfiscal:communication";
    private static readonly TimeSpan LeaseDuration = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan WaitInterval = TimeSpan.FromSeconds(1);
    internal static TimeSpan HeartbeatInterval { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Cancelled when the lease's row was lost to another owner; a lease of another kind never cancels.</summary>
    public static CancellationToken OwnershipLostToken(IDisposable lease) =>
        lease is Lease owned ? owned.OwnershipLost.Token : CancellationToken.None;

    public bool TryBegin(out IDisposable lease) => TryBegin(DefaultLockKey, out lease);

    public bool TryBegin(string lockKey, out IDisposable lease)
    {
        lease = TryBeginAsync(lockKey, CancellationToken.None).GetAwaiter().GetResult()!;
        return lease is not null;
    }

    public Task<IDisposable?> TryBeginAsync(CancellationToken cancellationToken) => TryBeginAsync(DefaultLockKey, cancellationToken);

    public async Task<IDisposable?> TryBeginAsync(string lockKey, CancellationToken cancellationToken)
    {
        var connectionString = DatabaseConnectionStrings.Support(monitorData.GetSettings().Gestores, bootstrap.SupportDatabaseName, 15);
        var ownerId = Guid.NewGuid().ToString("N");
        await using var connection = new NpgsqlConnection(connectionString);
        await connection.OpenAsync(cancellationToken);
        await using var command = new NpgsqlCommand("""
            insert into monitor_operation_locks (lock_key, owner_id, owner_name, owner_process_id, locked_until, acquired_at, heartbeat_at)
            values (@lock_key, @owner_id, @owner_name, @owner_process_id, now() + make_interval(secs => @seconds), now(), now())
            on conflict (lock_key) do update
            set owner_id = excluded.owner_id,
                owner_name = excluded.owner_name,
                owner_process_id = excluded.owner_process_id,
                locked_until = excluded.locked_until,
                acquired_at = excluded.acquired_at,
                heartbeat_at = excluded.heartbeat_at
            where monitor_operation_locks.locked_until <= now()
            returning owner_id;
            """, connection);
        command.Parameters.Add("lock_key", NpgsqlDbType.Text).Value = lockKey;
        command.Parameters.Add("owner_id", NpgsqlDbType.Text).Value = ownerId;
        command.Parameters.Add("owner_name", NpgsqlDbType.Text).Value = Environment.MachineName;
        command.Parameters.Add("owner_process_id", NpgsqlDbType.Integer).Value = Environment.ProcessId;
        command.Parameters.Add("seconds", NpgsqlDbType.Double).Value = LeaseDuration.TotalSeconds;
        return await command.ExecuteScalarAsync(cancellationToken) is null ? null : new Lease(connectionString, lockKey, ownerId);
    }

    public Task<IDisposable> WaitAsync(CancellationToken cancellationToken) => WaitAsync(DefaultLockKey, cancellationToken);

    /// <summary>Tries again every second until the key is free or the token is cancelled.</summary>
    public async Task<IDisposable> WaitAsync(string lockKey, CancellationToken cancellationToken)
    {
        while (true)
        {
            if (await TryBeginAsync(lockKey, cancellationToken) is { } lease)
            {
                return lease;
            }

            await Task.Delay(WaitInterval, cancellationToken);
        }
    }

    private sealed class Lease : IDisposable
    {
        private readonly string _connectionString;
        private readonly string _lockKey;
        private readonly string _ownerId;
        private readonly CancellationTokenSource _stop = new();
        private DateTimeOffset _lockedUntil = DateTimeOffset.UtcNow + LeaseDuration;
        private int _disposed;

        public CancellationTokenSource OwnershipLost { get; } = new();

        public Lease(string connectionString, string lockKey, string ownerId)
        {
            (_connectionString, _lockKey, _ownerId) = (connectionString, lockKey, ownerId);
            _ = HeartbeatAsync();
        }

        /// <summary>
        /// Renews the row while it is still this owner's. A refused renewal, or a database out of
        /// reach past locked_until, means the lease is lost.
        /// </summary>
        private async Task HeartbeatAsync()
        {
            try
            {
                while (true)
                {
                    await Task.Delay(HeartbeatInterval, _stop.Token);
                    try
                    {
                        await using var connection = new NpgsqlConnection(_connectionString);
                        await connection.OpenAsync(_stop.Token);
                        await using var command = Command(connection, """
                            update monitor_operation_locks
                            set locked_until = now() + make_interval(secs => @seconds), heartbeat_at = now()
                            where lock_key = @lock_key and owner_id = @owner_id;
                            """);
                        command.Parameters.Add("seconds", NpgsqlDbType.Double).Value = LeaseDuration.TotalSeconds;
                        var renewedAt = DateTimeOffset.UtcNow;
                        if (await command.ExecuteNonQueryAsync(_stop.Token) == 0)
                        {
                            break;
                        }

                        _lockedUntil = renewedAt + LeaseDuration;
                    }
                    catch (NpgsqlException) when (DateTimeOffset.UtcNow < _lockedUntil)
                    {
                    }
                }
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested)
            {
                return;
            }
            catch (NpgsqlException)
            {
            }

            OwnershipLost.Cancel();
        }

        /// <summary>Deletes the row only while it is still this owner's; an unreachable database leaves it to expire.</summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 1)
            {
                return;
            }

            _stop.Cancel();
            try
            {
                using var connection = new NpgsqlConnection(_connectionString);
                connection.Open();
                using var command = Command(connection, "delete from monitor_operation_locks where lock_key = @lock_key and owner_id = @owner_id;");
                command.ExecuteNonQuery();
            }
            catch (NpgsqlException)
            {
            }
        }

        private NpgsqlCommand Command(NpgsqlConnection connection, string sql)
        {
            var command = new NpgsqlCommand(sql, connection);
            command.Parameters.Add("lock_key", NpgsqlDbType.Text).Value = _lockKey;
            command.Parameters.Add("owner_id", NpgsqlDbType.Text).Value = _ownerId;
            return command;
        }
    }
}
