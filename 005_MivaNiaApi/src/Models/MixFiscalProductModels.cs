/*
 * Immutable records for a return-endpoint check: a summary with counts holds per-branch results,
 * each holding per-endpoint outcomes, and a result record pairs that summary with normalized
 * return records.
 */
namespace MivaNia.Api.Models;

public sealed record MixFiscalReturnCheckDto(
    DateTimeOffset CheckedAt,
    int BranchesChecked,
    int EndpointsCalled,
    int Successes,
    int Failures,
    IReadOnlyList<MixFiscalReturnBranchDto> Branches);

public sealed record MixFiscalReturnCheckResultDto(
    MixFiscalReturnCheckDto Check,
    IReadOnlyList<MixFiscalNormalizedReturnRecord> Records);

public sealed record MixFiscalReturnBranchDto(
    string BranchId,
    string BranchName,
    string ScenarioCode,
    string Status,
    string Message,
    IReadOnlyList<MixFiscalReturnEndpointDto> Endpoints);

/// <summary>
/// StatusCode is nullable, so an endpoint outcome can be recorded without any status code.
/// </summary>
public sealed record MixFiscalReturnEndpointDto(
    string Name,
    string Endpoint,
    int? StatusCode,
    bool Success,
    int ItemsCount,
    string Message,
    string BodyPreview);

/// <summary>
/// A lighter endpoint outcome with no status code or body preview.
/// </summary>
public sealed record MixFiscalProductEndpointDto(
    string Name,
    bool Success,
    int ItemsCount,
    string Message);
