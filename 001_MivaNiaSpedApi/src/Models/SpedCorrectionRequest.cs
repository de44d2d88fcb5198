/*
 * Immutable record naming a field by block, record, document and item, with its corrected value,
 * updater, and optional original value and reason.
 */
namespace MivaNia.Sped.Api.Models;

public sealed record SpedCorrectionRequest(
    string BlockCode,
    string RecordCode,
    string FieldName,
    string DocumentKey,
    string ItemCode,
    string? OriginalValue,
    string  CorrectedValue,
    string? Reason,
    string  UpdatedBy);
