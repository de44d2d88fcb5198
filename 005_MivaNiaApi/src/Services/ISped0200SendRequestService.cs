/*
 * Requests a Sped0200 send either now or on a schedule from integration settings, and both calls
 * return a Sped0200SendRequestDto.
 */
using System.Threading;
using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

public interface ISped0200SendRequestService
{
    Task<Sped0200SendRequestDto> RequestSendNowAsync(IntegrationSettingsDto settings, CancellationToken cancellationToken);
    Task<Sped0200SendRequestDto> RequestScheduledAsync(IntegrationSettingsDto settings, CancellationToken cancellationToken);
}
