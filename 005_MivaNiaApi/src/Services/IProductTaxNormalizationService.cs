using System.Threading;
using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

public interface IProductTaxNormalizationService
{
    /// <summary>
    /// Takes only the Gestores connection and a request object.
    /// </summary>
    Task<ProductTaxNormalizationResultDto> NormalizeAsync(GestoresConnectionSettingsDto settings, ProductTaxNormalizationRequestDto request, CancellationToken cancellationToken);
}
