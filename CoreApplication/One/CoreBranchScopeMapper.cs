using Core.Domain.One;
using Core.Domain.Products;

namespace Core.Application.One;

public static class CoreBranchScopeMapper
{
    /// <summary>The One stores of the access context as Gestores branches (the store's Gestores branch, else its One id).</summary>
    public static IReadOnlyList<ProductBranch> MapOneBranches(OneAccessContext? context)
        => context?.Stores
            .Select(store => new ProductBranch { Code = store.GestoresBranch ?? store.Id, Name = store.Name, Cnpj = store.Cnpj })
            .ToList() ?? [];

    /// <summary>The branches whose CNPJ (digits only) is one of the access context's stores.</summary>
    public static IReadOnlyList<ProductBranch> FilterAuthorizedBranches(IReadOnlyList<ProductBranch> branches, OneAccessContext? context)
    {
        var authorized = context?.Stores
            .Select(store => DigitsOnly(store.Cnpj))
            .Where(cnpj => cnpj.Length > 0)
            .ToHashSet() ?? [];
        return branches.Where(branch => authorized.Contains(DigitsOnly(branch.Cnpj))).ToList();
    }

    private static string DigitsOnly(string? value)
        => new(value?.Where(char.IsDigit).ToArray() ?? []);
}
