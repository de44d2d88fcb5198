/*
 * Contract for pricing catalog sends and price returns. Product sends and price-return fetches can
 * each be requested now or scheduled, and all four requests return a Sped0200SendRequestDto.
 * Stored price returns are listed by group and subgroup, then approved, rejected or deleted by
 * their ids.
 */
using System.Threading;
using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

public interface IPricingCatalogSendService
{
    Task<Sped0200SendRequestDto> RequestProductsSendNowAsync(IntegrationSettingsDto settings, CancellationToken cancellationToken);
    Task<Sped0200SendRequestDto> RequestProductsScheduledAsync(IntegrationSettingsDto settings, CancellationToken cancellationToken);
    Task<Sped0200SendRequestDto> RequestPriceReturnsScheduledAsync(IntegrationSettingsDto settings, CancellationToken cancellationToken);
    Task<Sped0200SendRequestDto> RequestPriceReturnsNowAsync(IntegrationSettingsDto settings, CancellationToken cancellationToken);
    /// <summary>
    /// groupId and subgroupId are non-nullable strings here.
    /// </summary>
    Task<IReadOnlyList<PricingPriceReturnDto>> ListPriceReturnsAsync(IntegrationSettingsDto settings, string groupId, string subgroupId, CancellationToken cancellationToken);
    /// <summary>
    /// Each mutation comes in a single form that takes one priceReturnId and a batch form that
    /// takes a list of ids. Approval has its own result types, while reject and delete share the
    /// mutation result types.
    /// </summary>
    Task<PricingPriceApprovalResultDto> ApprovePriceReturnAsync(IntegrationSettingsDto settings, long priceReturnId, CancellationToken cancellationToken);
    Task<PricingPriceBatchApprovalResultDto> ApprovePriceReturnsAsync(IntegrationSettingsDto settings, IReadOnlyList<long> priceReturnIds, CancellationToken cancellationToken);
    Task<PricingPriceMutationResultDto> RejectPriceReturnAsync(IntegrationSettingsDto settings, long priceReturnId, CancellationToken cancellationToken);
    Task<PricingPriceBatchMutationResultDto> RejectPriceReturnsAsync(IntegrationSettingsDto settings, IReadOnlyList<long> priceReturnIds, CancellationToken cancellationToken);
    Task<PricingPriceMutationResultDto> DeletePriceReturnAsync(IntegrationSettingsDto settings, long priceReturnId, CancellationToken cancellationToken);
    Task<PricingPriceBatchMutationResultDto> DeletePriceReturnsAsync(IntegrationSettingsDto settings, IReadOnlyList<long> priceReturnIds, CancellationToken cancellationToken);
}
