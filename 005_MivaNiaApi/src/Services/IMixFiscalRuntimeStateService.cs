/*
 * Tracks MixFiscal runtime state per branch. An operation is claimed by its operationId and then
 * completed or released. When state is applied, its CNPJ, token-change flag and time can be
 * recorded and read back.
 */
using System.Threading;
using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

/// <summary>
/// The three outcomes of TryStartOperationAsync for one branchId and operationId pair.
/// </summary>
public enum MixFiscalRuntimeOperationStartResult
{
    Started,
    AlreadyCompleted,
    InProgress
}

public interface IMixFiscalRuntimeStateService
{
    Task<MixFiscalRuntimeOperationStartResult> TryStartOperationAsync(
        GestoresConnectionSettingsDto gestores,
        string branchId,
        string operationId,
        CancellationToken cancellationToken);

    Task CompleteOperationAsync(
        GestoresConnectionSettingsDto gestores,
        string branchId,
        string operationId,
        CancellationToken cancellationToken);

    Task ReleasePendingOperationAsync(
        GestoresConnectionSettingsDto gestores,
        string branchId,
        string operationId,
        CancellationToken cancellationToken);

    /// <summary>
    /// The return type is nullable, so callers must handle a branch with no state DTO.
    /// </summary>
    Task<MixFiscalRuntimeStateDto?> GetAsync(
        GestoresConnectionSettingsDto gestores,
        string branchId,
        CancellationToken cancellationToken);

    /// <summary>
    /// appliedAt is supplied by the caller as a DateTimeOffset rather than taken inside the call.
    /// </summary>
    Task RecordAppliedAsync(
        GestoresConnectionSettingsDto gestores,
        string branchId,
        string branchCnpj,
        bool tokenChanged,
        DateTimeOffset appliedAt,
        CancellationToken cancellationToken);
}
