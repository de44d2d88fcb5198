using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

/// <summary>
/// The Prosoft accounting file is built from the ERP's sales, and no table this program reads holds
/// them: the export answers that the sales are not available (the route turns it into a 503).
/// </summary>
public sealed class ProsoftAccountingExportService : IProsoftAccountingExportService
{
    public Task<ProductReportFileDto> ExportSalesAsync(
        GestoresConnectionSettingsDto settings,
        DateOnly startDate,
        DateOnly endDate,
        string branchId,
        string companyCode,
        CancellationToken cancellationToken) =>
        throw new InvalidOperationException("Vendas nao disponiveis no Gestores configurado.");
}
