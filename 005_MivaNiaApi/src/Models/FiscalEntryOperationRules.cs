namespace MivaNia.Api.Models;

/// <summary>
/// Positional record with value equality: two instances are equal only when every field matches,
/// including UpdatedAt; IssueDate, TotalValue, OperationRuleId and GestoresEntryId are nullable, so
/// consumers must handle them being absent.
/// </summary>
public sealed record FiscalEntryDocumentDto(
    long Id,
    string BranchId,
    string BranchName,
    string CompanyCnpj,
    string SupplierCnpj,
    string SupplierName,
    string AccessKey,
    string MixFiscalStatus,
    string WorkflowStatus,
    string Reason,
    string MainCfop,
    string Model,
    string Series,
    string Number,
    DateOnly? IssueDate,
    decimal? TotalValue,
    long? OperationRuleId,
    long? GestoresEntryId,
    int Attempts,
    bool ManualReleased,
    DateTimeOffset UpdatedAt);

/// <summary>
/// Also compared by value across all fields; GestoresOperationId and GestoresOperationCode are
/// nullable independently, so either may be set without the other.
/// </summary>
public sealed record FiscalEntryOperationRuleDto(
    long Id,
    string BranchId,
    string MainCfop,
    string EntryCfop,
    int? GestoresOperationId,
    int? GestoresOperationCode,
    string OperationDescription,
    string TaxRuleMode,
    string ProductRuleSupplierDocuments,
    bool Enabled,
    DateTimeOffset UpdatedAt);
