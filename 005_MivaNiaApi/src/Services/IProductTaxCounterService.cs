using System.Threading;
using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

public interface IProductTaxCounterService
{
    /// <summary>
    /// Changes are recorded under an operation id for one branch.
    /// </summary>
    Task RecordAsync(
        GestoresConnectionSettingsDto settings,
        string branchId,
        string operationId,
        IReadOnlyList<ProductTaxCounterChange> changes,
        CancellationToken cancellationToken);
}
