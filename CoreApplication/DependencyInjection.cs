/*
 * Registers the application services in one call. CsvImportService holds no per-instance state, so
 * a single singleton is shared. Scoped services get one instance per DI scope, such as one per
 * ASP.NET Core request.
 */
using Core.Application.Csv;
using Core.Application.Imports;
using Core.Application.Migration;
using Core.Application.One;
using Core.Application.Products;
using Microsoft.Extensions.DependencyInjection;

namespace Core.Application;

public static class DependencyInjection
{
    public static IServiceCollection AddCoreApplication(this IServiceCollection services)
    {
        services.AddSingleton<FiscalDescriptionService>();
        services.AddScoped<CoreOneAccessService>();
        services.AddScoped<CoreWriteAuthorizationService>();
        services.AddSingleton<CsvImportService>();
        services.AddScoped<ImportBatchService>();
        services.AddScoped<ImportBatchCommitService>();
        services.AddScoped<ProductFiscalReviewService>();
        services.AddScoped<ProductRegistrationService>();
        services.AddSingleton<SqlSelectOnlyValidator>();
        services.AddScoped<MigrationCatalogService>();
        services.AddScoped<DatabaseImportPreviewJobService>();
        services.AddScoped<DatabaseImportPreviewResultService>();
        return services;
    }
}
