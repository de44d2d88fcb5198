/*
 * Holds private record types for the product monitor: return rows, current tax issue flags, topic
 * labels, sent branch payloads, and a sales report whose totals roll up from rows to branches to
 * the report.
 */
using Dapper;
using MivaNia.Api.Models;
using Microsoft.Extensions.Options;

namespace MivaNia.Api.Services;

public sealed partial class ProductMonitorService : IProductMonitorService
{
    private sealed record ProductReturnRow(
        string Module,
        string FieldName,
        string PreviousValue,
        string ReturnedValue,
        string Status,
        string ApplicationStatus,
        string ApplicationMessage,
        DateTimeOffset ReceivedAt,
        string RawItem);

    private sealed record ProductCurrentTaxIssues(
        bool IcmsCalculationInvalid,
        string IcmsCalculationId,
        string IcmsCalculationDescription)
    {
        /// <summary>
        /// A shared no-issue value, with the flag false and both texts empty.
        /// </summary>
        public static readonly ProductCurrentTaxIssues Empty = new(false, string.Empty, string.Empty);
    }

    private sealed record TopicDefinition(string Key, string Label);

    private sealed record SentBranchPayload(
        string BranchId,
        string BranchName,
        string ScenarioCode,
        string PayloadFile,
        string ResponseBody);

    private sealed record Lc224SalesReport(
        DateOnly StartDate,
        DateOnly EndDate,
        IReadOnlyList<Lc224ReportBranch> Branches)
    {
        /// <summary>
        /// Recomputed from the branches on each read, and zero when there are none.
        /// </summary>
        public decimal TotalSold => Branches.Sum(branch => branch.TotalSold);
    }

    private sealed partial record Lc224ReportBranch(
        string Id,
        string Name,
        IReadOnlyList<Lc224SalesReportRow> Rows)
    {
        /// <summary>
        /// Summed from the rows on each read, so rows of 10.50 and 4.50 give 15.00.
        /// </summary>
        public decimal TotalSold => Rows.Sum(row => row.TotalSold);
    }
}
