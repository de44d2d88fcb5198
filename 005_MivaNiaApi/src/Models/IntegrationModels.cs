/*
 * Defines the data records for MixFiscal runtime configuration and operation status, and a static
 * contract class that checks and applies configuration requests. Validate returns null when a
 * request is acceptable, or else a Portuguese message for the first check that fails. Apply does
 * no checks of its own, so any times and token it receives are used as given. It combines each
 * nullable request field with the current value using ??, builds new records with `with`, and
 * reports what changed by comparing the old and new parts. BuildFlags reads the current switches
 * back into a flat DTO.
 */
using System.Text.Encodings.Web;

namespace MivaNia.Api.Models;

// Merged settings and branch produced by a runtime configuration request, with flags telling
// whether anything changed and whether the token specifically changed.
public sealed record MixFiscalRuntimeApplyResult(
    IntegrationSettingsDto Settings,
    BranchIntegrationSettingsDto Branch,
    bool Changed,
    bool TokenChanged);

// Validates a runtime configuration request (target CNPJ, operation id, schedules and token) and
// merges its optional fields into the settings and the matching branch, leaving omitted fields untouched.
public static partial class MixFiscalRuntimeContract
{
    public const string Capability = "mixfiscal-runtime-v1";

    /// <summary>
    /// Compared against the raw, untrimmed token, so surrounding whitespace counts: 4096 characters
    /// pass and 4097 fail.
    /// </summary>
    private const int MaxTokenLength = 4096;
    /// <summary>
    /// Requires an alphanumeric first character plus 0 to 95 more, so 1 to 96 in total. Validate
    /// trims the value before matching, so " op-1 " is accepted, and a trailing newline that `$`
    /// would otherwise allow is removed first.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex OperationIdPattern = new(
        @"^[A-Za-z0-9][A-Za-z0-9._:-]{0,95}$",
        System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Keeps only the characters char.IsDigit accepts, so punctuation is dropped:
    /// "12.345.678/0001-90" becomes "12345678000190" and passes. A null value yields an empty
    /// string and returns false.
    /// </summary>
    public static bool TryNormalizeCnpj(string? value, out string cnpj)
    {
        cnpj = new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
        return cnpj.Length == 14;
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure is returned, so a bad CNPJ is reported
    /// even if other fields are also wrong. The final check rejects a request that is valid but
    /// asks for nothing.
    /// </summary>
    public static string? Validate(MixFiscalRuntimeConfigureRequestDto request)
    {
        if (!TryNormalizeCnpj(request.TargetCnpj, out _))
        {
            return "Informe um CNPJ de destino valido com 14 digitos.";
        }
        if (string.IsNullOrWhiteSpace(request.OperationId) || !OperationIdPattern.IsMatch(request.OperationId.Trim()))
        {
            return "operationId deve ter de 1 a 96 caracteres alfanumericos, ponto, hifen, dois-pontos ou sublinhado.";
        }
        // An omitted time passes, while "25:00" or "9h30" fails the exact HH:mm parse.
        if (!IsValidTime(request.SendAt) || !IsValidTime(request.SendAt2) || !IsValidTime(request.ReturnAt))
        {
            return "Os horarios devem estar no formato HH:mm.";
        }
        if (request.Token is { Length: > MaxTokenLength })
        {
            return "O token MixFiscal excede o tamanho permitido.";
        }
        // When Token is null the lifted comparison is false, so a missing token passes. Only CR
        // and LF are rejected here; other characters are not checked.
        if (request.Token?.IndexOfAny(['\r', '\n']) >= 0)
        {
            return "O token MixFiscal contem caracteres de controle nao permitidos.";
        }
        // ClearToken together with a whitespace-only token is allowed, and in Apply ClearToken
        // takes precedence.
        if (request.ClearToken && !string.IsNullOrWhiteSpace(request.Token))
        {
            return "Informe token para substituir ou clearToken=true para remover, nunca os dois juntos.";
        }
        // A Token of "" still counts as a requested change, because HasRequestedChange tests only
        // for null.
        return HasRequestedChange(request) ? null : "Informe ao menos uma configuracao para atualizar.";
    }

    public static MixFiscalRuntimeApplyResult Apply(
        IntegrationSettingsDto settings,
        BranchIntegrationSettingsDto branch,
        MixFiscalRuntimeConfigureRequestDto request)
    {
        // ClearToken gives "", a null Token keeps the branch's current alias, and any other value
        // is trimmed: " abc " becomes "abc". A whitespace-only token without ClearToken therefore
        // also trims to "".
        var token = request.ClearToken ? string.Empty : request.Token is null ? branch.TokenAlias : request.Token.Trim();
        var updatedBranch = branch with
        {
            Enabled = request.BranchEnabled ?? branch.Enabled,
            TokenAlias = token
        };
        var pricing = settings.Pricing with
        {
            Enabled = request.PricingEnabled ?? settings.Pricing.Enabled,
            SkipFiscalDocumentsWithoutAccessKey = request.PricingSkipFiscalDocumentsWithoutAccessKey ?? settings.Pricing.SkipFiscalDocumentsWithoutAccessKey,
            ApplyReleasedProductPrices = request.PricingApplyReleasedProductPrices ?? settings.Pricing.ApplyReleasedProductPrices,
            RequireProductPriceApproval = request.PricingRequireProductPriceApproval ?? settings.Pricing.RequireProductPriceApproval
        };
        var fiscalEntry = settings.FiscalEntry with
        {
            Enabled = request.FiscalEntryEnabled ?? settings.FiscalEntry.Enabled,
            AutomaticMode = request.FiscalEntryAutomaticMode ?? settings.FiscalEntry.AutomaticMode
        };
        var fiscalDocuments = settings.FiscalDocuments with
        {
            MonitoringEnabled = request.FiscalDocumentsMonitoringEnabled ?? settings.FiscalDocuments.MonitoringEnabled,
            StoreInGestoresManifestTables = request.FiscalDocumentsStoreInGestoresManifestTables ?? settings.FiscalDocuments.StoreInGestoresManifestTables
        };
        var productReturns = settings.ProductReturns with
        {
            ApplyTaxCorrectionsToItems = request.ProductReturnsApplyTaxCorrectionsToItems ?? settings.ProductReturns.ApplyTaxCorrectionsToItems
        };
        // Branches are matched case-insensitively by BranchId. When no entry matches, the list
        // keeps its old items, but updatedBranch is still returned separately in the result.
        var nextSettings = settings with
        {
            Send0200Time1 = request.SendAt ?? settings.Send0200Time1,
            Send0200Time2 = request.SendAt2 ?? settings.Send0200Time2,
            ReturnCheckTime = request.ReturnAt ?? settings.ReturnCheckTime,
            Pricing = pricing,
            FiscalEntry = fiscalEntry,
            FiscalDocuments = fiscalDocuments,
            ProductReturns = productReturns,
            Branches = settings.Branches.Select(item => string.Equals(item.BranchId, branch.BranchId, StringComparison.OrdinalIgnoreCase)
                ? updatedBranch
                : item).ToArray()
        };
        // Settings are compared field by field rather than as a whole, because the rebuilt
        // Branches collection is a new instance. The branch change is detected by comparing branch
        // with updatedBranch instead. The nested parts are records, so Equals compares their
        // values.
        var changed = !string.Equals(settings.Send0200Time1, nextSettings.Send0200Time1, StringComparison.Ordinal)
            || !string.Equals(settings.Send0200Time2, nextSettings.Send0200Time2, StringComparison.Ordinal)
            || !string.Equals(settings.ReturnCheckTime, nextSettings.ReturnCheckTime, StringComparison.Ordinal)
            || !Equals(settings.Pricing, pricing)
            || !Equals(settings.FiscalEntry, fiscalEntry)
            || !Equals(settings.FiscalDocuments, fiscalDocuments)
            || !Equals(settings.ProductReturns, productReturns)
            || !Equals(branch, updatedBranch);
        // TokenChanged uses an ordinal comparison: sending " abc " when the alias is already "abc"
        // reports false, and clearing an empty alias also reports false.
        return new MixFiscalRuntimeApplyResult(
            nextSettings,
            updatedBranch,
            changed,
            !string.Equals(branch.TokenAlias, updatedBranch.TokenAlias, StringComparison.Ordinal));
    }

    /// <summary>
    /// The arguments are positional, so their order must match the constructor of
    /// MixFiscalRuntimeFlagsDto. The branch's Enabled value comes first, followed by the
    /// installation-wide switches.
    /// </summary>
    public static MixFiscalRuntimeFlagsDto BuildFlags(IntegrationSettingsDto settings, BranchIntegrationSettingsDto branch)
        => new(
            branch.Enabled,
            settings.Pricing.Enabled,
            settings.Pricing.SkipFiscalDocumentsWithoutAccessKey,
            settings.Pricing.ApplyReleasedProductPrices,
            settings.Pricing.RequireProductPriceApproval,
            settings.FiscalEntry.Enabled,
            settings.FiscalEntry.AutomaticMode,
            settings.FiscalDocuments.MonitoringEnabled,
            settings.FiscalDocuments.StoreInGestoresManifestTables,
            settings.ProductReturns.ApplyTaxCorrectionsToItems);

    /// <summary>
    /// ClearToken set to true counts as a change on its own, as does a non-null Token. Every
    /// installation-wide field is covered by HasIntegrationScopedChange.
    /// </summary>
    private static bool HasRequestedChange(MixFiscalRuntimeConfigureRequestDto request)
        => HasIntegrationScopedChange(request)
            || request.BranchEnabled is not null
            || request.PricingEnabled is not null
            || request.PricingSkipFiscalDocumentsWithoutAccessKey is not null
            || request.PricingApplyReleasedProductPrices is not null
            || request.PricingRequireProductPriceApproval is not null
            || request.FiscalEntryEnabled is not null
            || request.FiscalEntryAutomaticMode is not null
            || request.FiscalDocumentsMonitoringEnabled is not null
            || request.FiscalDocumentsStoreInGestoresManifestTables is not null
            || request.ProductReturnsApplyTaxCorrectionsToItems is not null
            || request.Token is not null
            || request.ClearToken;

    /// <summary>
    /// Schedules and the switches of Pricing, FiscalEntry, FiscalDocuments and ProductReturns apply to the
    /// whole installation; BranchEnabled and the token belong to the branch alone.
    /// </summary>
    public static bool HasIntegrationScopedChange(MixFiscalRuntimeConfigureRequestDto request)
        => request.SendAt is not null
            || request.SendAt2 is not null
            || request.ReturnAt is not null
            || request.PricingEnabled is not null
            || request.PricingSkipFiscalDocumentsWithoutAccessKey is not null
            || request.PricingApplyReleasedProductPrices is not null
            || request.PricingRequireProductPriceApproval is not null
            || request.FiscalEntryEnabled is not null
            || request.FiscalEntryAutomaticMode is not null
            || request.FiscalDocumentsMonitoringEnabled is not null
            || request.FiscalDocumentsStoreInGestoresManifestTables is not null
            || request.ProductReturnsApplyTaxCorrectionsToItems is not null;

    /// <summary>
    /// A null value means the time is not being changed, so it is valid here and Apply keeps the
    /// stored time.
    /// </summary>
    private static bool IsValidTime(string? value)
        => value is null || TimeOnly.TryParseExact(value, "HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _);
}

public sealed record MixFiscalOperationRequestDto(
    string TargetCnpj,
    string OperationId,
    string Action,
    DateTimeOffset ExpiresAt);

public sealed record MixFiscalOperationProgressDto(
    string Status,
    bool IsBusy,
    DateTimeOffset? StartedAt,
    DateTimeOffset? UpdatedAt);

/// <summary>
/// Bundles a capture time with one progress record for sending products and one for checking
/// returns.
/// </summary>
public sealed record MixFiscalOperationsTelemetryDto(
    string Capability,
    string Scope,
    DateTimeOffset CapturedAt,
    MixFiscalOperationProgressDto SendProducts,
    MixFiscalOperationProgressDto CheckReturns);
