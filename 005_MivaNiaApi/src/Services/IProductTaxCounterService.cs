/*
 * Contract for product tax counters per branch. RecordAsync writes a list of changes under an
 * operationId, and UpsertAsync takes a request DTO and returns the writes.
 */
using System.Threading;
using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

public interface IProductTaxCounterService
{
    /// <summary>
    /// Needs only a Gestores connection, while UpsertAsync takes the full integration settings.
    /// </summary>
    Task RecordAsync(
        GestoresConnectionSettingsDto settings,
        string branchId,
        string operationId,
        IReadOnlyList<ProductTaxCounterChange> changes,
        CancellationToken cancellationToken);

    /// <summary>Sets the branch counters a MixFiscal return carries (cest_ean = ICMS input CST).</summary>
    Task<IReadOnlyList<ProductTaxCounterWriteDto>> UpsertAsync(
        IntegrationSettingsDto settings,
        string branchId,
        ProductTaxCounterRequestDto request,
        CancellationToken cancellationToken);
}
