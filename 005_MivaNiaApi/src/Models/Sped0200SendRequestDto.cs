/*
 * Records one SPED 0200 send request; its three counters default to zero and LastResponse defaults
 * to an empty string.
 */
namespace MivaNia.Api.Models;

public sealed record Sped0200SendRequestDto(
    long Id,
    DateTimeOffset RequestedAt,
    string RequestType,
    string Status,
    string Message,
    int BranchesProcessed = 0,
    int ProductsSent = 0,
    int ProductsSkipped = 0,
    string LastResponse = "");
