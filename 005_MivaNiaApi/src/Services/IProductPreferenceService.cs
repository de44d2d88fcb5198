/*
 * Contract for per-product send preferences. It offers an acknowledgement DTO read synchronously,
 * preferences read for an optional branch, and saves one preference at a time. It also reads audit
 * logs page by page, with optional branch, product and occurredSince filters.
 */
using System.Threading;
using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

public interface IProductPreferenceService
{
    ProductSendPreferenceAcknowledgementDto GetAcknowledgement();
    Task<IReadOnlyList<ProductSendPreferenceDto>> GetAsync(GestoresConnectionSettingsDto settings, string? branchId, CancellationToken cancellationToken);
    Task<ProductSendPreferenceDto> SaveAsync(GestoresConnectionSettingsDto settings, ProductSendPreferenceUpdateDto preference, CancellationToken cancellationToken);
    Task<IReadOnlyList<ProductAuditLogDto>> GetAuditLogsAsync(GestoresConnectionSettingsDto settings, string? branchId, string? productCode, DateTimeOffset? occurredSince, int page, int pageSize, CancellationToken cancellationToken);
}
