/*
 * Immutable record describing one selectable operation for a branch, by id and code.
 */
namespace MivaNia.Api.Models;

public sealed record FiscalEntryOperationOptionDto(
    string BranchId,
    int Id,
    int Code,
    string Description,
    string Type);
