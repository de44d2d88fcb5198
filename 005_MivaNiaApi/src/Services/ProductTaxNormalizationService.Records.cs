/*
 * Private immutable records nested in the product tax normalization service carry product rows,
 * branch details, a branch context and snapshots of three tax-rule references; as sealed records
 * they compare by value.
 */
using System.Text.Json;
using Dapper;
using MivaNia.Api.Models;
using Npgsql;

namespace MivaNia.Api.Services;

public sealed partial class ProductTaxNormalizationService : IProductTaxNormalizationService
{
    private sealed record ProductTaxProduct(
        long IdProduto,
        int CodFilial,
        string CodProduto,
        string? Description,
        string? Ean,
        string? Ncm,
        string? Cest,
        long? IdCalcIcms,
        long? IdFigura,
        long? IdCalcIbsCbs);

    private sealed record ProductTaxBranch(
        int CodFilial,
        string? Name,
        string? Cnpj,
        string? Uf);

    private sealed record ProductTaxContext(
        int CadastroBranch,
        ProductTaxBranch OperationalBranch,
        IReadOnlyList<string> SharedBranchUfs);

    /// <summary>
    /// Holds only the three nullable rule references also found on ProductTaxProduct, so two
    /// snapshots are equal exactly when all three match.
    /// </summary>
    private sealed record ProductTaxSnapshot(
        long? IdCalcIcms,
        long? IdFigura,
        long? IdCalcIbsCbs);

    /// <summary>
    /// CompletedDetails is zero unless a caller passes it.
    /// </summary>
    private sealed record ResolvedTaxRule(
        long RuleId,
        bool Created,
        string Description,
        int CompletedDetails = 0);
}
