using MivaNia.Api.Models;
using Npgsql;

namespace MivaNia.Api.Services;

/// <summary>
/// The members ProductReturnApplicationService calls before it writes a MixFiscal return: each one
/// confirms that the product of the cadastro branch can take an automatic return (throwing the
/// "nao localizado / inativo / excluido no Gestores" messages the caller classifies as skips) and
/// answers the fields the return may write.
/// </summary>
public sealed partial class ProductTaxNormalizationService
{
    /// <summary>NCM/CEST returns: the product's current NCM and CEST, the fields the return may correct.</summary>
    public async Task<Dictionary<string, object?>> ConfirmAsync(
        IntegrationSettingsDto settings, string branchId, string productCode, CancellationToken cancellationToken)
    {
        var product = await ReadReturnProductAsync(settings.Gestores, branchId, productCode, cancellationToken);
        return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase) { ["ncm"] = product.Ncm, ["cest"] = product.Cest };
    }

    /// <summary>A direct product field (ncm, cod_ncm, cest) with its returned value; cod_ncm is written as ncm.</summary>
    public async Task<Dictionary<string, object?>> ConfirmDirectFieldAsync(
        IntegrationSettingsDto settings, string branchId, string productCode, string module, string fieldName, string? returnedValue,
        CancellationToken cancellationToken)
    {
        await ReadReturnProductAsync(settings.Gestores, branchId, productCode, cancellationToken);
        var field = fieldName.Trim().ToLowerInvariant() == "cod_ncm" ? "ncm" : fieldName.Trim().ToLowerInvariant();
        return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase) { [field] = returnedValue?.Trim() };
    }

    /// <summary>
    /// Null when the product already has its IBS/CBS rule. Otherwise the missing rule as a change to
    /// decide; no AI decision is recorded here, so Verification stays null and the caller keeps the
    /// product pending unless proof of minimumConfidence comes with it.
    /// </summary>
    public async Task<ProductTaxNormalizationChangeDto?> IbsCbsAsync(
        IntegrationSettingsDto settings, string branchId, string productCode, decimal minimumConfidence, CancellationToken cancellationToken)
    {
        var product = await ReadReturnProductAsync(settings.Gestores, branchId, productCode, cancellationToken);
        if (product.IdCalcIbsCbs is > 0) return null;
        return new ProductTaxNormalizationChangeDto(
            "IBS_CBS", "id_calc_ibs_cbs", null, 0, false,
            $"IBS/CBS sem parametrizacao no produto {product.CodProduto}; decisao automatica exige confianca {minimumConfidence:P0}.",
            Source: "MixFiscal", Module: MonitorTaxModuleNames.IbsCbs);
    }

    private sealed record ReturnProduct(string CodProduto, string Ncm, string Cest, long? IdCalcIbsCbs);

    private static async Task<ReturnProduct> ReadReturnProductAsync(
        GestoresConnectionSettingsDto settings, string branchId, string productCode, CancellationToken cancellationToken)
    {
        if (!int.TryParse(branchId, out var operationalBranch))
            throw new InvalidOperationException($"Filial {branchId} invalida para o retorno MixFiscal.");
        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Gestores(settings));
        await connection.OpenAsync(cancellationToken);
        await using var command = new NpgsqlCommand("""
with cadastro as (
    select coalesce((select c.cod_filial from cad_filiais_compartilhar_dados c
                     where c.filial_comp = @branch
                       and coalesce(upper(nullif(trim(to_jsonb(c)->>'sit'), '')), 'A') = 'A'
                     order by c.cod_filial limit 1), @branch) as cod_filial)
select p.cod_produto::text, coalesce(p.ncm, ''), coalesce(p.cest, ''), p.id_calc_ibs_cbs,
       p.data_ex is not null,
       coalesce(upper(nullif(trim(to_jsonb(p)->>'sit'), '')), 'A'),
       coalesce(upper(nullif(trim(to_jsonb(p)->>'inativo'), '')), 'N'),
       cadastro.cod_filial
from cadastro
left join est_produto p on p.cod_filial = cadastro.cod_filial and p.cod_produto::text = @code
order by p.id_produto
limit 1;
""", connection);
        command.Parameters.AddWithValue("branch", operationalBranch);
        command.Parameters.AddWithValue("code", productCode.Trim());
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        await reader.ReadAsync(cancellationToken);
        var cadastroBranch = reader.GetInt32(7);
        if (reader.IsDBNull(0))
            throw new InvalidOperationException($"Produto {productCode} nao localizado no Gestores para a filial de cadastro {cadastroBranch}; retorno ignorado.");
        if (reader.GetBoolean(4))
            throw new InvalidOperationException($"Produto {productCode} esta excluido no Gestores para a filial de cadastro {cadastroBranch}; retorno ignorado.");
        if (reader.GetString(5) != "A" || reader.GetString(6) is "S" or "1" or "T")
            throw new InvalidOperationException($"Produto {productCode} esta inativo no Gestores para a filial de cadastro {cadastroBranch}; retorno ignorado.");
        return new ReturnProduct(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.IsDBNull(3) ? null : reader.GetInt64(3));
    }
}
