namespace MivaNia.Api.Models;

/// <summary>
/// Regra de mapeamento CFOP entrada/saída para ICMS.
/// Define qual CST/CSOSN usar dependendo do CFOP da operação.
/// </summary>
public sealed record IcmsCfopRuleDto(
    /// <summary>Tipo de operação (ex: "V" venda, "C" compra, "D" devolução, "T" transferência).</summary>
    string Tipo,
    /// <summary>CFOP para operação estadual (ex: "5102" para venda no estado).</summary>
    string CfopEstadual,
    /// <summary>CFOP para operação interestadual (ex: "6102" para venda fora do estado).</summary>
    string CfopInterestadual,
    /// <summary>CSTs aplicáveis para esta regra (ex: ["000", "020", "040", "050", "051", "090"]).</summary>
    IReadOnlyList<string> Csts,
    /// <summary>Direção da operação: "Entrada" ou "Saida".</summary>
    string? Direcao = null);

/// <summary>
/// Regra de mapeamento CST/CSOSN no sistema Gestor.
/// Traduz códigos de tributação entre regimes (Simples Nacional ↔ Regime Normal).
/// </summary>
public sealed record IcmsCstCsosnMappingDto(
    /// <summary>CST de origem (ex: "000").</summary>
    string Cst,
    /// <summary>CSOSN de destino (ex: "102").</summary>
    string Csosn,
    /// <summary>Descrição da conversão (ex: "Tributada normalmente").</summary>
    string? Descricao = null);

/// <summary>
/// Each Tipo has two rules: one for CSTs without tax substitution and one for the substitution CSTs
/// 010, 030, 060 and 070, so a Tipo plus a CST picks at most one rule. For example, Tipo "V" with
/// CST "060" gives 5405 within the state and 6405 outside it. The first CFOP digit follows Direcao:
/// 1 or 2 for Entrada, 5 or 6 for Saida. In the CSOSN mapping several CSTs share one CSOSN (040,
/// 041, 050 and 051 all give 400), so it cannot be reversed to a single CST.
/// </summary>
public static class IntegrationSettingsDefaults
{
    /// <summary>
    /// Held as "hh:mm" text rather than a TimeSpan, so it has to be parsed wherever it is used.
    /// </summary>
    public const string ReturnCheckTime = "01:00";

    /// <summary>
    /// Regras padrão de CFOP para Venda, Compra, Devolução e Transferência.
    /// CFOP estadual vs interestadual: ex. "1102" e "2102" para compra.
    /// </summary>
    public static readonly IReadOnlyList<IcmsCfopRuleDto> IcmsCfopRules =
        Core.Domain.Settings.DefaultIcmsCfopRules.All
            .Select(rule => new IcmsCfopRuleDto(rule.Tipo, rule.CfopEstadual, rule.CfopInterestadual, rule.Csts, rule.Direcao))
            .ToArray();

    /// <summary>
    /// Mapeamento padrão CST/CSOSN para Simples Nacional.
    /// </summary>
    public static readonly IReadOnlyList<IcmsCstCsosnMappingDto> IcmsCstCsosnMappings =
    [
        // Tributada
        new IcmsCstCsosnMappingDto("000", "102", "Tributada normalmente"),
        new IcmsCstCsosnMappingDto("020", "102", "Tributada com reducao"),
        // Não tributada
        new IcmsCstCsosnMappingDto("040", "400", "Isenta"),
        new IcmsCstCsosnMappingDto("041", "400", "Nao tributada"),
        new IcmsCstCsosnMappingDto("050", "400", "Suspensao"),
        new IcmsCstCsosnMappingDto("051", "400", "Diferimento"),
        // Outras
        new IcmsCstCsosnMappingDto("090", "900", "Outras"),
        // ST (Substituicao Tributaria)
        new IcmsCstCsosnMappingDto("010", "202", "Tributada com ST"),
        new IcmsCstCsosnMappingDto("030", "202", "Isenta/nao tributada com ST"),
        new IcmsCstCsosnMappingDto("060", "500", "ICMS ST retido"),
        new IcmsCstCsosnMappingDto("070", "202", "Reducao com ST"),
    ];
}
