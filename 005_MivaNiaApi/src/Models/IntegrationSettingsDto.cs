/*
 * Repairs and checks ICMS CFOP rules so that a rule using the same CFOPs as a default "060" rule
 * does not also list the plain CST/CSOSN codes kept in the local sets. Repair matches each rule to
 * a default with the same Tipo and both CFOPs. It drops the plain codes, falling back to that
 * default's Csts when nothing is left, and returns the original settings instance when no rule
 * changed. FindError reports the first rule that still mixes a CFOP from those defaults with a
 * plain code. It returns null when there is none.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MivaNia.Api.Models;


public static class IcmsCfopRuleMigration
{
    private static readonly HashSet<string> NormalCodes = new(StringComparer.Ordinal)
    {
        "000",
        "020",
        "040",
        "041",
        "050",
        "051",
        "090",
        "101",
        "102",
        "103",
        "300",
        "400",
        "900"
    };

    public static IntegrationSettingsDto Repair(IntegrationSettingsDto settings)
    {
        var changed = false;
        var rules = (settings.IcmsCfopRules ?? [])
            .Select(rule =>
            {
                // Tipo is trimmed and upper-cased and the CFOPs are trimmed before comparing, so "
                // st " still matches a default whose Tipo is "ST".
                var stDefault = IntegrationSettingsDefaults.IcmsCfopRules.FirstOrDefault(r =>
                    r.Csts.Contains("060")
                    && r.Tipo == rule.Tipo?.Trim().ToUpperInvariant()
                    && r.CfopEstadual == rule.CfopEstadual?.Trim()
                    && r.CfopInterestadual == rule.CfopInterestadual?.Trim());

                // Codes are trimmed and zero-padded to three digits before lookup. For example,
                // Csts ["0","060"]: "0" becomes "000", which is plain, so the rule is repaired to
                // ["060"].
                if (stDefault is null || rule.Csts is null || !rule.Csts.Any(c => NormalCodes.Contains(c?.Trim().PadLeft(3, '0') ?? "")))
                {
                    return rule;
                }

                var repairedCsts = rule.Csts.Where(c => !NormalCodes.Contains(c?.Trim().PadLeft(3, '0') ?? "")).ToArray();
                changed = true;

                // If every code was plain, for example ["000"], the array would be empty, so the
                // matching default's Csts are used instead.
                return rule with
                {
                    Csts = repairedCsts.Length == 0 ? stDefault.Csts : repairedCsts,
                };
            })
            .ToArray();

        return changed ? settings with { IcmsCfopRules = rules } : settings;
    }
}

public static class IcmsCfopRuleValidation
{
    // Guard against the persisted operational settings, not only UI mutations: an import or raw
    // API save must not quietly reproduce the case already seen in production.
    private static readonly HashSet<string> StCfops = new(
        IntegrationSettingsDefaults.IcmsCfopRules
            .Where(rule => rule.Csts.Contains("060"))
            .SelectMany(rule => new[] { rule.CfopEstadual, rule.CfopInterestadual }),
        StringComparer.Ordinal);

    private static readonly HashSet<string> NormalCodes = new(StringComparer.Ordinal)
    {
        "000", "020", "040", "041", "050", "051", "090", "101", "102", "103", "300", "400", "900",
    };

    public static string? FindError(IReadOnlyList<IcmsCfopRuleDto>? rules)
    {
        foreach (var rule in rules ?? [])
        {
            // A rule is checked when either of its CFOPs appears in the default "060" rules; rules
            // matching neither are skipped.
            if (!StCfops.Contains(rule.CfopEstadual?.Trim() ?? "")
                && !StCfops.Contains(rule.CfopInterestadual?.Trim() ?? ""))
            {
                continue;
            }

            // The code is reported as stored, before padding, so a stored "0" appears in the
            // message as "0".
            var normalCst = rule.Csts?.FirstOrDefault(code
                => NormalCodes.Contains(code?.Trim().PadLeft(3, '0') ?? ""));
            if (normalCst is not null)
            {
                return $"A regra {rule.Tipo} com CFOP {rule.CfopEstadual}/{rule.CfopInterestadual} "
                    + $"associa substituicao tributaria ao CST/CSOSN {normalCst}. "
                    + "Confira o grupo ST e a lista de CSTs nas regras cadastradas antes de aplicar.";
            }
        }

        return null;
    }
}
