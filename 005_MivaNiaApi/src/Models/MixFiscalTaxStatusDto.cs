/*
 * Record of contract version, source, capture time and product summary, with every parameter
 * required.
 */
namespace MivaNia.Api.Models;

public sealed record MixFiscalTaxStatusDto(
    string ContractVersion,
    string Source,
    DateTimeOffset CapturedAt,
    ProductSummaryDto Summary);
