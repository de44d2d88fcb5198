using Core.Domain.Imports;
using Core.Domain.Settings;

namespace Core.Application.Abstractions;

/// <summary>Writes import batch rows into Gestores.</summary>
public interface IGestoresImportRepository
{
    /// <summary>The id_produto of each barcode the branch's catalog already holds.</summary>
    Task<IReadOnlyDictionary<string, long>> FindProductIdsAsync(
        GestoresSettings settings,
        int cadastroBranch,
        IReadOnlyList<string> barcodes,
        CancellationToken cancellationToken);

    /// <summary>Creates or updates the products in one transaction.</summary>
    Task<IReadOnlyList<GestoresProductImportResult>> SaveProductsAsync(
        GestoresSettings settings,
        GestoresProductImport import,
        CancellationToken cancellationToken);
}
