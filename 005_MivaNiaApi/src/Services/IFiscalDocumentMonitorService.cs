using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

/// <summary>
/// The received NF-e documents (monitor_fiscal_documents in the support database) and the
/// distribution state the fiscal document engine reports for each branch.
/// </summary>
public interface IFiscalDocumentMonitorService
{
    Task<FiscalDocumentOverviewDto> GetOverviewAsync(IntegrationSettingsDto settings, FiscalDocumentQueryDto query, CancellationToken cancellationToken);
    Task<FiscalDocumentConsultResultDto> ConsultBranchAsync(IntegrationSettingsDto settings, string branchId, CancellationToken cancellationToken);
    Task<FiscalDocumentManifestResultDto> ManifestAsync(IntegrationSettingsDto settings, string branchId, string accessKey, FiscalDocumentManifestRequestDto request, CancellationToken cancellationToken);
    Task<FiscalDocumentFileDto> GetXmlAsync(IntegrationSettingsDto settings, string branchId, string accessKey, CancellationToken cancellationToken);
    Task<FiscalDocumentDetailsDto> GetDetailsAsync(IntegrationSettingsDto settings, string branchId, string accessKey, CancellationToken cancellationToken);
    Task<FiscalDocumentFileDto> GetDanfeAsync(IntegrationSettingsDto settings, string branchId, string accessKey, CancellationToken cancellationToken);
    Task MarkFiscalEntryWrittenAsync(GestoresConnectionSettingsDto settings, string branchId, string accessKey, long? gestoresEntryId, CancellationToken cancellationToken);
    /// <summary>Looks the key up in Gestores' entry notes; a found entry is marked on the document and its id returned.</summary>
    Task<long?> RefreshFiscalEntryWrittenAsync(GestoresConnectionSettingsDto settings, string branchId, string accessKey, CancellationToken cancellationToken);
}
