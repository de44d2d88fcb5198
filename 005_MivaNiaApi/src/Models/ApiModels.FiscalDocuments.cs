/*
 * Two immutable positional records: a flat shape for one fiscal document, and a result shape that
 * wraps a list of those documents with a status, a message, optional branch fields and two counts.
 */
namespace MivaNia.Api.Models;

/// <summary>
/// Record equality compares every field here, timestamps included.
/// </summary>
public sealed record FiscalDocumentDto(
    long Id,
    string BranchId,
    string BranchName,
    string AccessKey,
    string DocumentType,
    string DocumentModel,
    string Status,
    string ManifestationStatus,
    string? IssuerName,
    string? IssuerCnpj,
    string? RecipientCnpj,
    string? Series,
    string? Number,
    DateTimeOffset? IssuedAt,
    decimal? TotalValue,
    string? Protocol,
    string? Nsu,
    string? MainCfop,
    bool HasXml,
    bool MdeStoredInGestores,
    bool MdeImportedToFiscalEntry,
    string? FiscalEntryStatus,
    long? GestoresEntryId,
    DateTimeOffset? FiscalEntryUpdatedAt,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

/// <summary>
/// Equality checks Documents by list reference rather than by its items, so results holding equal
/// documents in separate lists differ.
/// </summary>
public sealed record FiscalDocumentConsultResultDto(
    string Status,
    string Message,
    string? BranchId,
    string? BranchName,
    string? UltNsu,
    string? MaxNsu,
    int DocumentsReceived,
    int DocumentsChanged,
    IReadOnlyList<FiscalDocumentDto> Documents);
