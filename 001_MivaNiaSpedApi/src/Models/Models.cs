/*
 * Immutable records carry per-field corrections. Each is located by block, record and field codes,
 * with an optional document key and item code, plus audit fields for who changed it and when.
 */
using System;

namespace MivaNia.Sped.Api.Models;

public sealed record SpedCorrectionDto(Guid Id, string Module, int Version, string BlockCode, string RecordCode, string FieldName, string? DocumentKey, string? ItemCode, string? OriginalValue, string CorrectedValue, string? Reason, string? UpdatedBy, DateTimeOffset UpdatedAt);
/// <summary>
/// Value is non-nullable here, while UpdatedBy and Reason may be left out and then default to null.
/// </summary>
public sealed record SpedFieldUpdateRequest(string BlockCode, string RecordCode, string FieldName, string? DocumentKey, string? ItemCode, string? OriginalValue, string Value, string? UpdatedBy = null, string? Reason = null);
public sealed record SpedFieldUpdateDto(Guid Id, string Module, string BlockCode, string RecordCode, string FieldName, string? DocumentKey, string? ItemCode, string? OriginalValue, string? Value, bool Active, string? UpdatedBy, DateTimeOffset UpdatedAt);
