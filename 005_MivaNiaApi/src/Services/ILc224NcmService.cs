/*
 * Contract for Lc224 NCM work on a Gestores connection. PreviewAsync and ApplyAsync each take
 * their own request DTO and return the matching response DTO.
 */
using System.Threading;
using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

public interface ILc224NcmService
{
    Task<Lc224PreviewResponseDto> PreviewAsync(GestoresConnectionSettingsDto settings, Lc224PreviewRequestDto request, CancellationToken cancellationToken);
    Task<Lc224ApplyResponseDto> ApplyAsync(GestoresConnectionSettingsDto settings, Lc224ApplyRequestDto request, CancellationToken cancellationToken);
}
