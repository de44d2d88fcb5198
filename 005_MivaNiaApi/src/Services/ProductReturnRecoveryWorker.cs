/*
 * Runs as a hosted background service that, after a short startup delay, tries to resume applying
 * MixFiscal product returns that were left pending into Gestores. Each pass rereads the settings
 * and waits until a Gestores connection is configured and at least one branch is enabled. It then
 * takes the communication coordinator's run lease, validates the Gestores bootstrap, refreshes
 * branches, delivers the audit outbox and calls the return application service. Progress and the
 * final status are reported through one monitor activity. A pass that completes ends the worker,
 * while a skipped pass or a caught failure is retried every minute until the host stops.
 */
using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

public sealed class ProductReturnRecoveryWorker : BackgroundService
{
    /// <summary>
    /// Begin, Update and Finish all use this key, so every status this worker reports lands on the
    /// same monitor activity.
    /// </summary>
    private const string ActivityKey = "mixfiscal-return-recovery";
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMinutes(1);
    private readonly IMonitorDataService _monitorData;
    private readonly IGestoresBootstrapService _gestoresBootstrap;
    private readonly IProductReturnApplicationService _productReturnApplications;
    private readonly IMixFiscalCommunicationCoordinator _communicationCoordinator;
    private readonly IMonitorActivityStateService _monitorActivities;
    private readonly ILogger<ProductReturnRecoveryWorker> _logger;

