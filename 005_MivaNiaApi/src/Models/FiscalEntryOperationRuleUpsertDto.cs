/*
 * Immutable record linking a branch's main CFOP to an entry CFOP and an optional operation;
 * omitted arguments default to mode "xml", no supplier documents, enabled.
 */
namespace MivaNia.Api.Models;

public sealed record FiscalEntryOperationRuleUpsertDto(
    string BranchId,
    string MainCfop,
    string EntryCfop,
    int? GestoresOperationId,
    int? GestoresOperationCode,
    string OperationDescription,
    string TaxRuleMode = "xml",
    string ProductRuleSupplierDocuments = "",
    bool Enabled = true);
