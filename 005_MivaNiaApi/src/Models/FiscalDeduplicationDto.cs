/*
 * Carries the options for a fiscal deduplication run and the counts and per-group details reported
 * back afterwards.
 */
namespace MivaNia.Api.Models;

public sealed class FiscalDeduplicationRequestDto
{
    public int? CodFilialCadastro { get; set; }
    public bool Apply { get; set; }
    /// <summary>
    /// Both tax filters default to true, so a request that omits them covers ICMS and PIS/COFINS
    /// alike.
    /// </summary>
    public bool IncludeIcms { get; set; } = true;
    public bool IncludePisCofins { get; set; } = true;
    public int MaxGroups { get; set; } = 500;
}

public sealed record FiscalDeduplicationResultDto(
    DateTimeOffset ProcessedAt,
    bool Applied,
    int GroupsFound,
    int GroupsApplied,
    int ProductsMoved,
    int RulesExcluded,
    IReadOnlyList<FiscalDeduplicationGroupDto> Groups
);
