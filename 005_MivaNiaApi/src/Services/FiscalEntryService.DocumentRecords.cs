/*
 * Holds the private record types the fiscal entry service uses for document line items, product
 * blockers and stored documents. LaunchItem takes its values from its constructor parameters and
 * derives loss and rentability quantities from them. Its ItemId, ItemCode and LossId stay writable
 * after construction. A custom Deconstruct exposes the line item's values positionally.
 */
using System.Text.Json;
using Dapper;
using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

public sealed partial class FiscalEntryService : IFiscalEntryService
{
    private sealed partial record LaunchItem
    {
        /// <summary>
        /// Each of these init properties is seeded from the constructor parameter of the same name,
        /// so a with expression can replace any one of them without touching the rest.
        /// </summary>
        public decimal SalePrice { get; init; } = SalePrice;
        public decimal AverageCost { get; init; } = AverageCost;
        public decimal AccountingCost { get; init; } = AccountingCost;
        public string? Ncm { get; init; } = Ncm;
        public string? Cest { get; init; } = Cest;
        public string? EntryCfop { get; init; } = EntryCfop;
        public string? IcmsCst { get; init; } = IcmsCst;
        public decimal Quantity { get; init; } = Quantity;
        public decimal ConvertedQuantity { get; init; } = ConvertedQuantity;
        public decimal UnitValue { get; init; } = UnitValue;
        public decimal ConvertedUnitValue { get; init; } = ConvertedUnitValue;
        public decimal Total { get; init; } = Total;
        public bool UsesRentability { get; init; } = UsesRentability;
        public bool HasLoss { get; init; } = HasLoss;
        public string? RentabilityType { get; init; } = RentabilityType;
        public decimal LossPercent { get; init; } = LossPercent;
        public bool AddLossToStock { get; init; } = AddLossToStock;
        public int? LossReasonId { get; init; } = LossReasonId;
        public int? LossSectorId { get; init; } = LossSectorId;
        public int? LossLocalId { get; init; } = LossLocalId;

        /// <summary>
        /// These three are the only settable members and are not returned by Deconstruct. Because
        /// records compare by value, assigning them changes equality and hash code.
        /// </summary>
        public int ItemId { get; set; }
        public int ItemCode { get; set; }
        public int? LossId { get; set; }

        /// <summary>
        /// Loss is a percentage of the converted quantity, rounded to 4 places. For example,
        /// ConvertedQuantity 10 at LossPercent 2.5 gives 0.25. It stays 0 when HasLoss is false or
        /// the percent is zero or negative.
        /// </summary>
        public decimal LossQuantity =>
            HasLoss && LossPercent > 0
                ? decimal.Round(ConvertedQuantity * LossPercent / 100, 4, MidpointRounding.AwayFromZero)
                : 0;

        /// <summary>
        /// The loss is priced at the converted unit value and rounded to cents. For example, 0.25 ×
        /// 3.333 = 0.83325 gives 0.83.
        /// </summary>
        public decimal LossValue =>
            LossQuantity > 0
                ? decimal.Round(LossQuantity * ConvertedUnitValue, 2, MidpointRounding.AwayFromZero)
                : 0;

        /// <summary>
        /// The quantity is what remains after loss, floored at zero and passed to Truncate with 2
        /// decimals. For example, 10 − 0.25 gives 9.75. It is 0 whenever UsesRentability is false.
        /// </summary>
        public decimal RentabilityQuantity =>
            UsesRentability
                ? Truncate(Math.Max(0, ConvertedQuantity - LossQuantity), 2)
                : 0;

        /// <summary>
        /// The out order fixes what each position means in a positional pattern. Reordering the
        /// parameters silently rebinds callers that deconstruct by position.
        /// </summary>
        public void Deconstruct(
            out JsonElement Raw,
            out int ProductId,
            out int ProductCode,
            out string? Description,
            out int UnitId,
            out decimal Fraction,
            out string? FractionType,
            out int LocalId,
            out decimal CostPrice,
            out decimal PurchasePrice,
            out decimal SalePrice,
            out decimal AverageCost,
            out decimal AccountingCost,
            out string? Ncm,
            out string? Cest,
            out string? EntryCfop,
            out string? IcmsCst,
            out decimal Quantity,
            out decimal ConvertedQuantity,
            out decimal UnitValue,
            out decimal ConvertedUnitValue,
            out decimal Total,
            out bool UsesRentability,
            out bool HasLoss,
            out string? RentabilityType,
            out decimal LossPercent,
            out bool AddLossToStock,
            out int? LossReasonId,
            out int? LossSectorId,
            out int? LossLocalId)
        {
            Raw = this.Raw;
            ProductId = this.ProductId;
            ProductCode = this.ProductCode;
            Description = this.Description;
            UnitId = this.UnitId;
            Fraction = this.Fraction;
            FractionType = this.FractionType;
            LocalId = this.LocalId;
            CostPrice = this.CostPrice;
            PurchasePrice = this.PurchasePrice;
            SalePrice = this.SalePrice;
            AverageCost = this.AverageCost;
            AccountingCost = this.AccountingCost;
            Ncm = this.Ncm;
            Cest = this.Cest;
            EntryCfop = this.EntryCfop;
            IcmsCst = this.IcmsCst;
            Quantity = this.Quantity;
            ConvertedQuantity = this.ConvertedQuantity;
            UnitValue = this.UnitValue;
            ConvertedUnitValue = this.ConvertedUnitValue;
            Total = this.Total;
            UsesRentability = this.UsesRentability;
            HasLoss = this.HasLoss;
            RentabilityType = this.RentabilityType;
            LossPercent = this.LossPercent;
            AddLossToStock = this.AddLossToStock;
            LossReasonId = this.LossReasonId;
            LossSectorId = this.LossSectorId;
            LossLocalId = this.LossLocalId;
        }
    }

    /// <summary>
    /// HardBlock separates blockers that must stop processing from those that only warn, and
    /// Message carries the text shown for either kind.
    /// </summary>
    private sealed record ProductCostSafetyBlocker(string Message, bool HardBlock);

    /// <summary>
    /// ProductCode is a string here, while LaunchItem holds an int code, so callers must convert
    /// between them.
    /// </summary>
    private sealed record ProductValidationBlocker(
        ProductValidationBlockerKind Kind,
        string ProductCode,
        string Description);

    private sealed partial record StoredFiscalEntryDocument(
        long Id,
        string BranchId,
        string CompanyCnpj,
        string AccessKey,
        JsonElement RawJson,
        bool ManualReleased,
        FiscalEntryOperationRuleDto OperationRule);
}
