/*
 * Holds the ICMS, PIS/COFINS and IBS/CBS fields of a product's tax rules as plain records with no
 * logic. Strings default to empty. Non-nullable rates read as 0 when absent, so a missing rate
 * cannot be told from an explicit zero. Nullable decimals and the nullable IdSubTipo keep that
 * difference. IbsCbsTaxInfo nests two optional records, Nfe and Nfce, and either can be null
 * independently of the rest.
 */
namespace Core.Domain.Products;

/// <summary>
/// Each side has its own CST, rate and reduction: CstSaida, AliquotaSaida and ReducaoSaida, against
/// CstEntrada, AliquotaEntrada and ReducaoEntrada.
/// </summary>
public sealed record IcmsTaxInfo
{
    public string UfOrigem { get; init; } = string.Empty;
    public string UfDestino { get; init; } = string.Empty;
    public string Cfop { get; init; } = string.Empty;
    public string Tipo { get; init; } = string.Empty;
    public int? IdSubTipo { get; init; }
    public string CstSaida { get; init; } = string.Empty;
    public string Csosn { get; init; } = string.Empty;
    /// <summary>
    /// These rates and reductions are non-nullable, so an absent value and an explicit 0 look the
    /// same.
    /// </summary>
    public decimal AliquotaSaida { get; init; }
    public decimal ReducaoSaida { get; init; }
    public decimal AliquotaSt { get; init; }
    public decimal ReducaoSt { get; init; }
    public decimal Fecp { get; init; }
    public decimal FecpSt { get; init; }
    public string Modbc { get; init; } = string.Empty;
    /// <summary>
    /// Only these two rates and PercentualCredPresumido are nullable in this record.
    /// </summary>
    public decimal? AliquotaIcmsDiferido { get; init; }
    public decimal? AliquotaIcmsMonofasico { get; init; }
    public string CcredPresumido { get; init; } = string.Empty;
    public decimal? PercentualCredPresumido { get; init; }
    public string CalcularIcmsDesonerado { get; init; } = string.Empty;
    public string CstEntrada { get; init; } = string.Empty;
    public decimal AliquotaEntrada { get; init; }
    public decimal ReducaoEntrada { get; init; }
    public string TipoMva { get; init; } = string.Empty;
    public decimal Mva { get; init; }
    /// <summary>
    /// MvaDataInicio and MvaDataFim are strings, so no date format or range is enforced here.
    /// </summary>
    public string MvaDataInicio { get; init; } = string.Empty;
    public string MvaDataFim { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
}

/// <summary>
/// Each CST and rate comes as an entry and exit pair for PIS and for COFINS, alongside the listed
/// extra CSTs and credit types.
/// </summary>
public sealed record PisCofinsTaxInfo
{
    public string CstEntradaPis { get; init; } = string.Empty;
    public string CstSaidaPis { get; init; } = string.Empty;
    public decimal AliquotaEntradaPis { get; init; }
    public decimal AliquotaSaidaPis { get; init; }
    public string CstEntradaCofins { get; init; } = string.Empty;
    public string CstSaidaCofins { get; init; } = string.Empty;
    public decimal AliquotaEntradaCofins { get; init; }
    public decimal AliquotaSaidaCofins { get; init; }
    public string NaturezaReceita { get; init; } = string.Empty;
    public string CstVendaSuframa { get; init; } = string.Empty;
    public string NaturezaReceitaSuframa { get; init; } = string.Empty;
    public string CstDevolucaoFornecedor { get; init; } = string.Empty;
    public string CstDevolucaoCliente { get; init; } = string.Empty;
    public string NaturezaReceitaDevolucao { get; init; } = string.Empty;
    public string CstCompraPessoaFisica { get; init; } = string.Empty;
    /// <summary>
    /// The only nullable rates in this record.
    /// </summary>
    public decimal? AliquotaCreditoPessoaFisicaPis { get; init; }
    public decimal? AliquotaCreditoPessoaFisicaCofins { get; init; }
    public string TipoCreditoPessoaJuridica { get; init; } = string.Empty;
    public string TipoCreditoPessoaFisica { get; init; } = string.Empty;
    public string TipoCreditoDevolucao { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
}

/// <summary>
/// Every rate and reduction here is a nullable decimal, unlike IcmsTaxInfo, so an absent value
/// stays distinct from 0.
/// </summary>
public sealed record IbsCbsTaxInfo
{
    public string UfOrigem { get; init; } = string.Empty;
    public string CstIbsCbs { get; init; } = string.Empty;
    public string Classtrib { get; init; } = string.Empty;
    public decimal? AliqIbsEstadual { get; init; }
    public decimal? ReducaoIbsEstadual { get; init; }
    public decimal? AliqIbsMunicipal { get; init; }
    public decimal? ReducaoIbsMunicipal { get; init; }
    public decimal? AliqCbs { get; init; }
    public decimal? ReducaoCbs { get; init; }
    public string Cstreg { get; init; } = string.Empty;
    public string Cclasstribreg { get; init; } = string.Empty;
    /// <summary>
    /// Three more nullable rates that sit beside Cstreg and Cclasstribreg.
    /// </summary>
    public decimal? Paliqefetregibsuf { get; init; }
    public decimal? Paliqefetregibsmun { get; init; }
    public decimal? Paliqefetregcbs { get; init; }
    /// <summary>
    /// Both nested records are optional. A reader must null-check each one before reading its
    /// fields.
    /// </summary>
    public IbsCbsNfeTaxInfo? Nfe { get; init; }
    public IbsCbsNfceTaxInfo? Nfce { get; init; }
    public string Description { get; init; } = string.Empty;
}

/// <summary>
/// IdSubTipo is nullable here, as it is in IcmsTaxInfo.
/// </summary>
public sealed record IbsCbsNfeTaxInfo
{
    public string UfDestino { get; init; } = string.Empty;
    public string Tipo { get; init; } = string.Empty;
    public int? IdSubTipo { get; init; }
}

/// <summary>
/// Holds a single string field, TipoDocumento, which defaults to empty.
/// </summary>
public sealed record IbsCbsNfceTaxInfo
{
    public string TipoDocumento { get; init; } = string.Empty;
}
