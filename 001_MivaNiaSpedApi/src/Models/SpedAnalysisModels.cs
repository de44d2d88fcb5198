/*
 * Immutable records for API data: one page of a module block's records, and a critique with advice
 * on fixing it.
 */
namespace MivaNia.Sped.Api.Models;

public sealed record SpedRecordPageDto(
    string Module,
    string BlockCode,
    int Page,
    int PageSize,
    int TotalRecords,
    IReadOnlyList<SpedRecordDto> Records);

/// <summary>
/// Block code and name are optional and default to null.
/// </summary>
public sealed record SpedCritiqueDto(
    string Id,
    string Severity,
    string Message,
    string HowToFix,
    string? BlockCode = null,
    string? BlockName = null);
