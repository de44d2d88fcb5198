/*
 * Registers the infrastructure services the application layer uses: file-backed settings and
 * import stores, a certificate store, and typed HTTP clients. GestoresProductRepository is
 * registered as a typed HTTP client and then exposed through two interfaces by resolving it from
 * the container.
 */
using Microsoft.Extensions.DependencyInjection;
using Core.Application.Abstractions;
using Core.Infrastructure.Gestores;
using Core.Infrastructure.Imports;
using Core.Infrastructure.One;
using Core.Infrastructure.MixFiscal;
using Core.Infrastructure.RemoteEngine;
using Core.Infrastructure.Settings;

namespace Core.Infrastructure;

public static class DependencyInjection
{
    public static IServiceCollection AddCoreInfrastructure(this IServiceCollection services)
    {
        services.AddSingleton<ICoreSettingsStore, FileCoreSettingsStore>();
        services.AddSingleton<ISefazGtinCertificateStore, SefazGtinCertificateStore>();
        services.AddHttpClient<IMixFiscalConsultaClient, MixFiscalConsultaClient>();
        services.AddHttpClient<IOneCoreClient, OneCoreClient>();
        services.AddHttpClient<IRemoteEngineJobClient, RemoteEngineJobClient>();
        // The repository's typed client gets a three-minute timeout and a primary handler that
        // does not follow redirects, so 3xx responses reach the repository unchanged.
        services.AddHttpClient<GestoresProductRepository>(client =>
            {
                client.Timeout = TimeSpan.FromMinutes(3);
            })
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AllowAutoRedirect = false });
        // Resolving through the typed-client registration gives this interface the configured
        // HttpClient instead of constructing the repository directly.
        services.AddScoped<IGestoresSequenceService>(o => o.GetRequiredService<GestoresProductRepository>());
        services.AddScoped<IGestoresImportRepository, GestoresImportRepository>();
        services.AddSingleton<IImportBatchStore, FileImportBatchStore>();
        services.AddScoped<IGestoresProductRepository>(s => s.GetRequiredService<GestoresProductRepository>());
        return services;
    }
}