    public ProductReturnRecoveryWorker(
        IMonitorDataService monitorData,
        IGestoresBootstrapService gestoresBootstrap,
        IProductReturnApplicationService productReturnApplications,
        IMixFiscalCommunicationCoordinator communicationCoordinator,
        IMonitorActivityStateService monitorActivities,
        ILogger<ProductReturnRecoveryWorker> logger)
    {
        _monitorData = monitorData;
        _gestoresBootstrap = gestoresBootstrap;
        _productReturnApplications = productReturnApplications;
        _communicationCoordinator = communicationCoordinator;
        _monitorActivities = monitorActivities;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // If the host stops during this wait, the OperationCanceledException it throws is
            // swallowed by the outer cancellation filter.
            await Task.Delay(StartupDelay, stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                // Settings are read again on every pass, so configuration saved after startup is
                // picked up without a restart.
                var settings = _monitorData.GetSettings();
                if (!IsConfigured(settings))
                {
                    await Task.Delay(RetryDelay, stoppingToken);
                    continue;
                }

                try
                {
                    // True means the pass ran to completion, even with nothing to apply, and
                    // returning here ends the worker for the rest of the process lifetime.
                    if (await RecoverOnceAsync(settings, stoppingToken))
                    {
                        return;
                    }
                }
                catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
                {
                    // This handler only runs while the host is not stopping: the failure is marked
                    // as attention and the loop retries after RetryDelay. During shutdown the
                    // exception passes to the outer handlers instead.
                    _logger.LogError(exception, "Falha ao recuperar retornos pendentes.");
                    _monitorActivities.Finish(ActivityKey, "attention", FiscalIntegrationMessages.Safe(exception));
                }

                await Task.Delay(RetryDelay, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Failures raised outside the inner try, such as from reading or checking settings,
            // end the worker after marking the activity as attention, with no further retry.
            _logger.LogError(exception, "Product return recovery failed during backend startup.");
            _monitorActivities.Finish(ActivityKey, "attention", "Nao foi possivel retomar automaticamente retornos pendentes na inicializacao.");
        }
    }

    private async Task<bool> RecoverOnceAsync(IntegrationSettingsDto settings, CancellationToken cancellationToken)
    {
        // A null lease means another task holds this coordinator key; returning false makes the
        // loop retry a minute later. The lease is disposed when the method returns.
        using var runLease = await _communicationCoordinator.TryBeginAsync("mixfiscal:catalog-sync", cancellationToken);
        if (runLease is null)
        {
            _logger.LogInformation("Product return recovery skipped because another return task is running.");
            return false;
        }

        // Reassigning the token makes every later call stop when either the host stops or the
        // coordinator signals that this lease lost ownership.
        using var ownership = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, MixFiscalCommunicationCoordinator.OwnershipLostToken(runLease));
        cancellationToken = ownership.Token;
        var bootstrap = await _gestoresBootstrap.ValidateAndEnsureAsync(settings.Gestores, cancellationToken);
        // Returning false makes ExecuteAsync retry later instead of finishing the worker.
        if (!bootstrap.GestoresConnected || !bootstrap.SupportDatabaseReady)
        {
            _logger.LogWarning("Product return recovery skipped: {Message}", bootstrap.Message);
            return false;
        }

        // Stored branches are replaced only when the bootstrap returned some, so an empty result
        // does not clear them.
        if (bootstrap.Branches.Count > 0)
        {
            _monitorData.ReplaceBranches(bootstrap.Branches);
        }

        // The audit outbox is delivered before the activity begins and before any return is
        // applied.
        await FiscalAuditOutbox.DeliverAsync(settings.Gestores, _gestoresBootstrap.SupportDatabaseName, cancellationToken);

        var applicationSettings = settings;

        _monitorActivities.Begin(
            ActivityKey,
            "Retomando retornos",
            "Verificando retornos da MixFiscal que ficaram pendentes antes da inicializacao.");
        // Each progress report from the application service is mapped onto an "applying" update of
        // the same activity, with its counters and current product passed through unchanged.
        var result = await _productReturnApplications.ApplyPendingAsync(
            applicationSettings,
            _monitorData.GetBranches(),
            null,
            cancellationToken,
            progress => _monitorActivities.Update(
                ActivityKey,
                "applying",
                "Aplicando no Gestores",
                BuildProgressMessage(progress),
                null,
                progress.ProductsTotal,
                progress.ProductsAnalyzed,
                progress.ProductsApplied,
                progress.ProductsSkipped,
                progress.ProductsFailed,
                progress.ProductsChanged,
                progress.CurrentProductIndex,
                progress.CurrentProductCode,
                progress.CurrentProductDescription,
                progress.CurrentBranchName,
                progress.Modules));
        // With nothing read, the final status comes from the reliability snapshot of the enabled
        // branch IDs: any pending field gives "attention", otherwise "success". Either way the
        // pass counts as complete.
        if (result.ProductsRead == 0)
        {
            var reliability = await FiscalReliabilitySnapshot.ReadAsync(settings, _gestoresBootstrap.SupportDatabaseName, settings.Branches.Where(b => b.Enabled).Select(b => b.BranchId).ToArray(), cancellationToken);
            _monitorActivities.Finish(ActivityKey, reliability.PendingFields > 0 ? "attention" : "success", reliability.PendingFields > 0
                ? $"Não há retornos elegíveis para retomada automática neste momento, mas {reliability.PendingFields} campo(s) continuam pendentes. Confira os diagnósticos; alguns itens aguardam revisão, nova consulta ou a próxima tentativa."
                : "Não há retornos elegíveis para retomada automática neste momento. Confira as datas e o diagnóstico fiscal dos produtos.");
            _logger.LogInformation("Product return recovery completed with no pending returns.");
            return true;
        }

        // A single failed or skipped product is enough for "attention"; for example, 10 read with
        // 9 applied and 1 skipped gives "attention".
        var status = result.ProductsFailed == 0 && result.ProductsSkipped == 0 ? "success" : "attention";
        _monitorActivities.Finish(ActivityKey, status, BuildFinalMessage(result));
        _logger.LogInformation(
            "Product return recovery completed: {Read} pending product(s), {Applied} applied, {Failed} failed.",
            result.ProductsRead,
            result.ProductsApplied,
            result.ProductsFailed);
        return true;
    }

    private static string BuildProgressMessage(ProductReturnApplicationProgressDto progress)
    {
        // Until the total is known, the message is a generic searching text without counters.
        if (progress.ProductsTotal > 0)
        {
            return $"{CurrentProductText(progress)}Retomando {progress.ProductsAnalyzed}/{progress.ProductsTotal} produto(s); {progress.ProductsChanged} atualizado(s); {progress.ProductsFailed} exigem conferência porque não foram aplicados automaticamente no Gestores.";
        }

        return "Procurando retornos pendentes para retomar.";
    }

