/*
 * Serves the api/monitor endpoints that report integration state: dashboard summary, branches,
 * queues, events, activity progress, diagnostics, pending CFOP rule cards, current settings and
 * fiscal document certificate status. Most endpoints start from the runtime settings held by
 * _monitorData, answer with an empty or placeholder result when Gestores is not configured, and
 * otherwise prefer settings read back from the support database, falling back to the runtime copy
 * when that read yields null. The branch refresh and certificate endpoints first run the Gestores
 * bootstrap check and reply 400 with its status when Gestores is not connected or the support
 * database is not ready. Npgsql and InvalidOperation failures in the database paths become empty,
 * unavailable or 503 responses instead of propagating.
 */
using MivaNia.Api.Models;
using MivaNia.Api.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;
using System.Text;
using System.Text.Json;

namespace MivaNia.Api.Controllers;

[ApiController]
[Route("api/monitor")]
public sealed partial class MonitorController : ControllerBase
{
    /// <summary>
    /// Injected services; ASP.NET Core builds a new controller for each request, so these fields
    /// carry no state from one request to the next.
    /// </summary>
    private readonly IMonitorDataService _monitorData;
    private readonly IGestoresBootstrapService _gestoresBootstrap;
    private readonly IProductPreferenceService _productPreferences;
    private readonly IProductMonitorService _productMonitor;
    private readonly IMixFiscalReviewSnapshotService _reviewSnapshots;
    private readonly IProductImageService _productImage;
    private readonly IProductTaxDetailsService _productTaxDetails;
    private readonly IProductTaxNormalizationService _productTaxNormalization;
    private readonly IFiscalDeduplicationService _fiscalDeduplication;
    private readonly IProductReturnApplicationService _productReturnApplications;
    private readonly ICommunicationEventService _communicationEvents;
    private readonly ILc224NcmService _lc224NcmService;
    private readonly IFiscalDocumentCertificateService _fiscalDocumentCertificates;
    private readonly IFiscalDocumentSendService _fiscalDocumentSendService;
    private readonly ISped0200SendRequestService _sped0200SendRequests;
    private readonly IProsoftAccountingExportService _prosoftAccountingExport;
    private readonly IPricingCatalogSendService _pricingCatalogSendService;
    private readonly IMixFiscalReturnCheckService _mixFiscalReturnChecks;
    private readonly IMixFiscalRuntimeStateService _mixFiscalRuntimeState;
    private readonly IMixFiscalCommunicationCoordinator _mixFiscalCommunicationCoordinator;
    private readonly IMonitorActivityStateService _monitorActivities;
    private readonly IIntegrationSettingsSecretProtector _settingsSecrets;
    private readonly IHostApplicationLifetime _applicationLifetime;
    private readonly ILogger<MonitorController> _logger;
    private const string MixFiscalReturnsActivityKey = "mixfiscal-returns";
    private const string MixFiscalSped0200ActivityKey = "mixfiscal-sped0200";
    private const string PricingActivityKey = "mixfiscal-pricing";
    private const string ProductLookupActivityKey = "mixfiscal-product-lookup";
    /// <summary>
    /// Unlike the injected fields, these statics belong to the type, so whatever they hold is
    /// shared by every request and every thread that hits this controller.
    /// </summary>
    private static long _nextProductLookupUtcTicks;
    private static string? TaxStatusCacheKey;
    private static DateTimeOffset TaxStatusCachedAt;
    private static IReadOnlyDictionary<string, MixFiscalTaxStatusDto>? TaxStatusCache;

