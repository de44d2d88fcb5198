using System.Text.Json.Serialization;
namespace MivaNia.Api.Models;
/// <summary>
/// Request de normalização tributária de um produto.
/// Cada InformacaoFiscal é opcional.
/// </summary>
public sealed class ProductTaxNormalizationRequestDto
{
    public long? IdProduto { get; set; }
    public string? CodProduto { get; set; }
    public int CodFilialOperacional { get; set; }
    public ProductIcmsTaxDto? Icms { get; set; }
    public ProductPisCofinsTaxDto? PisCofins { get; set; }
    public ProductIbsCbsTaxDto? IbsCbs { get; set; }
    public string? Source { get; set; }
    public string? UserName { get; set; }
    public string? AuditRoundId { get; set; }
    public string? ExpectedEan { get; set; }
    /// <summary>Set when the fiscal data comes from a confirmed MixFiscal reference (conformance evidence, 2026 IBS municipal rate).</summary>
    public bool ConfirmedMixFiscalReference { get; set; }
    public DateOnly? FiscalReferenceDate { get; set; }
    public string? ConformanceContext { get; set; }
    /// <summary>
    /// Empty when omitted from the JSON, but an explicit null sets it to null.
    /// </summary>
    public IReadOnlyList<IcmsCfopRuleDto> IcmsCfopRules { get; set; } = Array.Empty<IcmsCfopRuleDto>();
    public IReadOnlyList<IcmsCstCsosnMappingDto> IcmsCstCsosnMappings { get; set; } = Array.Empty<IcmsCstCsosnMappingDto>();
    /// <summary>
    /// Never read from or written to JSON; it starts empty and only code fills it.
    /// </summary>
    [JsonIgnore]
    public Dictionary<string, string?> DirectReturnFields { get; set; } = new Dictionary<string, string?>();
}
