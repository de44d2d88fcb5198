/*
 * Contract for product tax normalization. NormalizeAsync is driven by a request over a Gestores
 * connection. Three further calls work on one product in one branch and take the full integration
 * settings.
 */
using System.Threading;
using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

public interface IProductTaxNormalizationService
{
    Task<ProductTaxNormalizationResultDto> NormalizeAsync(GestoresConnectionSettingsDto settings, ProductTaxNormalizationRequestDto request, CancellationToken cancellationToken);

    // MixFiscal return application (ProductReturnApplicationService)
    Task<Dictionary<string, object?>> ConfirmAsync(IntegrationSettingsDto settings, string branchId, string productCode, CancellationToken cancellationToken);
    /// <summary>
    /// Names one field by module and fieldName and passes returnedValue, which may be null. Like
    /// ConfirmAsync, it returns a loose dictionary from string to object.
    /// </summary>
    Task<Dictionary<string, object?>> ConfirmDirectFieldAsync(IntegrationSettingsDto settings, string branchId, string productCode, string module, string fieldName, string? returnedValue, CancellationToken cancellationToken);
    /// <summary>
    /// minimumConfidence is passed as a decimal, and the nullable result lets the call return no
    /// change.
    /// </summary>
    Task<ProductTaxNormalizationChangeDto?> IbsCbsAsync(IntegrationSettingsDto settings, string branchId, string productCode, decimal minimumConfidence, CancellationToken cancellationToken);
}
