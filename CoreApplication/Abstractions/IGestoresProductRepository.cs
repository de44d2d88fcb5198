using Core.Domain.Gestores;
using Core.Domain.Products;
using Core.Domain.Settings;

namespace Core.Application.Abstractions;

public interface IGestoresProductRepository
{
    Task<GestoresStatus> ValidateAsync(GestoresSettings settings, CancellationToken cancellationToken);

    Task<bool> IsBarcodeAvailableAsync(GestoresSettings settings, string barcode, CancellationToken cancellationToken);

    Task<IReadOnlyList<ProductBranch>> ListBranchesAsync(GestoresSettings settings, CancellationToken cancellationToken);

    Task<IReadOnlyList<ProductBrand>> ListBrandsAsync(GestoresSettings settings, CancellationToken cancellationToken);

    Task<ProductGestoresInfo?> FindProductAsync(GestoresSettings settings, string barcode, CancellationToken cancellationToken);

    Task<ProductRegistrationResult> RegisterProductAsync(
        GestoresSettings settings,
        ProductRegistrationOptions options,
        CancellationToken cancellationToken);
}

public interface IGestoresSequenceService
{
    /// <summary>The branch whose catalog the operational branch registers into.</summary>
    Task<GestoresBranchResolution> ResolveCadastroBranchAsync(
        GestoresSettings settings,
        int operationalBranch,
        CancellationToken cancellationToken);

    Task<GestoresSequenceStatus> ValidateSequencesAsync(
        GestoresSettings settings,
        int operationalBranch,
        IReadOnlyList<string> tables,
        CancellationToken cancellationToken);
}
