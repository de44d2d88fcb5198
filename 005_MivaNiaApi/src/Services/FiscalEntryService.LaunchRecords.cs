/*
 * Declares private immutable records that carry data between the methods of the partial
 * FiscalEntryService. Being records, they compare by value. LaunchItem keeps its source
 * JsonElement next to the fields read from it.
 */
using System;
using System.Text.Json;

namespace MivaNia.Api.Services;

public sealed partial class FiscalEntryService : IFiscalEntryService
{
    private sealed record LaunchFinancialDefaults(int PortadorId, int DocumentTypeId, int PlanAccountId);
    /// <summary>
    /// DateOnly holds the due date with no time part.
    /// </summary>
    private sealed record LaunchParcel(int Number, string Document, DateOnly DueDate, decimal Value);
    private sealed record LaunchProductTaxRule(string EntryCfop, string IcmsCst);
    private sealed record RentabilityTarget(int ProductId, int ProductCode, string Description, decimal Percentual);
    /// <summary>
    /// Value equality suits this as a dictionary or grouping key: keys with the same three ids are
    /// equal and hash alike.
    /// </summary>
    private sealed record LossDocumentKey(int NoteId, int ReasonId, int SectorId);

    private sealed partial record LaunchItem(
        JsonElement Raw,
        int ProductId,
        int ProductCode,
        string Description,
        int UnitId,
        decimal Fraction,
        string FractionType,
        int LocalId,
        decimal CostPrice,
        decimal PurchasePrice,
        decimal SalePrice,
        decimal AverageCost,
        decimal AccountingCost,
        string Ncm,
        string Cest,
        string EntryCfop,
        string IcmsCst,
        decimal Quantity,
        decimal ConvertedQuantity,
        decimal UnitValue,
        decimal ConvertedUnitValue,
        decimal Total,
        bool UsesRentability,
        bool HasLoss,
        string RentabilityType,
        decimal LossPercent,
        bool AddLossToStock,
        int? LossReasonId,
        int? LossSectorId,
        int? LossLocalId);
}
