namespace MivaNia.Api.Options;

/// <summary>The lowest confidence (0 to 1) at which an automatic IBS/CBS decision from a MixFiscal return is applied.</summary>
public static class ProductTaxAiDecisionConfidence
{
    public const decimal MINIMUM_ALLOWED = 0.90m;
}
