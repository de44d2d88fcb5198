/*
 * Reports the operation identifier, an already-applied flag and runtime telemetry.
 */
namespace MivaNia.Api.Models;

public sealed record MixFiscalRuntimeResponseDto(string OperationId, bool AlreadyApplied, MixFiscalRuntimeTelemetryDto MixFiscalRuntime);
