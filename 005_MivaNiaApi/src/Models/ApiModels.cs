/*
 * Plain immutable records that carry dashboard totals, queue counts, per-branch diagnostics and
 * lock state as values, with no behaviour of their own.
 */
namespace MivaNia.Api.Models;

public sealed record DashboardSummaryDto(
    string Status,
    string Message,
    int ActiveBranches,
    int BranchesAttention,
    int PendingDocuments,
    int OpenDivergences,
    DateTimeOffset LastSync);

public sealed record QueueStatusDto(
    string Name,
    string Description,
    int Pending,
    int ProcessedToday,
    int Failed);

/// <summary>
/// Nullable timestamps let a branch report a step with no recorded time, and Issues is typed
/// read-only, so callers cannot add to it through this record.
/// </summary>
public sealed record BranchDiagnosticDto(
    string BranchId,
    string BranchName,
    string Cnpj,
    string Status,
    string Summary,
    IReadOnlyList<string> Issues,
    DateTimeOffset? LastSped0200At,
    DateTimeOffset? LastPricingAt,
    DateTimeOffset? LastFiscalEntryAt,
    DateTimeOffset? LastReturnCheckAt,
    int PendingFiscalDocuments,
    int FailedReturnApplications);

/// <summary>
/// Owner and timing fields are nullable, so a status can carry only IsActive and Message.
/// </summary>
public sealed record MixFiscalLockStatusDto(
    bool IsActive,
    string? OwnerName,
    int? OwnerProcessId,
    DateTimeOffset? AcquiredAt,
    DateTimeOffset? LockedUntil,
    DateTimeOffset? HeartbeatAt,
    string Message);