    private static string BuildFinalMessage(ProductReturnApplicationResultDto result)
    {
        // The headline switches on the same failed/skipped test that decides the final status.
        var parts = new List<string>
        {
            result.ProductsFailed == 0 && result.ProductsSkipped == 0
                ? $"Lote de retornos retomados concluído. {result.ProductsRead} produto(s) conferido(s); {result.ProductsApplied} aplicado(s) no Gestores."
                : $"Lote retomado com pendências. {result.ProductsRead} produto(s) conferido(s); {result.ProductsFailed} com falha e {result.ProductsSkipped} aguardando conferência. Falhas temporárias poderão ser retomadas. Confira o diagnóstico para identificar a origem e os itens que precisam de ação."
        };
        // Failed or skipped items that have a message are grouped by their compacted text,
        // ignoring case. The four largest groups are kept, with ties ordered alphabetically by
        // message.
        var issueSummaries = result.Items
            .Where(item => item.Status.Equals("failed", StringComparison.OrdinalIgnoreCase) || item.Status.Equals("skipped", StringComparison.OrdinalIgnoreCase))
            .Where(item => !string.IsNullOrWhiteSpace(item.Message))
            .GroupBy(item => CompactIssueMessage(item.Message), StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(group => group.Count())
            .ThenBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .Take(4)
            .Select(group =>
            {
                // Up to six distinct, non-blank product codes are listed, compared and sorted
                // without regard to case.
                var examples = group.Select(item => item.ProductCode).Where(code => !string.IsNullOrWhiteSpace(code)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(code => code, StringComparer.OrdinalIgnoreCase).Take(6).ToArray();
                var exampleText = examples.Length == 0 ? string.Empty : " Ex.: " + string.Join(", ", examples) + ".";
                // The count is of items, not distinct codes: items with codes "B", "A" and "a"
                // give "3 produto(s): ... Ex.: A, B.".
                return $"{group.Count()} produto(s): {group.Key}.{exampleText}";
            })
            .ToArray();
        if (issueSummaries.Length > 0)
        {
            parts.Add("Motivos principais: " + string.Join(" ", issueSummaries));
        }
        return string.Join(" ", parts);
    }

    private static string CompactIssueMessage(string message)
    {
        // Line breaks become spaces, so the same message wrapped differently falls into the same
        // group.
        var compact = message.Replace("\r", " ", StringComparison.Ordinal).Replace("\n", " ", StringComparison.Ordinal).Trim();
        // Each pass halves runs of spaces, so four spaces become two and then one.
        while (compact.Contains("  ", StringComparison.Ordinal))
        {
            compact = compact.Replace("  ", " ", StringComparison.Ordinal);
        }

        // Messages are cut to 220 characters, so texts that differ only after that point also
        // group together.
        return compact.Length <= 220 ? compact : compact[..220];
    }

    /// <summary>
    /// The prefix is empty when the index is 0 or less or there is no description; otherwise it
    /// reads like "Processando produto 3/10: description. ".
    /// </summary>
    private static string CurrentProductText(ProductReturnApplicationProgressDto progress) =>
        progress.CurrentProductIndex <= 0 || string.IsNullOrWhiteSpace(progress.CurrentProductDescription)
            ? string.Empty
            : $"Processando produto {progress.CurrentProductIndex}/{progress.ProductsTotal}: {progress.CurrentProductDescription.Trim()}. ";

    /// <summary>
    /// Both a configured Gestores connection and at least one enabled branch are required;
    /// otherwise the loop waits RetryDelay and checks again.
    /// </summary>
    private static bool IsConfigured(IntegrationSettingsDto settings) =>
        GestoresConnectionXmlSettings.IsConfigured(settings.Gestores) &&
        settings.Branches.Any(branch => branch.Enabled);
}
