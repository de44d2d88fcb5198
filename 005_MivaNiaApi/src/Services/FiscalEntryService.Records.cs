/*
 * Declares private positional records nested in the fiscal entry service, so only code in the
 * service's other partial parts can create or read them, and instances compare by value across all
 * their fields.
 */
using Dapper;
using MivaNia.Api.Models;
using Npgsql;

namespace MivaNia.Api.Services;

public sealed partial class FiscalEntryService : IFiscalEntryService
{
    private sealed partial record SequenceAuditRule;

    /// <summary>
    /// ProductCode is an int here but a string in the validation and inactive-product records, so
    /// matching codes across them needs a conversion.
    /// </summary>
    private sealed record SupplierFractionLink(
        long ProductId,
        int ProductCode,
        string ProductDescription,
        decimal Fraction,
        string FractionType);

    /// <summary>
    /// LastPurchase is a DateOnly, so it carries no time of day.
    /// </summary>
    private sealed record SupplierProductPurchaseContext(
        decimal UnitValue,
        DateOnly LastPurchase,
        decimal Quantity,
        string InvoiceNumber,
        string Origin);

    /// <summary>
    /// Only AccessKey is non-nullable; code reading CompanyCnpj or Status must handle null.
    /// </summary>
    private sealed record FiscalEntryKeyDto(
        string? CompanyCnpj,
        string AccessKey,
        string? Status);

    /// <summary>
    /// Holds three independent flags, so any combination of active product, active import link and
    /// supplier link can occur.
    /// </summary>
    private sealed record ProductValidationCandidate(
        string ProductCode,
        string Description,
        bool ProductActive,
        bool ImportLinkActive,
        bool HasSupplierLink);

    private sealed record InactiveEntryProduct(
        long ProductId,
        string ProductCode,
        string Description);

    private sealed partial record LaunchOperation(
        int Id,
        int Code,
        string Description,
        bool MovimentaEstoque,
        bool GeraFaturamento,
        string? PurchaseFinancialMode,
        bool SemPagamento,
        string Type,
        string? DocumentType,
        string? EntryCfop,
        int? LocalId,
        int? PlanAccountId,
        int? CostCenterId);
}
