namespace MivaNia.Api.Models;

// Cada item identifica o produto por código interno e código de barras para a trilha de revisão fiscal.
public sealed record MixFiscalReviewDescriptionItemDto(
    string BranchId,
    string BranchName,
    string BranchCnpj,
    string ProductCode,
    string Barcode,
    string Description,
    string Error,
    DateTimeOffset CompletedAt);
