/*
 * Immutable records carry fiscal-document data with no behaviour of their own: one holds paging,
 * filter and period options for a document query, the other a per-branch snapshot of certificate
 * and distribution status.
 */
namespace MivaNia.Api.Models;

/// <summary>
/// Omitted arguments give page 1 of 50 with all three Hide flags set to true, while every other
/// filter and period bound stays null.
/// </summary>
public sealed record FiscalDocumentQueryDto(
    int Page = 1,
    int PageSize = 50,
    string? BranchId = null,
    string? ManifestationStatus = null,
    string? FileStatus = null,
    string? AccessKey = null,
    string? Issuer = null,
    string? Series = null,
    string? Number = null,
    string? FiscalEntryStatus = null,
    bool HideParticipantEntryDocuments = true,
    bool HideEventFiles = true,
    string? DocumentModel = null,
    bool HideSefazSummaries = true,
    string? PeriodBasis = null,
    DateOnly? PeriodStart = null,
    DateOnly? PeriodEnd = null);

/// <summary>
/// UltNsu and MaxNsu are held as nullable strings, not numbers.
/// </summary>
public sealed record FiscalDocumentBranchStatusDto(
    string BranchId,
    string BranchName,
    string Cnpj,
    string? Uf,
    bool Enabled,
    bool HasCertificate,
    string? CertificateStatus,
    string? CertificateMessage,
    DateTimeOffset? CertificateValidTo,
    string? UltNsu,
    string? MaxNsu,
    string? LastStatusCode,
    string? LastStatusMessage,
    DateTimeOffset? LastDistributionAt);
