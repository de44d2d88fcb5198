/*
 * Immutable records for fiscal entry integration: settings, a count launched today, the outcome of
 * a sync with per-state counts, and the result of an XML upload.
 */
namespace MivaNia.Api.Models;

/// <summary>
/// A settings record with no arguments starts disabled and in non-automatic mode, with 100 items
/// per page and a 30-minute interval.
/// </summary>
public sealed record FiscalEntrySettingsDto(
    bool Enabled = false,
    bool AutomaticMode = false,
    string BaseUrl = "https://integracao.mixfiscal.com.br/v1",
    int PageSize = 100,
    int IntervalMinutes = 30);

public sealed record FiscalEntrySummaryDto(int LaunchedToday);

public sealed record FiscalEntrySyncResultDto(
    string Status,
    string Message,
    int KeysReceived,
    int DocumentsLoaded,
    int Ready,
    int WaitingOperationLink,
    int WaitingProductLink,
    int Rejected);

public sealed record FiscalEntryXmlUploadResultDto(
    string Status,
    string Message,
    string FileName,
    string AccessKey);
