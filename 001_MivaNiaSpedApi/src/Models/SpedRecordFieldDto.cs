/*
 * A field value next to its original value, with edit and override flags.
 */
namespace MivaNia.Sped.Api.Models;

public sealed record SpedRecordFieldDto(
    string Name,
    string Label,
    string Value,
    string? OriginalValue,
    bool Editable,
    string Source,
    bool IsOverridden);
