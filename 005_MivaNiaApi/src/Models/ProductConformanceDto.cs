/*
 * Carries one product's conformance status with a per-topic map, and a summary holding the count
 * for each status bucket plus the list of required topics.
 */
namespace MivaNia.Api.Models;

public sealed record ProductConformanceDto(
    string Status,
    IReadOnlyDictionary<string, string> Topics);

public sealed record ProductConformanceSummaryDto(
    int Total,
    int Correct,
    int Divergent,
    int NeedsReview,
    int Pending,
    int WaitingMixFiscal,
    int NotSent,
    int Partial,
    IReadOnlyList<string> RequiredTopics);
