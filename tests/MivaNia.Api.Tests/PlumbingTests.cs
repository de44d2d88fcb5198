/*
 * Tests the communication-event log and the operation lease directly through the services of the
 * running host, without HTTP, against the MonitorFiscal support database. Each test uses
 * GUID-based branch ids or lock keys, so rows left by other tests cannot change its counts. The
 * lease test also shortens the shared static heartbeat interval and restores it at the end.
 */
using Microsoft.Extensions.DependencyInjection;
using MivaNia.Api.Models;
using MivaNia.Api.Services;
using Npgsql;

namespace MivaNia.Api.Tests;

/// <summary>The communication log and the MixFiscal lease, as Program.cs registers them, on the support database.</summary>
public sealed class PlumbingTests(MivaNiaFactory factory) : IClassFixture<MivaNiaFactory>
{
    private readonly IServiceProvider _services = Start(factory);

    private static IServiceProvider Start(MivaNiaFactory factory)
    {
        factory.StartServer();
        return factory.Services;
    }

    private GestoresConnectionSettingsDto Gestores => _services.GetRequiredService<IMonitorDataService>().GetSettings().Gestores;

    [Fact]
    public async Task Communication_log_keeps_the_latest_event_of_each_point_and_clears_by_branch()
    {
        var events = _services.GetRequiredService<ICommunicationEventService>();
        // Two unique branch ids keep this test's log entries apart from every other entry.
        var (branch, other) = ($"p{Guid.NewGuid():N}", $"p{Guid.NewGuid():N}");
        await events.LogAsync(Gestores, new CommunicationEventCreateDto("MixFiscal API", "Monitor -> MixFiscal", "processing", "Envio iniciado", "1", branch), default);
        // A second event with the same system and direction on the same branch must replace the
        // first, so a single recent entry with the later values remains.
        await events.LogAsync(Gestores, new CommunicationEventCreateDto("MixFiscal API", "Monitor -> MixFiscal", "success", "Envio concluido", "2", branch, "Loja", 15), default);
        await events.LogAsync(Gestores, new CommunicationEventCreateDto("Gestores DB", "Monitor -> Gestores", "failed", "Outro", "3", other), default);

        var recent = Assert.Single(await events.GetRecentAsync(Gestores, branch, 10, default));
        Assert.Equal(("success", "Envio concluido", "2", "Loja", (int?)15), (recent.Status, recent.Title, recent.Detail, recent.BranchName, recent.DurationMs));
        Assert.Contains(await events.GetRecentAsync(Gestores, "all", 500, default), item => item.BranchId == other);

        // Clearing one branch removes exactly its one row and leaves the other branch's row.
        Assert.Equal(1, await events.ClearAsync(Gestores, branch, default));
        Assert.Empty(await events.GetRecentAsync(Gestores, branch, 10, default));
        Assert.Single(await events.GetRecentAsync(Gestores, other, 10, default));
    }

    [Fact]
    public async Task MixFiscal_lease_is_exclusive_until_disposed_and_reports_lost_ownership()
    {
        var coordinator = _services.GetRequiredService<IMixFiscalCommunicationCoordinator>();
        var key = $"test:{Guid.NewGuid():N}";
        var first = await coordinator.TryBeginAsync(key, default);
        Assert.NotNull(first);
        // While the first lease is not disposed, TryBeginAsync on the same key returns null
        // instead of waiting.
        Assert.Null(await coordinator.TryBeginAsync(key, default));
        first.Dispose();
        // After disposal, WaitAsync on the same key obtains the lease.
        using var second = await coordinator.WaitAsync(key, default);

        var heartbeat = MixFiscalCommunicationCoordinator.HeartbeatInterval;
        // A 100 ms heartbeat makes lost ownership show up quickly. The old value is restored in
        // finally because the static is shared by every coordinator.
        MixFiscalCommunicationCoordinator.HeartbeatInterval = TimeSpan.FromMilliseconds(100);
        try
        {
            using var third = await coordinator.WaitAsync($"{key}:b", default);
            var lost = MixFiscalCommunicationCoordinator.OwnershipLostToken(third);
            await using (var connection = new NpgsqlConnection(DatabaseConnectionStrings.Support(Gestores, "MonitorFiscal", 15)))
            {
                await connection.OpenAsync();
                // Rewriting owner_id in the lock table makes another owner hold the key, and
                // exactly one row must match.
                await using var takeover = new NpgsqlCommand("update monitor_operation_locks set owner_id = 'another-process' where lock_key = @key", connection);
                takeover.Parameters.AddWithValue("key", $"{key}:b");
                Assert.Equal(1, await takeover.ExecuteNonQueryAsync());
            }

            // Waits up to 5 s and stops early when the token fires. ContinueWith swallows the
            // cancellation, so the assertion below makes the decision.
            await Task.Delay(TimeSpan.FromSeconds(5), lost).ContinueWith(_ => { });
            Assert.True(lost.IsCancellationRequested);
            // The lease on the other key keeps its ownership.
            Assert.False(MixFiscalCommunicationCoordinator.OwnershipLostToken(second).IsCancellationRequested);
        }
        finally
        {
            MixFiscalCommunicationCoordinator.HeartbeatInterval = heartbeat;
        }
    }
}
