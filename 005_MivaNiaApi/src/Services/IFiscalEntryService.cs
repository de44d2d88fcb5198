/*
 * Contract for the fiscal entry workflow. It covers syncing classified entries, uploading or
 * launching a manual XML, listing and summarising documents, and keeping operation rules per
 * branch. It also covers retrying, releasing, repairing, removing and launching a stored document
 * by its documentId. Calls that only read documents or edit rules take
 * GestoresConnectionSettingsDto, while calls that act on a document mostly take the wider
 * IntegrationSettingsDto. BuildLaunchPlanAsync and LaunchAsync both work from a documentId, and
 * nothing in the interface forces one to be called before the other.
 */
using System.Threading;
using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

public interface IFiscalEntryService
{
    Task<FiscalEntrySyncResultDto> SyncClassifiedAsync(IntegrationSettingsDto settings, CancellationToken cancellationToken);
    Task<FiscalEntryXmlUploadResultDto> UploadManualXmlAsync(IntegrationSettingsDto settings, string fileName, string xml, CancellationToken cancellationToken);
    /// <summary>
    /// Takes the same fileName and xml pair as UploadManualXmlAsync but returns a launch result
    /// rather than an upload result.
    /// </summary>
    Task<FiscalEntryLaunchResultDto> LaunchManualXmlAsync(IntegrationSettingsDto settings, string fileName, string xml, CancellationToken cancellationToken);
    /// <summary>
    /// status is a plain string and limit a plain int; the signature sets no allowed values or
    /// bounds for either.
    /// </summary>
    Task<IReadOnlyList<FiscalEntryDocumentDto>> GetDocumentsAsync(GestoresConnectionSettingsDto settings, string status, int limit, CancellationToken cancellationToken);
    Task<FiscalEntrySummaryDto> GetSummaryAsync(GestoresConnectionSettingsDto settings, CancellationToken cancellationToken);
    /// <summary>
    /// Rules and the options for them are both read per branchId.
    /// </summary>
    Task<IReadOnlyList<FiscalEntryOperationRuleDto>> GetOperationRulesAsync(GestoresConnectionSettingsDto settings, string branchId, CancellationToken cancellationToken);
    Task<IReadOnlyList<FiscalEntryOperationOptionDto>> GetOperationOptionsAsync(GestoresConnectionSettingsDto settings, string branchId, CancellationToken cancellationToken);
    /// <summary>
    /// Returns the stored rule built from the upsert DTO, while DeleteOperationRuleAsync removes a
    /// rule by its numeric ruleId only.
    /// </summary>
    Task<FiscalEntryOperationRuleDto> UpsertOperationRuleAsync(GestoresConnectionSettingsDto settings, FiscalEntryOperationRuleUpsertDto rule, CancellationToken cancellationToken);
    Task DeleteOperationRuleAsync(GestoresConnectionSettingsDto settings, long ruleId, CancellationToken cancellationToken);
    Task<FiscalEntryDocumentDto> RetryAsync(IntegrationSettingsDto settings, long documentId, CancellationToken cancellationToken);
    Task<FiscalEntryDocumentDto> ReleaseAsync(IntegrationSettingsDto settings, long documentId, CancellationToken cancellationToken);
    /// <summary>
    /// This call and the ones up to UpdateSupplierFractionAsync repair product data on one
    /// document: they activate inactive products, list pending links, link a supplier product, and
    /// read or update supplier fractions.
    /// </summary>
    Task<FiscalEntryProductActivationResultDto> ActivateInactiveProductsAsync(IntegrationSettingsDto settings, long documentId, CancellationToken cancellationToken);
    Task<IReadOnlyList<FiscalEntryPendingProductLinkDto>> GetPendingProductLinksAsync(IntegrationSettingsDto settings, long documentId, CancellationToken cancellationToken);
    /// <summary>
    /// branchId and query are both nullable, so a search can be made without either.
    /// </summary>
    Task<IReadOnlyList<FiscalEntryGestoresProductOptionDto>> SearchGestoresProductsAsync(GestoresConnectionSettingsDto settings, string? branchId, string? query, int limit, CancellationToken cancellationToken);
    Task<FiscalEntryProductLinkResultDto> LinkSupplierProductAsync(IntegrationSettingsDto settings, long documentId, FiscalEntryProductLinkRequestDto request, CancellationToken cancellationToken);
    Task<IReadOnlyList<FiscalEntrySupplierFractionItemDto>> GetSupplierFractionItemsAsync(IntegrationSettingsDto settings, long documentId, CancellationToken cancellationToken);
    Task<FiscalEntrySupplierFractionUpdateResultDto> UpdateSupplierFractionAsync(IntegrationSettingsDto settings, long documentId, FiscalEntrySupplierFractionUpdateRequestDto request, CancellationToken cancellationToken);
    /// <summary>
    /// Only needs a Gestores connection, unlike the retry, release and launch calls.
    /// </summary>
    Task RemoveAsync(GestoresConnectionSettingsDto settings, long documentId, CancellationToken cancellationToken);
    Task<FiscalEntryLaunchPlanDto> BuildLaunchPlanAsync(IntegrationSettingsDto settings, long documentId, CancellationToken cancellationToken);
    Task<FiscalEntryLaunchResultDto> LaunchAsync(IntegrationSettingsDto settings, long documentId, CancellationToken cancellationToken);
}
