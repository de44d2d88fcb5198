/*
 * Immutable request and response shapes for fiscal document operations: a manifest event request
 * and its result, a file payload, and document details with their items.
 */
using System.Text.Json.Serialization;

namespace MivaNia.Api.Models;

/// <summary>
/// Callers that omit them get Sequence 1 and a null Justification.
/// </summary>
public sealed record FiscalDocumentManifestRequestDto(
    string EventCode,
    string? Justification = null,
    int Sequence = 1);

public sealed record FiscalDocumentManifestResultDto(
    string Status,
    string Message,
    string AccessKey,
    string EventCode,
    string? Protocol);

/// <summary>
/// Record equality compares Content by array reference, not by its bytes.
/// </summary>
public sealed record FiscalDocumentFileDto(
    byte[] Content,
    string ContentType,
    string FileName);

/// <summary>
/// Items is exposed only as a read-only list.
/// </summary>
public sealed record FiscalDocumentDetailsDto(
    string BranchId,
    string BranchName,
    string AccessKey,
    string DocumentModel,
    string DocumentType,
    string Status,
    string ManifestationStatus,
    string FiscalEntryStatus,
    string? IssuerName,
    string? IssuerCnpj,
    string? RecipientName,
    string? RecipientCnpj,
    string? Series,
    string? Number,
    DateTimeOffset? IssuedAt,
    decimal? TotalValue,
    string? Protocol,
    string? Nsu,
    string? MainCfop,
    bool HasXml,
    IReadOnlyList<FiscalDocumentDetailItemDto> Items);
