/*
 * Settings records for an integration: the positional record carries the required values, and
 * init-only properties supply defaults for rules, pricing, fiscal entry, fiscal documents and
 * product returns when an initializer leaves them unset.
 */
using System.Collections.Generic;

namespace MivaNia.Api.Models;

public sealed record IntegrationSettingsDto(
    string WebhookUrl,
    int PollingMinutes,
    string Send0200Time1,
    string Send0200Time2,
    GestoresConnectionSettingsDto Gestores,
    IReadOnlyList<BranchIntegrationSettingsDto> Branches)
{
    /// <summary>
    /// Kept as a plain string; nothing here parses or checks its format.
    /// </summary>
    public string ReturnCheckTime { get; init; } = "01:00";
    public IReadOnlyList<IcmsCfopRuleDto> IcmsCfopRules { get; init; } = IntegrationSettingsDefaults.IcmsCfopRules;
    public IReadOnlyList<IcmsCstCsosnMappingDto> IcmsCstCsosnMappings { get; init; } = IntegrationSettingsDefaults.IcmsCstCsosnMappings;
    /// <summary>
    /// Only BaseUrl and PriceCheckIntervalMinutes are passed, so the other fields keep the record's
    /// defaults, such as Enabled false and IntervalMinutes 20.
    /// </summary>
    public PricingApiSettingsDto Pricing { get; init; } = new(BaseUrl: "https://integracao.mixfiscal.com.br/v1", PriceCheckIntervalMinutes: 5);
    public FiscalEntrySettingsDto FiscalEntry { get; init; } = new(BaseUrl: "https://integracao.mixfiscal.com.br/v1");
    public FiscalDocumentSettingsDto FiscalDocuments { get; init; } = new();
    public ProductReturnSettingsDto ProductReturns { get; init; } = new();
}

public sealed record PricingApiSettingsDto(
    bool Enabled = false,
    string BaseUrl = "https://integracao.mixfiscal.com.br/v1",
    int IntervalMinutes = 20,
    int PriceCheckIntervalMinutes = 5,
    bool SkipFiscalDocumentsWithoutAccessKey = false,
    bool ApplyReleasedProductPrices = false,
    bool RequireProductPriceApproval = false);

public sealed record FiscalDocumentSettingsDto(
    bool MonitoringEnabled = true,
    bool StoreInGestoresManifestTables = false,
    int SendBatchSize = 100);

public sealed record ProductReturnSettingsDto(
    bool ApplyTaxCorrectionsToItems = false);
