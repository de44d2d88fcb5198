/*
 * A record: its fields, optional document key and item code, and IsGenerated flag.
 */
namespace MivaNia.Sped.Api.Models;

public sealed record SpedRecordDto(
    string Code,
    string Name,
    string Description,
    bool IsRequired,
    IReadOnlyList<SpedRecordFieldDto> Fields,
    string? DocumentKey,
    string? ItemCode,
    bool IsGenerated);
