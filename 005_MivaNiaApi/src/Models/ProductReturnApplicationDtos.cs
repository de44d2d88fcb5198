/*
 * Immutable records hold product counts (read or analyzed, applied, skipped, failed, changed): a
 * final result with summary lines and per-item entries, and a progress snapshot broken down by
 * module.
 */
namespace MivaNia.Api.Models;

public sealed record ProductReturnApplicationResultDto(
    DateTimeOffset AppliedAt,
    int ProductsRead,
    int ProductsApplied,
    int ProductsSkipped,
    int ProductsFailed,
    int ProductsChanged,
    IReadOnlyList<string> SummaryLines,
    IReadOnlyList<ProductReturnApplicationItemDto> Items);

/// <summary>
/// The current-product and branch fields default to 0 or null, so callers may leave them out.
/// </summary>
public sealed record ProductReturnApplicationProgressDto(
    int ProductsTotal,
    int ProductsAnalyzed,
    int ProductsApplied,
    int ProductsSkipped,
    int ProductsFailed,
    int ProductsChanged,
    IReadOnlyList<ProductReturnApplicationModuleProgressDto> Modules,
    int CurrentProductIndex = 0,
    string? CurrentProductCode = null,
    string? CurrentProductDescription = null,
    string? CurrentBranchName = null);

/// <summary>
/// Unlike the overall progress record, module progress has no skipped count.
/// </summary>
public sealed record ProductReturnApplicationModuleProgressDto(
    string Module,
    string Label,
    int ProductsTotal,
    int ProductsAnalyzed,
    int ProductsApplied,
    int ProductsFailed,
    int ProductsChanged);
