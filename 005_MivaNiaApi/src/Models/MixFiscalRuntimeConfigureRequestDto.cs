/*
 * Holds a request to change runtime settings for one CNPJ target, tagged by an operation
 * identifier; only TargetCnpj and OperationId have no defaults.
 */
namespace MivaNia.Api.Models;

/// <summary>
/// Schedule times stay unparsed strings, and each toggle is a nullable bool that is left null when
/// omitted.
/// </summary>
public sealed record MixFiscalRuntimeConfigureRequestDto(
    string? TargetCnpj,
    string OperationId,
    string? SendAt = null,
    string? SendAt2 = null,
    string? ReturnAt = null,
    bool? BranchEnabled = null,
    bool? PricingEnabled = null,
    bool? PricingSkipFiscalDocumentsWithoutAccessKey = null,
    bool? PricingApplyReleasedProductPrices = null,
    bool? PricingRequireProductPriceApproval = null,
    bool? FiscalEntryEnabled = null,
    bool? FiscalEntryAutomaticMode = null,
    bool? FiscalDocumentsMonitoringEnabled = null,
    bool? FiscalDocumentsStoreInGestoresManifestTables = null,
    bool? ProductReturnsApplyTaxCorrectionsToItems = null,
    string? Token = null,
    bool ClearToken = false);
