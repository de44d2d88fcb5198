/*
 * Immutable result records for a document's entry workflow: a plan with status, an optional JSON
 * payload, obligations and blockers; a launch outcome; and a product activation summary that
 * carries the updated document.
 */
using System.Text.Json;

namespace MivaNia.Api.Models;

public sealed record FiscalEntryLaunchPlanDto(
    long DocumentId,
    string Status,
    string Message,
    JsonElement? Payload,
    IReadOnlyList<string> Obligations,
    IReadOnlyList<string> Blockers);

/// <summary>
/// GestoresEntryId is null unless the caller supplies it.
/// </summary>
public sealed record FiscalEntryLaunchResultDto(long DocumentId, string Status, string Message, long? GestoresEntryId = null);

public sealed record FiscalEntryProductActivationResultDto(
    long DocumentId,
    int ProductsActivated,
    IReadOnlyList<string> Products,
    string Message,
    FiscalEntryDocumentDto Document);
