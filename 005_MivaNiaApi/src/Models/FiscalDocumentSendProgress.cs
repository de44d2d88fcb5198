/*
 * Record carrying a progress snapshot of sending fiscal documents: title, message, counts and
 * branch name.
 */
namespace MivaNia.Api.Models;

public sealed record FiscalDocumentSendProgress(
    string Title,
    string Message,
    int DocumentsSent,
    int ItemsSent,
    string BranchName);
