/*
 * Immutable records that carry fiscal document status: a snapshot combining engine health, branch
 * readiness counts and a paged document list, and an NSU progress record keyed by company, branch
 * and distribution kind.
 */
namespace MivaNia.Api.Models;

/// <summary>
/// LastDistributionAt is nullable, so it can be absent.
/// </summary>
public sealed record FiscalDocumentOverviewDto(
    bool EngineOnline,
    string EngineStatus,
    string EngineMessage,
    int BranchesReady,
    int BranchesMissingCertificate,
    int DocumentsTotal,
    int DocumentsPendingManifestation,
    int DocumentsManifested,
    int DocumentsPage,
    int DocumentsPageSize,
    int DocumentsTotalFiltered,
    bool DocumentsHasNextPage,
    DateTimeOffset? LastDistributionAt,
    IReadOnlyList<FiscalDocumentBranchStatusDto> Branches,
    IReadOnlyList<FiscalDocumentDto> Documents);

/// <summary>
/// UltNsu, MaxNsu and StatusCode are strings, so leading zeros are kept as given.
/// </summary>
public sealed record FiscalDocumentNsuUpdateDto(
    int CompanyId,
    string BranchId,
    string DistributionKind,
    string UltNsu,
    string MaxNsu,
    string StatusCode,
    string StatusMessage);
