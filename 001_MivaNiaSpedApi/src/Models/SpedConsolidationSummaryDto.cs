/*
 * Immutable record of block and critique counts, status and timestamps for one module and fiscal
 * date; CnpjRoot may be omitted and defaults to null.
 */
using System;

namespace MivaNia.Sped.Api.Models;

public sealed record SpedConsolidationSummaryDto(
    Guid          Id,
    string        Module,
    DateOnly      FiscalDate,
    DateTimeOffset ConsolidatedAt,
    int           TotalBlocks,
    int           ValidBlocks,
    int           CritiqueBlocks,
    int           TotalCritiques,
    string        Status,
    string?       CnpjRoot = null);
