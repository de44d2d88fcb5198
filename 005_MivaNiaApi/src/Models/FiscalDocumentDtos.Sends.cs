/*
 * Immutable records for sending fiscal documents: the requested date range, and the outcome of the
 * send with document and branch counts.
 */
namespace MivaNia.Api.Models;

public sealed record FiscalDocumentPeriodSendRequestDto(DateTime StartDate, DateTime EndDate);

public sealed record FiscalDocumentSendResultDto(
    string Mode,
    string Status,
    string Message,
    int DocumentsSent,
    int BranchesProcessed);