    public MonitorController(
        IMonitorDataService monitorData,
        IGestoresBootstrapService gestoresBootstrap,
        IProductPreferenceService productPreferences,
        IProductMonitorService productMonitor,
        IMixFiscalReviewSnapshotService reviewSnapshots,
        IProductImageService productImage,
        IProductTaxDetailsService productTaxDetails,
        IProductTaxNormalizationService productTaxNormalization,
        IFiscalDeduplicationService fiscalDeduplication,
        IProductReturnApplicationService productReturnApplications,
        ICommunicationEventService communicationEvents,
        ILc224NcmService lc224NcmService,
        IFiscalDocumentCertificateService fiscalDocumentCertificates,
        IFiscalDocumentSendService fiscalDocumentSendService,
        ISped0200SendRequestService sped0200SendRequests,
        IProsoftAccountingExportService prosoftAccountingExport,
        IPricingCatalogSendService pricingCatalogSendService,
        IMixFiscalReturnCheckService mixFiscalReturnChecks,
        IMixFiscalRuntimeStateService mixFiscalRuntimeState,
        IMixFiscalCommunicationCoordinator mixFiscalCommunicationCoordinator,
        IMonitorActivityStateService monitorActivities,
        IIntegrationSettingsSecretProtector settingsSecrets,
        IHostApplicationLifetime applicationLifetime,
        ILogger<MonitorController> logger)
    {
        _monitorData = monitorData;
        _gestoresBootstrap = gestoresBootstrap;
        _productPreferences = productPreferences;
        _productMonitor = productMonitor;
        _reviewSnapshots = reviewSnapshots;
        _productImage = productImage;
        _productTaxDetails = productTaxDetails;
        _productTaxNormalization = productTaxNormalization;
        _fiscalDeduplication = fiscalDeduplication;
        _productReturnApplications = productReturnApplications;
        _communicationEvents = communicationEvents;
        _lc224NcmService = lc224NcmService;
        _fiscalDocumentCertificates = fiscalDocumentCertificates;
        _fiscalDocumentSendService = fiscalDocumentSendService;
        _sped0200SendRequests = sped0200SendRequests;
        _prosoftAccountingExport = prosoftAccountingExport;
        _pricingCatalogSendService = pricingCatalogSendService;
        _mixFiscalReturnChecks = mixFiscalReturnChecks;
        _mixFiscalRuntimeState = mixFiscalRuntimeState;
        _mixFiscalCommunicationCoordinator = mixFiscalCommunicationCoordinator;
        _monitorActivities = monitorActivities;
        _settingsSecrets = settingsSecrets;
        _applicationLifetime = applicationLifetime;
        _logger = logger;
    }

    [HttpGet("summary")]
    public ActionResult<DashboardSummaryDto> GetSummary()
    {
        return Ok(_monitorData.GetSummary());
    }

    [HttpGet("branches")]
    public ActionResult<IReadOnlyList<BranchMonitorDto>> GetBranches()
    {
        return Ok(_monitorData.GetBranches());
    }

    [HttpPost("branches/refresh")]
    public async Task<ActionResult<GestoresBootstrapStatusDto>> RefreshBranches(
        [FromBody] IntegrationSettingsDto settings,
        CancellationToken cancellationToken)
    {
        // Settings reach the client only through Redact, so a posted body may carry redacted
        // secret values; they are refilled from the current runtime settings before the Gestores
        // check uses them.
        settings = _settingsSecrets.RestoreRedactedSecrets(settings, _monitorData.GetSettings());
        var status = await _gestoresBootstrap.ValidateAndEnsureAsync(settings.Gestores, cancellationToken);
        // Both flags must hold. The status object goes back in the 400 body, so the caller can see
        // which check failed, and nothing in memory or in the database changes.
        if (!status.GestoresConnected || !status.SupportDatabaseReady)
        {
            return BadRequest(status);
        }

        // Runtime branches are replaced before settings are saved. The saved branch list is
        // rebuilt from the branches Gestores reported, merged with the posted ones, and it is
        // written both in memory and to the support database.
        _monitorData.ReplaceBranches(status.Branches);
        var savedSettings = settings with
        {
            Branches = BuildBranchSettings(status.Branches, settings.Branches, provisionSendConfigurations: false),
        };
        _monitorData.SaveSettings(savedSettings);
        await SavePersistedSettingsAsync(savedSettings, cancellationToken);

        return Ok(status);
    }

    [HttpGet("queues")]
    public ActionResult<IReadOnlyList<QueueStatusDto>> GetQueues()
    {
        return Ok(_monitorData.GetQueues());
    }

