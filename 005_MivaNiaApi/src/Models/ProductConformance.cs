/*
 * Classifies a product's fiscal conformance from review and divergence flags plus per-topic
 * states, then counts classified products by effective status for a summary. Classify yields the
 * status and topic map that Summarize later reads back through EffectiveStatus.
 */
namespace MivaNia.Api.Models;

public static class ProductConformance
{
    public static readonly string[] RequiredTopics = ["icms", "ncm", "cest", "pis_cofins", "ibs_cbs"];

    public static ProductConformanceDto Classify(
        bool active,
        bool needsReview,
        bool hasDivergence,
        IReadOnlyDictionary<string, string> topics,
        bool applicationPending = false)
    {
        // Every required topic gets an entry: a null dictionary or a missing key becomes
        // "pending", and keys outside RequiredTopics are dropped.
        var normalized = RequiredTopics.ToDictionary(
            t => t,
            t => topics?.GetValueOrDefault(t) ?? "pending",
            StringComparer.Ordinal);
        string status;
        // Precedence is review, then divergence, then correct; for example, an active product with
        // all five topics verified but hasDivergence true ends as "divergent".
        if (needsReview)
            status = "needs_review";
        else if (hasDivergence)
            status = "divergent";
        else if (active && !applicationPending && normalized.Values.All(s => s == "verified"))
            status = "correct";
        else
            status = "pending";

        return new ProductConformanceDto(status, normalized);
    }

    /// <summary>
    /// The pending sub-counts can overlap, so they need not add up to the pending total.
    /// </summary>
    public static ProductConformanceSummaryDto Summarize(IReadOnlyList<ProductMonitorDto> products)
        => new(
            products.Count,
            products.Count(p => EffectiveStatus(p) == "correct"),
            products.Count(p => EffectiveStatus(p) == "divergent"),
            products.Count(p => EffectiveStatus(p) == "needs_review"),
            products.Count(p => EffectiveStatus(p) == "pending"),
            products.Count(p => EffectiveStatus(p) == "pending" && p.Condition == "waiting_mixfiscal"),
            products.Count(p => EffectiveStatus(p) == "pending" && p.Condition == "loaded_from_gestores"),
            products.Count(p => EffectiveStatus(p) == "pending" && p.Conformance?.Topics.Values.Any(s => s == "verified") == true),
            RequiredTopics);

    /// <summary>
    /// A null Conformance or any unrecognized status is counted as "pending".
    /// </summary>
    internal static string EffectiveStatus(ProductMonitorDto p)
        => p.Conformance?.Status is "correct" or "divergent" or "needs_review" ? p.Conformance.Status : "pending";
}
