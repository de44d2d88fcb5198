using System.Threading.RateLimiting;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.DataProtection;
using MivaNia.Api.Services;

var builder = WebApplication.CreateBuilder(args);
if (OperatingSystem.IsWindows())
{
    builder.Host.UseWindowsService(options => options.ServiceName = "GarrobexMivaNia");
}

// Core calls http://127.0.0.1:5038; the standard "urls" setting (ASPNETCORE_URLS, --urls) overrides it.
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5038");

builder.Services.AddControllers();
builder.Services.AddRateLimiter(options =>
{
    options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    options.AddFixedWindowLimiter("mixfiscal-runtime-read", limiter =>
    {
        limiter.PermitLimit = 60;
        limiter.Window = TimeSpan.FromMinutes(1);
    });
    options.AddFixedWindowLimiter("mixfiscal-runtime-write", limiter =>
    {
        limiter.PermitLimit = 10;
        limiter.Window = TimeSpan.FromMinutes(1);
    });
});
builder.Services.AddDataProtection()
    .SetApplicationName("MivaNia.Api")
    .PersistKeysToFileSystem(new DirectoryInfo(
        builder.Configuration["DataProtection:KeysPath"] ?? Path.Combine(AppContext.BaseDirectory, "DataProtection-Keys")));

builder.Services.AddSingleton<IGestoresBootstrapService, GestoresBootstrapService>();
builder.Services.AddSingleton<IIntegrationSettingsSecretProtector, IntegrationSettingsSecretProtector>();
builder.Services.AddSingleton<MonitorDataService>();
builder.Services.AddSingleton<IMonitorDataService>(services => services.GetRequiredService<MonitorDataService>());
builder.Services.AddSingleton<MixFiscalTokenCaptureService>();
builder.Services.AddSingleton<ProductTaxNormalizationService>();
builder.Services.AddSingleton<MivaNia.Api.Catalog.GestoresProductRepository>();
builder.Services.AddSingleton<Core.Infrastructure.Gestores.GestoresSequenceService>();
// plumbing: communication log, MixFiscal lease, activity and runtime state (singletons: background work holds them)
builder.Services.AddSingleton<ICommunicationEventService, CommunicationEventService>();
builder.Services.AddSingleton<IMixFiscalCommunicationCoordinator, MixFiscalCommunicationCoordinator>();
builder.Services.AddSingleton<IMonitorActivityStateService, MonitorActivityStateService>();
builder.Services.AddSingleton<IMixFiscalRuntimeStateService, MixFiscalRuntimeStateService>();
// SPED 0200 sends: the typed client's base is the MixFiscal API (setting MixFiscal:BaseUrl); start-up recovery of interrupted sends
builder.Services.AddHttpClient<ISped0200SendRequestService, Sped0200SendRequestService>(client =>
    client.BaseAddress = new Uri((builder.Configuration["MixFiscal:BaseUrl"] ?? "https://integracao.mixfiscal.com.br/v1").TrimEnd('/') + "/"));
builder.Services.AddHttpClient<IPricingCatalogSendService, PricingCatalogSendService>();
builder.Services.AddHostedService<MonitorSendRequestRecoveryWorker>();
// fiscal entry: NF-e queue, CFOP rules, launches into Gestores; MixFiscal calls carry absolute URIs and the branch key
builder.Services.AddHttpClient<IFiscalEntryService, FiscalEntryService>();
// products: tax details, send preferences and audit log
builder.Services.AddSingleton<IProductTaxDetailsService, ProductTaxDetailsService>();
builder.Services.AddSingleton<IProductPreferenceService, ProductPreferenceService>();
builder.Services.AddSingleton<IProductMonitorService, ProductMonitorService>();
builder.Services.AddSingleton<ILc224NcmService, Lc224NcmService>();
builder.Services.AddSingleton<IMixFiscalReviewSnapshotService, MixFiscalReviewSnapshotService>();
builder.Services.AddSingleton<IProductImageService, ProductImageService>();
// fiscal documents: A1 certificates and NSU state for the engine, received documents
builder.Services.AddSingleton<IFiscalDocumentCertificateService, FiscalDocumentCertificateService>();
builder.Services.AddSingleton<IFiscalDocumentMonitorService, FiscalDocumentMonitorService>();
// C100/C170 sends to MixFiscal (SPED 0200 sends call them too): same MixFiscal base as the SPED client
builder.Services.AddHttpClient<IFiscalDocumentSendService, FiscalDocumentSendService>(client =>
    client.BaseAddress = new Uri((builder.Configuration["MixFiscal:BaseUrl"] ?? "https://integracao.mixfiscal.com.br/v1").TrimEnd('/') + "/"));
// MixFiscal returns: read per module, applied to the products' tax rows; start-up recovery of pending returns
builder.Services.AddSingleton<IProductTaxNormalizationService>(services => services.GetRequiredService<ProductTaxNormalizationService>());
builder.Services.AddSingleton<IProductTaxCounterService, ProductTaxCounterService>();
builder.Services.AddSingleton<IProductReturnApplicationService, ProductReturnApplicationService>();
builder.Services.AddHttpClient(MixFiscalReturnCheckService.HttpClientName, client =>
    client.BaseAddress = new Uri((builder.Configuration["MixFiscal:BaseUrl"] ?? "https://integracao.mixfiscal.com.br/v1").TrimEnd('/') + "/"));
builder.Services.AddSingleton<IMixFiscalReturnCheckService, MixFiscalReturnCheckService>();
builder.Services.AddHostedService<ProductReturnRecoveryWorker>();
// monitor routes: duplicate tax rules, Prosoft export
builder.Services.AddSingleton<IFiscalDeduplicationService, FiscalDeduplicationService>();
builder.Services.AddSingleton<IProsoftAccountingExportService, ProsoftAccountingExportService>();

var app = builder.Build();
GestoresConnectionXmlSettings.FilePath = app.Configuration["Gestores:ConnectionXmlPath"] ?? GestoresConnectionXmlSettings.DefaultPath;

app.UseRateLimiter();
app.MapControllers();

// Validates Gestores, creates the support database MonitorFiscal and loads the saved settings and
// branches before the first request.
await app.Services.GetRequiredService<MonitorDataService>().RefreshAsync(app.Lifetime.ApplicationStopping);

app.Run();
