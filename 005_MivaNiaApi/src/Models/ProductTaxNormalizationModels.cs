/*
 * Models for normalizing a product's tax data. There is one settings shape for each tax group:
 * ICMS, PIS/COFINS and IBS/CBS. Every member of these shapes is nullable, so a field that was not
 * supplied stays distinct from a zero rate or an empty code. A result record ties one product and
 * its two branch codes to a read-only list of change records. Each change names the tax type and
 * field, its old and new identifiers, and whether a new rule was created. It can also carry an
 * optional verification record.
 */
namespace MivaNia.Api.Models;

/// <summary>
/// ICMS settings for a pair of origin and destination UFs. Rates such as AliqIcms, Mva or Pfcp may
/// each be null independently, so any calculation must decide for itself how to treat a missing
/// value rather than assume zero.
/// </summary>
public sealed class ProductIcmsTaxDto
{
    public string? UfOrigem { get; set; }
    public string? UfDestino { get; set; }
    public string? Cfop { get; set; }
    public string? Tipo { get; set; }
    public int? IdSubTipo { get; set; }
    public string? Cst { get; set; }
    public string? Csosn { get; set; }
    public decimal? AliqIcms { get; set; }
    public decimal? AliqReducao { get; set; }
    public decimal? Pfcp { get; set; }
    public decimal? Mva { get; set; }
    public decimal? AliqIcmsSt { get; set; }
    public decimal? StReducao { get; set; }
    public string? Modbc { get; set; }
    public string? Cbenef { get; set; }
    public decimal? AliqIcmsDiferido { get; set; }
    public decimal? AliqIcmsMonofasico { get; set; }
    public string? Ccredpresumido { get; set; }
    public decimal? Pcredpresumido { get; set; }
    public string? CalcularIcmsDesonerado { get; set; }
    public string? FundamentoLegal { get; set; }
}

/// <summary>
/// PIS and COFINS rates come as separate pairs: AliqPis with AliqCofins, AliqCredJPis with
/// AliqCredJCofins, and AliqCredFPis with AliqCredFCofins. Filling only one member of a pair leaves
/// the other tax null.
/// </summary>
public sealed class ProductPisCofinsTaxDto
{
    public string? CstVenda { get; set; }
    public decimal? AliqPis { get; set; }
    public decimal? AliqCofins { get; set; }
    public string? NatRec { get; set; }
    public string? CstVendaSuframa { get; set; }
    public string? NatRecSuf { get; set; }
    public string? CstDevFornecedor { get; set; }
    public string? CstDevCliente { get; set; }
    public string? NatRecDev { get; set; }
    public string? CstCompraJ { get; set; }
    public decimal? AliqCredJPis { get; set; }
    public decimal? AliqCredJCofins { get; set; }
    public string? TpCredPj { get; set; }
    public string? CstCompraF { get; set; }
    public decimal? AliqCredFPis { get; set; }
    public decimal? AliqCredFCofins { get; set; }
    public string? TpCredPf { get; set; }
    public string? TpCredDev { get; set; }
    public string? FundamentoLegal { get; set; }
}

/// <summary>
/// IBS/CBS settings keep state, municipal and CBS rates each beside their own reduction field. The
/// Nfe and Nfce parts are separate optional objects, so each must be null-checked before its fields
/// are read.
/// </summary>
public sealed class ProductIbsCbsTaxDto
{
    public string? UfOrigem { get; set; }
    public string? CstIbsCbs { get; set; }
    public string? Classtrib { get; set; }
    public decimal? AliqIbsEstadual { get; set; }
    public decimal? ReducaoIbsEstadual { get; set; }
    public decimal? AliqIbsMunicipal { get; set; }
    public decimal? ReducaoIbsMunicipal { get; set; }
    public decimal? AliqCbs { get; set; }
    public decimal? ReducaoCbs { get; set; }
    public string? Cstreg { get; set; }
    public string? Cclasstribreg { get; set; }
    public decimal? Paliqefetregibsuf { get; set; }
    public decimal? Paliqefetregibsmun { get; set; }
    public decimal? Paliqefetregcbs { get; set; }
    public ProductIbsCbsNfeTaxDto? Nfe { get; set; }
    public ProductIbsCbsNfceTaxDto? Nfce { get; set; }
    public string? FundamentoLegal { get; set; }
}

public sealed class ProductIbsCbsNfeTaxDto
{
    public string? UfDestino { get; set; }
    public string? Tipo { get; set; }
    public int? IdSubTipo { get; set; }
}

public sealed class ProductIbsCbsNfceTaxDto
{
    public string? TipoDocumento { get; set; }
}

/// <summary>
/// Holds every change made to one product under its id, its code and both branch codes. Changes is
/// exposed read-only.
/// </summary>
public sealed record ProductTaxNormalizationResultDto(
    long IdProduto,
    string CodProduto,
    int CodFilialOperacional,
    int CodFilialCadastro,
    IReadOnlyList<ProductTaxNormalizationChangeDto> Changes);

/// <summary>
/// OldId is nullable while NewId is not, so a change always ends at a concrete id but may start
/// from none. The four trailing parameters default to null, which lets callers pass only the first
/// six values.
/// </summary>
public sealed record ProductTaxNormalizationChangeDto(
    string TaxType,
    string FieldName,
    long? OldId,
    long NewId,
    bool CreatedRule,
    string Description,
    string? OldDescription = null,
    string? NewDescription = null,
    string? Source = null,
    string? Module = null)
{
    /// <summary>The proof behind an automatic IBS/CBS decision (MixFiscal return applications); null when none was made.</summary>
    public ProductTaxDecisionVerification? Verification { get; init; }
}

/// <summary>Proof behind an automatic decision: how many fields matched and the decision's confidence.</summary>
public sealed record ProductTaxDecisionVerification(int ProvenFields, decimal Confidence);
