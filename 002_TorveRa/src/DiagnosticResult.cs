/*
 * Immutable records hold one diagnostic check: two token states, company and service summaries,
 * per-company and per-service details, a company read result and a message.
 */
using System;
using System.Collections.Generic;

namespace TorveRa;

internal sealed record DiagnosticSnapshot(
    DateTime CheckedAt,
    TokenStatus OneToken,
    TokenStatus MixFiscalToken,
    SummaryStatus CompanySummary,
    SummaryStatus ServiceSummary,
    IReadOnlyList<CompanyStatusInfo> Companies,
    IReadOnlyList<ServiceStatusInfo> Services,
    CompanyReadResult CompanyRead,
    string Message)
{
    /// <summary>
    /// Counts how many of the two tokens are configured, so the value ranges from 0 to 2.
    /// </summary>
    public int ConfiguredCount =>
        (OneToken.IsConfigured ? 1 : 0) +
        (MixFiscalToken.IsConfigured ? 1 : 0);
}

internal sealed record TokenStatus(string Status, string Message, bool IsConfigured, bool IsOk)
{
    /// <summary>
    /// Both branches set IsOk to false, and an unconfigured token ignores the given status and
    /// reports "Nao configurado".
    /// </summary>
    public static TokenStatus Configured(bool configured, string status, string message)
    {
        return configured
            ? new TokenStatus(status, message, true, false)
            : new TokenStatus("Nao configurado", message, false, false);
    }
}

internal sealed record SummaryStatus(string Status, string Message, bool IsOk);
