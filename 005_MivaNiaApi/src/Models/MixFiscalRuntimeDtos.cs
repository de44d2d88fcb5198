/*
 * Sealed positional records that carry a runtime snapshot: the telemetry record nests the flags
 * record and the review summary, plus an optional operations record that defaults to null when
 * omitted.
 */
namespace MivaNia.Api.Models;

/// <summary>
/// SendAt, SendAt2 and ReturnAt are plain strings, so the type enforces no time format on them.
/// </summary>
public sealed record MixFiscalRuntimeTelemetryDto(
    string Capability,
    string TargetCnpj,
    string BranchId,
    string BranchName,
    string ConfigurationScope,
    string SendAt,
    string SendAt2,
    string ReturnAt,
    MixFiscalRuntimeFlagsDto Flags,
    bool TokenConfigured,
    DateTimeOffset? TokenUpdatedAt,
    DateTimeOffset? LastAppliedAt,
    MixFiscalRuntimeReviewSummaryDto Review,
    MixFiscalOperationsTelemetryDto? Operations = null);

public sealed record MixFiscalRuntimeFlagsDto(
    bool BranchEnabled,
    bool PricingEnabled,
    bool PricingSkipFiscalDocumentsWithoutAccessKey,
    bool PricingApplyReleasedProductPrices,
    bool PricingRequireProductPriceApproval,
    bool FiscalEntryEnabled,
    bool FiscalEntryAutomaticMode,
    bool FiscalDocumentsMonitoringEnabled,
    bool FiscalDocumentsStoreInGestoresManifestTables,
    bool ProductReturnsApplyTaxCorrectionsToItems);

/// <summary>
/// LastCompletedAt is nullable, so a summary can report pending items before any completion is
/// recorded.
/// </summary>
public sealed record MixFiscalRuntimeReviewSummaryDto(
    int PendingItems,
    DateTimeOffset? LastCompletedAt);

/// <summary>
/// Carries the same two nullable timestamps that the telemetry record exposes as TokenUpdatedAt and
/// LastAppliedAt.
/// </summary>
public sealed record MixFiscalRuntimeStateDto(
    DateTimeOffset? TokenUpdatedAt,
    DateTimeOffset? LastAppliedAt);
