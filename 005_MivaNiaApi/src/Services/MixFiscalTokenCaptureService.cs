/*
 * Declares the result shape and contract for automatically capturing a missing MixFiscal token.
 */
using System.Text.Json;

namespace MivaNia.Api.Services;

public sealed record MixFiscalTokenCaptureResult(bool Success, bool Captured, string Message);

public interface IMixFiscalTokenCaptureService
{
    Task<MixFiscalTokenCaptureResult> CaptureMissingAutomaticallyAsync(CancellationToken cancellationToken);
}