    [HttpGet("diagnostics/branches")]
    public async Task<ActionResult<IReadOnlyList<BranchDiagnosticDto>>> GetBranchDiagnostics(
        CancellationToken cancellationToken)
    {
        var runtimeSettings = _monitorData.GetSettings();
        // With no Gestores configuration, an empty list is returned instead of an error, so
        // callers can poll before setup is done.
        if (!IsGestoresConfigured(runtimeSettings.Gestores))
        {
            return Ok(Array.Empty<BranchDiagnosticDto>());
        }

        // This read sits outside the try below, so a failure while loading persisted settings is
        // not turned into per-branch unavailable entries.
        var persistedSettings = await ReadPersistedSettingsAsync(runtimeSettings.Gestores, cancellationToken);
        var settings = persistedSettings ?? runtimeSettings;
        if (settings.Branches.Count == 0)
        {
            return Ok(Array.Empty<BranchDiagnosticDto>());
        }

        try
        {
            var diagnostics = await ReadBranchDiagnosticsAsync(settings, cancellationToken);
            return Ok(diagnostics);
        }
        catch (Exception ex) when (ex is NpgsqlException or InvalidOperationException)
        {
            return Ok(settings.Branches.Select(branch => BuildUnavailableDiagnostic(branch)).ToArray());
        }
    }

    [HttpGet("diagnostics/mixfiscal-lock")]
    public async Task<ActionResult<MixFiscalLockStatusDto>> GetMixFiscalLockStatus(CancellationToken cancellationToken)
    {
        var settings = _monitorData.GetSettings();
        if (!IsGestoresConfigured(settings.Gestores))
        {
            // An unconfigured or unreachable setup still answers 200 with the same DTO shape: not
            // locked, empty text, null details and a message for the operator.
            return Ok(new MixFiscalLockStatusDto(
                false,
                string.Empty,
                null,
                null,
                null,
                null,
                "Configure o Gestores para ler o lock MixFiscal."));
        }

        try
        {
            var status = await ReadMixFiscalLockStatusAsync(settings.Gestores, cancellationToken);
            return Ok(status);
        }
        catch (Exception ex) when (ex is NpgsqlException or InvalidOperationException)
        {
            return Ok(new MixFiscalLockStatusDto(
                false,
                string.Empty,
                null,
                null,
                null,
                null,
                "Nao foi possivel ler o lock MixFiscal no banco de apoio."));
        }
    }

    [HttpGet("events")]
    public ActionResult<IReadOnlyList<IntegrationEventDto>> GetEvents()
    {
        return Ok(_monitorData.GetEvents());
    }

    [HttpGet("fiscal-rules/pending-cfop")]
    public async Task<ActionResult<IReadOnlyList<FiscalRulePendingCfopDto>>> GetPendingCfopRules(
        CancellationToken cancellationToken)
    {
        var runtimeSettings = _monitorData.GetSettings();
        if (!IsGestoresConfigured(runtimeSettings.Gestores))
        {
            return Ok(Array.Empty<FiscalRulePendingCfopDto>());
        }

        // Here the persisted-settings read is inside the try, so a database failure at that step
        // also ends in the 503 below.
        try
        {
            var persistedSettings = await ReadPersistedSettingsAsync(runtimeSettings.Gestores, cancellationToken);
            var settings = persistedSettings ?? runtimeSettings;
            await using var connection = new NpgsqlConnection(BuildSupportConnectionString(settings.Gestores));
            await connection.OpenAsync(cancellationToken);
            // Selects failed product-return applications whose message mentions CFOP or
            // cal_icms_uf. The ilike match ignores case. Only rows received in the last 30 days
            // count, newest first, capped at 5000 rows, so older failures never become cards.
            await using var command = new NpgsqlCommand(
                """
                select
                    branch_id,
                    coalesce(branch_name, '') as branch_name,
                    product_code,
                    module,
                    coalesce(application_message, '') as application_message,
                    raw_item::text as raw_item
                from monitor_mixfiscal_product_returns
                where application_status = 'failed'
                  and (
                      application_message ilike '%CFOP%'
                      or application_message ilike '%cal_icms_uf%'
                  )
                  and received_at >= now() - interval '30 days'
                order by received_at desc
                limit 5000;
                """,
                connection);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            var rows = new List<PendingCfopRow>();
            while (await reader.ReadAsync(cancellationToken))
            {
                // Every column is read as a string, and a database null becomes an empty string,
                // so later grouping never has to handle null.
                rows.Add(new PendingCfopRow(
                    reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                    reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                    reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                    reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                    reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                    reader.IsDBNull(5) ? string.Empty : reader.GetString(5)));
            }

            // Each row expands into zero or more items. Items already covered by the configured
            // IcmsCfopRules are dropped, and the rest are grouped case-insensitively by GroupKey.
            // Branch, name, operation and reason come from the first item of each group. CSTs are
            // de-duplicated and sorted, and the product count is distinct and case-insensitive,
            // while the occurrence count is every item. For example, items for products "A", "a"
            // and "B" give 2 products, 3 occurrences and samples ["A", "B"]. At most 8 sample
            // codes are kept per card.
            var cards = rows
                .SelectMany(ExpandPendingCfopRow)
                .Where(item => !IsPendingCfopCovered(settings.IcmsCfopRules, item))
                .GroupBy(item => item.GroupKey, StringComparer.OrdinalIgnoreCase)
                .Select(group => new FiscalRulePendingCfopDto(
                    group.First().BranchId,
                    group.First().BranchName,
                    group.First().Operation,
                    group.SelectMany(item => item.Csts).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(item => item, StringComparer.OrdinalIgnoreCase).ToArray(),
                    group.Select(item => item.ProductCode).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                    group.Count(),
                    group.First().Reason,
                    group
                        .Select(item => item.ProductCode)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(item => item, StringComparer.OrdinalIgnoreCase)
                        .Take(8)
                        .ToArray()))
                .OrderByDescending(item => item.Products)
                .ThenBy(item => item.Operation, StringComparer.OrdinalIgnoreCase)
                .Take(20)
                .ToArray();

            return Ok(cards);
        }
        catch (Exception ex) when (ex is NpgsqlException or JsonException or InvalidOperationException)
        {
            _logger.LogError(ex, "Failed to read pending CFOP rules from the support database.");
            return StatusCode(503, "Nao foi possivel ler as regras CFOP pendentes no banco de apoio.");
        }
    }

