/*
 * Reads tax details for one product in one branch; the result is nullable.
 */
using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

public interface IProductTaxDetailsService
{
    Task<ProductTaxDetailsDto?> GetAsync(GestoresConnectionSettingsDto settings, string branchId, string productCode, CancellationToken cancellationToken);
}
