/*
 * Contract that validates a Gestores connection and ensures its setup, returning a status DTO.
 * SupportDatabaseName is exposed read-only.
 */
using System.Threading;
using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

public interface IGestoresBootstrapService
{
    string SupportDatabaseName { get; }
    Task<GestoresBootstrapStatusDto> ValidateAndEnsureAsync(GestoresConnectionSettingsDto settings, CancellationToken cancellationToken);
}
