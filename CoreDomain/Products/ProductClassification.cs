/*
 * Immutable product groups and subgroups, where each subgroup refers to its group through GroupId.
 */
namespace Core.Domain.Products;

public sealed record ProductGroup(long Id, int Code, string Description);

public sealed record ProductSubgroup(long Id, int Code, long GroupId, string Description);

public sealed record ProductClassificationCatalog(
    IReadOnlyList<ProductGroup> Groups,
    IReadOnlyList<ProductSubgroup> Subgroups);
