using Core.Application.Abstractions;
using Core.Domain.Gestores;
using Core.Domain.Products;
using Core.Domain.Settings;

namespace Core.Application.Products;

/// <summary>
/// Product search and lookup in MixFiscal and the Gestores catalog reached through the local engine:
/// settings, branches, brands, sequences, barcode availability and registration. Branch 0 means the
/// branch set in the settings.
/// </summary>
public sealed class ProductRegistrationService(
    ICoreSettingsStore settingsStore,
    IMixFiscalConsultaClient mixFiscal,
    IGestoresProductRepository products,
    IGestoresSequenceService sequences)
{
    // The seg_tabela sequences each kind of write reserves: "product" is a registration (the product,
    // its photo, classification, unit, price, stock and tax rules); "products" an import batch commit.
    private static readonly IReadOnlyDictionary<string, string[]> SequenceTables =
        new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["product"] =
            [
                "est_produto", "est_produto_foto", "est_grupo", "est_subgrupo", "est_marca", "cad_unidade",
                "est_produto_preco", "est_estoque", "cal_icms", "cal_icms_uf", "calc_icms_ecf", "fis_figura",
                "fis_codigo_beneficio", "cal_ibs_cbs", "cal_ibs_cbs_nfe", "cal_ibs_cbs_nfce"
            ],
            ["products"] = ["est_produto"]
        };

    public async Task<GestoresStatus> ValidateGestoresAsync(CancellationToken cancellationToken)
        => await products.ValidateAsync(await GestoresAsync(0, cancellationToken), cancellationToken);

    public async Task<GestoresSequenceStatus> ValidateGestoresSequencesAsync(int branch, string? kind, CancellationToken cancellationToken)
    {
        var name = string.IsNullOrWhiteSpace(kind) ? "product" : kind.Trim();
        if (!SequenceTables.TryGetValue(name, out var tables))
        {
            throw new InvalidOperationException($"Tipo de sequencia desconhecido: {name}. Use: {string.Join(", ", SequenceTables.Keys)}.");
        }

        var settings = await GestoresAsync(branch, cancellationToken);
        return await sequences.ValidateSequencesAsync(settings, settings.Branch, tables, cancellationToken);
    }

    public async Task<IReadOnlyList<ProductBranch>> ListBranchesAsync(CancellationToken cancellationToken)
        => await products.ListBranchesAsync(await GestoresAsync(0, cancellationToken), cancellationToken);

    public async Task<IReadOnlyList<ProductBrand>> ListBrandsAsync(CancellationToken cancellationToken)
        => await products.ListBrandsAsync(await GestoresAsync(0, cancellationToken), cancellationToken);

    public async Task<IReadOnlyList<ProductLookupOption>> SearchAsync(ProductLookupRequest request, CancellationToken cancellationToken)
        => await mixFiscal.SearchProductsAsync((await settingsStore.GetCoreAsync(cancellationToken)).MixFiscal, request, cancellationToken);

    public async Task<bool> IsBarcodeAvailableAsync(BarcodeAvailabilityRequest request, CancellationToken cancellationToken)
        => await products.IsBarcodeAvailableAsync(await GestoresAsync(request.Branch, cancellationToken), request.Barcode, cancellationToken);

    /// <summary>The MixFiscal tax data of the product with what the Gestores catalog holds under its barcode.</summary>
    public async Task<ProductCandidate?> LookupAsync(ProductLookupRequest request, CancellationToken cancellationToken)
    {
        var settings = await settingsStore.GetAsync(cancellationToken);
        var candidate = await mixFiscal.LookupProductAsync(settings.MixFiscal, request, cancellationToken);
        if (candidate is null)
        {
            return null;
        }

        var gestores = await products.FindProductAsync(WithBranch(settings.Gestores, request.Branch), candidate.Barcode, cancellationToken);
        return gestores is null ? candidate : candidate with { Gestores = gestores };
    }

    public async Task<ProductRegistrationResult> RegisterAsync(ProductRegistrationOptions options, CancellationToken cancellationToken)
        => await products.RegisterProductAsync(await GestoresAsync(options.Branch, cancellationToken), options, cancellationToken);

    /// <summary>
    /// Whether the branch's CNPJ is one of the user's authorized CNPJs, digits only; branch 0 (the
    /// settings' branch) passes, as in the remote check of Core.Api.
    /// </summary>
    public async Task<bool> IsBranchInUserScopeAsync(int branch, IEnumerable<string?> authorizedCnpjs, CancellationToken cancellationToken)
    {
        if (branch <= 0)
        {
            return true;
        }

        var authorized = authorizedCnpjs.Select(DigitsOnly).Where(cnpj => cnpj.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (authorized.Count == 0)
        {
            return false;
        }

        var target = (await ListBranchesAsync(cancellationToken)).FirstOrDefault(item => item.Code == branch);
        return target is not null && authorized.Contains(DigitsOnly(target.Cnpj));
    }

    private async Task<GestoresSettings> GestoresAsync(int branch, CancellationToken cancellationToken)
        => WithBranch((await settingsStore.GetAsync(cancellationToken)).Gestores, branch);

    private static GestoresSettings WithBranch(GestoresSettings settings, int branch)
        => branch > 0 ? settings with { Branch = branch } : settings;

    private static string DigitsOnly(string? value) => new(value?.Where(char.IsDigit).ToArray() ?? []);
}
