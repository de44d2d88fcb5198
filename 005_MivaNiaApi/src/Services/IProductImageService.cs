/*
 * Fetches image content for a product code in a branch; the result is nullable.
 */
using System.Threading;
using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

public interface IProductImageService
{
    Task<ProductImageContentDto?> GetAsync(
        GestoresConnectionSettingsDto settings,
        string branchId,
        string productCode,
        CancellationToken cancellationToken);
}
