/*
 * A module's block, with its records, critiques and whether it is required.
 */
namespace MivaNia.Sped.Api.Models;

public sealed record SpedBlockDto(
    string Module,
    string Code,
    string Name,
    bool IsRequired,
    IReadOnlyList<SpedRecordDto> Records,
    IReadOnlyList<SpedCritiqueDto> Critiques);
