/*
 * Limits IBS municipal-rate handling to 2026, judged by calendar dates at a fixed UTC−3 offset.
 * CurrentCatalogReference yields the latest receipt date only when today and every receipt fall in
 * 2026 and none lies after now. Apply2026MunicipalRate writes a zero municipal rate into an empty
 * field when the request is confirmed, has IBS/CBS data and carries a 2026 reference date that is
 * not after today.
 */
using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

internal static class IbsMunicipalValidityPolicy
{
    /// <summary>
    /// The offset is fixed with no daylight rule, so 2027-01-01T01:00Z maps to 2026-12-31.
    /// </summary>
    private static DateOnly BrazilDate(DateTimeOffset instant)
        => DateOnly.FromDateTime(instant.ToOffset(TimeSpan.FromHours(-3)).DateTime);

    internal static DateOnly? CurrentCatalogReference(IEnumerable<DateTimeOffset?> receipts, DateTimeOffset now)
    {
        DateOnly nowDate = BrazilDate(now);
        if (nowDate.Year != 2026)
        {
            return null;
        }

        DateOnly? reference = null;
        foreach (DateTimeOffset? receipt in receipts)
        {
            // A single missing, future or non-2026 receipt voids the whole result; an empty
            // sequence also returns null because reference is never set.
            if (!receipt.HasValue || receipt.Value > now || BrazilDate(receipt.Value).Year != 2026)
            {
                return null;
            }

            DateOnly candidate = BrazilDate(receipt.Value);
            if (reference is null || candidate > reference.Value)
            {
                reference = candidate;
            }
        }

        return reference;
    }

    internal static bool Apply2026MunicipalRate(
        ProductTaxNormalizationRequestDto request,
        Dictionary<string, object?> detail,
        DateTimeOffset now)
    {
        DateOnly current = BrazilDate(now);
        if (!request.ConfirmedMixFiscalReference
            || request.IbsCbs is null
            || request.FiscalReferenceDate is not { } date
            || date.Year != 2026
            || current.Year != 2026
            || date > current)
        {
            return false;
        }

        object? municipal = detail.GetValueOrDefault("aliq_ibs_municipal");
        // The field counts as empty when it is absent, null, DBNull or a blank string. Any other
        // value, including a stored 0, leaves the field untouched.
        if (municipal is not null
            && municipal is not DBNull
            && municipal is not string valueText
            || municipal is string text && !string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        detail["aliq_ibs_municipal"] = 0m;
        return true;
    }
}
