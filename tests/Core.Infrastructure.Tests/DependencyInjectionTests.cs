/*
 * Builds the real service container from AddCoreApplication and AddCoreInfrastructure, adds a
 * scoped OneContextRequest, and checks that three core services resolve from a scope.
 * ValidateOnBuild makes the build itself fail if any registered service cannot be constructed.
 * ValidateScopes rejects scoped services taken from the root provider, so the lookups go through a
 * scope.
 */
using Core.Application;
using Core.Application.Abstractions;
using Core.Domain.One;
using Microsoft.Extensions.DependencyInjection;

namespace Core.Infrastructure.Tests;

public sealed class DependencyInjectionTests
{
    [Fact]
    public void Registers_every_core_service_with_what_it_needs()
    {
        // Set before the container is built, so any service created here that reads CORE_DATA_DIR
        // sees a fresh temporary directory.
        Environment.SetEnvironmentVariable("CORE_DATA_DIR", StandIn.TempDir());
        // Core.Api adds the One context of each request (header X-One-Business-Group-Id) beside the two.
        using var provider = new ServiceCollection().AddCoreApplication().AddCoreInfrastructure()
            .AddScoped(_ => new OneContextRequest())
            .BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });
        using var scope = provider.CreateScope();

        // The sequence service must resolve to the concrete GestoresProductRepository type itself,
        // not to some other implementation.
        Assert.IsType<Gestores.GestoresProductRepository>(scope.ServiceProvider.GetRequiredService<IGestoresSequenceService>());
        Assert.NotNull(scope.ServiceProvider.GetRequiredService<IOneCoreClient>());
        Assert.NotNull(scope.ServiceProvider.GetRequiredService<IGestoresImportRepository>());
    }
}
