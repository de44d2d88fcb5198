/*
 * Immutable positional records with value equality: per-topic product tax counts by status,
 * correction tallies per period and an initial snapshot, filter option lists, and per-topic return
 * status with detail lines.
 */
namespace MivaNia.Api.Models;

/// <summary>
/// InitialCapturedAt is nullable, so a capture time may be absent.
/// </summary>
public sealed record ProductTaxTopicDashboardDto(
    string Key,
    string Label,
    ProductTaxStatusCountsDto Current,
    ProductTaxCorrectionPeriodsDto Corrections,
    ProductTaxStatusCountsDto Initial,
    DateTimeOffset? InitialCapturedAt);

public sealed record ProductTaxCorrectionPeriodsDto(int Today, int Week, int Month, int Year);

public sealed record ProductTaxStatusCountsDto(
    int Total,
    int Correct,
    int Pending,
    int Received,
    int Attention);

/// <summary>
/// Shared element type for all four lists of the response record below.
/// </summary>
public sealed record ProductFilterOptionDto(string Id, string Description);

public sealed record ProductFilterOptionsResponseDto(
    IReadOnlyList<ProductFilterOptionDto> Groups,
    IReadOnlyList<ProductFilterOptionDto> Subgroups,
    IReadOnlyList<ProductFilterOptionDto> Departments,
    IReadOnlyList<ProductFilterOptionDto> Sections);

public sealed record ProductReturnTopicDto(
    string Key,
    string Label,
    string Status,
    string Message,
    DateTimeOffset? ReceivedAt,
    IReadOnlyList<string> Details);
