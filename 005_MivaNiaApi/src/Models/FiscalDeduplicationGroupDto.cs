/*
 * Immutable record for one deduplication group, keyed by tax type and branch code: a survivor id,
 * the duplicate ids, product and rule counts, and an Applied flag.
 */
namespace MivaNia.Api.Models;

public sealed record FiscalDeduplicationGroupDto(
    string TaxType,
    int CodFilial,
    long SurvivorId,
    IReadOnlyList<long> DuplicateIds,
    int ProductsOnSurvivor,
    int ProductsToMove,
    int DuplicateRules,
    bool Applied);
