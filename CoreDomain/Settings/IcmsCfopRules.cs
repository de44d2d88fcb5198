/*
 * Describes how an ICMS operation picks its CFOP and holds a fixed default table of such rules.
 * Each rule ties a Tipo letter and a list of CSTs to one in-state and one interstate CFOP, with an
 * optional direction. A separate record reports the state of an uploaded SEFAZ GTIN certificate.
 */
namespace Core.Domain.Settings;

/// <summary>
/// CFOP rule for ICMS: the CFOP within the state and outside it for an operation type and its CSTs.
/// </summary>
public sealed record IcmsCfopRule(
    string Tipo,
    string CfopEstadual,
    string CfopInterestadual,
    IReadOnlyList<string> Csts,
    string? Direcao = null);

/// <summary>
/// The built-in CFOP rules: for each Tipo one rule for the CSTs without tax substitution and one
/// for 010, 030, 060 and 070.
/// </summary>
public static class DefaultIcmsCfopRules
{
    /// <summary>
    /// Built once by the static initializer: sixteen entries, two per Tipo letter for eight
    /// letters. Each pair splits the CSTs into disjoint sets. Entrada rules use CFOPs starting with
    /// 1 in-state and 2 interstate, and Saida rules use 5 and 6. For example, Tipo "V" with CST
    /// "060" matches only the second V entry, giving 5405 in-state or 6405 interstate.
    /// </summary>
    public static IReadOnlyList<IcmsCfopRule> All { get; } =
    [
        new("C", "1102", "2102", ["000", "020", "040", "050", "051", "090"], Direcao: "Entrada"),
        new("C", "1403", "2403", ["010", "030", "060", "070"], Direcao: "Entrada"),
        new("E", "1102", "2102", ["000", "020", "040", "050", "051", "090"], Direcao: "Entrada"),
        new("E", "1403", "2403", ["010", "030", "060", "070"], Direcao: "Entrada"),
        new("V", "5102", "6102", ["000", "020", "040", "050", "051", "090"], Direcao: "Saida"),
        new("V", "5405", "6405", ["010", "030", "060", "070"], Direcao: "Saida"),
        new("S", "5102", "6102", ["000", "020", "040", "050", "051", "090"], Direcao: "Saida"),
        new("S", "5405", "6405", ["010", "030", "060", "070"], Direcao: "Saida"),
        new("T", "1152", "2152", ["000", "020", "040", "050", "051", "090"], Direcao: "Entrada"),
        new("T", "1409", "2409", ["010", "030", "060", "070"], Direcao: "Entrada"),
        new("A", "5152", "6152", ["000", "020", "040", "050", "051", "090"], Direcao: "Saida"),
        new("A", "5409", "6409", ["010", "030", "060", "070"], Direcao: "Saida"),
        new("D", "1202", "2202", ["000", "020", "040", "050", "051", "090"], Direcao: "Entrada"),
        new("D", "1411", "2411", ["010", "030", "060", "070"], Direcao: "Entrada"),
        new("L", "5202", "6202", ["000", "020", "040", "050", "051", "090"], Direcao: "Saida"),
        new("L", "5411", "6411", ["010", "030", "060", "070"], Direcao: "Saida"),
    ];
}

/// <summary>
/// String fields default to empty rather than null, and ValidUntil stays null when no expiry date
/// is known, so a status with no certificate still serializes with every field present.
/// </summary>
public sealed record SefazGtinCertificateStatus
{
    public bool Configured { get; init; }
    public string FileName { get; init; } = string.Empty;
    public string Subject { get; init; } = string.Empty;
    public string Document { get; init; } = string.Empty;
    public DateTimeOffset? ValidUntil { get; init; }
    public string Message { get; init; } = string.Empty;
}
