/*
 * Contract for gating MixFiscal communication through disposable leases, with or without a
 * lockKey. TryBegin reports failure as false and TryBeginAsync as null, while WaitAsync returns a
 * non-nullable lease. Disposing the lease is left to the caller.
 */
namespace MivaNia.Api.Services;

public interface IMixFiscalCommunicationCoordinator
{
    bool TryBegin(out IDisposable lease);
    bool TryBegin(string lockKey, out IDisposable lease);
    Task<IDisposable?> TryBeginAsync(CancellationToken cancellationToken);
    Task<IDisposable?> TryBeginAsync(string lockKey, CancellationToken cancellationToken);
    Task<IDisposable> WaitAsync(CancellationToken cancellationToken);
    Task<IDisposable> WaitAsync(string lockKey, CancellationToken cancellationToken);
}