    [HttpGet("activity/{key}")]
    public ActionResult<MonitorActivityProgressDto> GetActivity(string key)
    {
        // The key is passed through unchanged, so whatever the activity service returns for an
        // unknown key is what the client receives.
        return Ok(_monitorActivities.Get(key));
    }

    [HttpGet("settings/current")]
    public async Task<ActionResult<IntegrationSettingsDto>> GetSettings(CancellationToken cancellationToken)
    {
        var settings = _monitorData.GetSettings();
        // All three return paths send the settings through Redact, so secrets never leave in plain
        // form.
        if (!IsGestoresConfigured(settings.Gestores))
        {
            return Ok(_settingsSecrets.Redact(settings));
        }

        var persistedSettings = await ReadPersistedSettingsAsync(settings.Gestores, cancellationToken);
        // When the support database has no stored settings but the runtime copy holds shared
        // settings, that copy is written to the database to seed it. The runtime copy is returned
        // either way.
        if (persistedSettings is null)
        {
            if (HasSharedSettings(settings))
            {
                await SavePersistedSettingsAsync(settings, cancellationToken);
                _monitorData.SaveSettings(settings);
            }

            return Ok(_settingsSecrets.Redact(settings));
        }

        // Stored settings take priority, so this GET also overwrites the in-memory settings with
        // the database copy before returning it.
        _monitorData.SaveSettings(persistedSettings);
        return Ok(_settingsSecrets.Redact(persistedSettings));
    }

    [HttpGet("fiscal-documents/certificates")]
    public async Task<ActionResult<IReadOnlyList<FiscalDocumentCertificateStatusDto>>> GetFiscalDocumentCertificates(
        CancellationToken cancellationToken)
    {
        var settings = _monitorData.GetSettings();
        if (!IsGestoresConfigured(settings.Gestores))
        {
            return Ok(Array.Empty<FiscalDocumentCertificateStatusDto>());
        }

        // Gestores is validated on every call. A failed check returns 400 with the status before
        // any certificate lookup is made.
        var status = await _gestoresBootstrap.ValidateAndEnsureAsync(settings.Gestores, cancellationToken);
        if (!status.GestoresConnected || !status.SupportDatabaseReady)
        {
            return BadRequest(status);
        }

        var persistedSettings = await ReadPersistedSettingsAsync(settings.Gestores, cancellationToken);
        var effectiveSettings = persistedSettings ?? settings;
        // Branches come from the bootstrap result merged with the effective settings, with
        // provisionSendConfigurations true. The lookup then uses the effective Gestores settings
        // instead of the runtime ones.
        var branches = BuildBranchSettings(status.Branches, effectiveSettings.Branches, provisionSendConfigurations: true);
        var items = await _fiscalDocumentCertificates.GetStatusesAsync(
            effectiveSettings.Gestores,
            branches,
            cancellationToken);
        return Ok(items);
    }
}
