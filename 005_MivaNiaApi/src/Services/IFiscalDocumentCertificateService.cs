using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

/// <summary>
/// Per-branch A1 certificates for the fiscal document engine, kept protected in the support
/// database (monitor_fiscal_document_certificates), and the distribution state the engine reports.
/// </summary>
public interface IFiscalDocumentCertificateService
{
    Task<IReadOnlyList<FiscalDocumentCertificateStatusDto>> GetStatusesAsync(GestoresConnectionSettingsDto settings, IReadOnlyList<BranchIntegrationSettingsDto> branches, CancellationToken cancellationToken);
    Task<FiscalDocumentCertificateStatusDto> SaveAsync(GestoresConnectionSettingsDto settings, BranchIntegrationSettingsDto branch, string environment, bool enabled, byte[] pfx, string passphrase, CancellationToken cancellationToken);
    Task DeleteAsync(GestoresConnectionSettingsDto settings, string branchId, CancellationToken cancellationToken);
    Task<IReadOnlyList<FiscalDocumentEngineCompanyDto>> GetEngineCompaniesAsync(GestoresConnectionSettingsDto settings, CancellationToken cancellationToken);
    Task SaveNsuStateAsync(GestoresConnectionSettingsDto settings, FiscalDocumentNsuUpdateDto update, CancellationToken cancellationToken);
}
