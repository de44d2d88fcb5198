/*
 * Immutable record for one product audit entry: timing, action and entity, branch and product
 * identity, and before/after values.
 */
namespace MivaNia.Api.Models;
/// <summary>
/// Only RoundId has a default (null), so it can be left off when constructing the record.
/// </summary>
public sealed record ProductAuditLogDto(
    long Id,
    DateTimeOffset OccurredAt,
    string ActionType,
    string EntityType,
    string? BranchId,
    string? BranchName,
    string? BranchCnpj,
    string? ProductCode,
    string? ProductDescription,
    string? Ean,
    string? Ncm,
    string? Barcode,
    string? FieldName,
    string? OldValue,
    string? NewValue,
    string? OldData,
    string? NewData,
    string? Source,
    string? UserName,
    string? Details,
    string? RoundId = null);
