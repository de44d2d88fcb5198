/*
 * Defines the shapes of a fiscal-entry action: a request names an action and the documents it
 * targets by branch and access key, and the result reports outcome counts alongside per-item
 * results.
 */
using System;
using System.Collections.Generic;

namespace MivaNia.Api.Models
{
    public sealed record FiscalDocumentFiscalEntryActionRequestDto(
        string Action,
        IReadOnlyList<FiscalDocumentSelectionDto> Documents);

    public sealed record FiscalDocumentSelectionDto(
        string BranchId,
        string AccessKey);

    /// <summary>
    /// The five counts are separate values, and nothing here keeps them consistent with Items.
    /// </summary>
    public sealed record FiscalDocumentFiscalEntryActionResultDto(
        string Status,
        string Message,
        int Requested,
        int Processed,
        int Succeeded,
        int Attention,
        int Failed,
        IReadOnlyList<FiscalDocumentFiscalEntryActionItemDto> Items);

    /// <summary>
    /// Both ids default to null, so callers may omit them.
    /// </summary>
    public sealed record FiscalDocumentFiscalEntryActionItemDto(
        string? BranchId,
        string? AccessKey,
        string Status,
        string Message,
        long? DocumentId = null,
        long? GestoresEntryId = null);
}
