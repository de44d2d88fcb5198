/*
 * Exports sales for a DateOnly range, a branch and a company code as a report file over a Gestores
 * connection.
 */
using System.Threading;
using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

public interface IProsoftAccountingExportService
{
    Task<ProductReportFileDto> ExportSalesAsync(
        GestoresConnectionSettingsDto settings,
        DateOnly startDate,
        DateOnly endDate,
        string branchId,
        string companyCode,
        CancellationToken cancellationToken);
}
