/*
 * Runs MixFiscal return checks and writes the returned product tax data into the Gestores
 * database. It also serves endpoints for fiscal tax deduplication, LC 224 preview and apply,
 * redacted settings, the communication event log, and Gestores connection bootstrap. Most actions
 * follow one pattern: read the current settings, validate Gestores through the bootstrap service,
 * call a service, record a communication event, and map known exceptions to 400 or 503. Both
 * return-processing paths hold a coordinator lease and cancel their work when ownership of that
 * lease is lost or after 30 minutes. The manual run reports its progress to a monitor activity
 * instead of returning an HTTP result.
 */
using MivaNia.Api.Models;
using MivaNia.Api.Services;
using Microsoft.AspNetCore.Mvc;
using Npgsql;
using System.Globalization;
using System.Diagnostics;

namespace MivaNia.Api.Controllers;

public sealed partial class MonitorController : Microsoft.AspNetCore.Mvc.ControllerBase
{
    /// <summary>
    /// Checks MixFiscal returns and applies them page by page, reporting progress to the monitor
    /// activity stored under MixFiscalReturnsActivityKey. The caller must pass a lease it already
    /// holds. This method takes ownership of that lease and disposes it on every exit, so the
    /// caller must not dispose it too.
    /// </summary>
    private async Task RunMixFiscalReturnsNowAsync(
        string branchId,
        IDisposable runLease,
        CancellationToken cancellationToken)
    {
        var startedAt = DateTimeOffset.UtcNow;
        var settings = _monitorData.GetSettings();
        var activityFinished = false;
        // Disposing at method exit releases the run lease, including after early returns and
        // caught exceptions.
        using var activeRunLease = runLease;
        // The linked source cancels when the caller cancels, when the coordinator signals that
        // this lease's ownership was lost, or 30 minutes after this point. Reassigning
        // cancellationToken makes all later calls and the OperationCanceledException filter use
        // the linked token.
        using var ownership = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            MixFiscalCommunicationCoordinator.OwnershipLostToken(runLease));
        ownership.CancelAfter(TimeSpan.FromMinutes(30));
        cancellationToken = ownership.Token;
        try
        {
            // If Gestores is unreachable or the support database is not ready, the activity is
            // finished as failed with the status message. The flag is set so the finally block
            // does not overwrite that result.
            var status = await _gestoresBootstrap.ValidateAndEnsureAsync(settings.Gestores, cancellationToken);
            if (!status.GestoresConnected || !status.SupportDatabaseReady)
            {
                _monitorActivities.Finish(MixFiscalReturnsActivityKey, "failed", status.Message);
                activityFinished = true;
                return;
            }

            var runtimeSettings = await RefreshRuntimeSettingsAsync(settings, status, cancellationToken);
            // The accumulator, record counter and review set are captured by the page callback
            // below and mutated on each page. They carry the running totals from one page to the
            // next and into the final summary.
            var applicationAccumulator = new ProductReturnApplicationAccumulator();
            var processedReturnRecords = 0;
            var reviewProducts = new HashSet<string>(StringComparer.Ordinal);
            // The callback runs once for each page of return records that the check yields. This
            // lets products be applied while later pages are still being fetched, rather than
            // after all pages have arrived.
            var checkResult = await _mixFiscalReturnChecks.CheckNowAsync(
                runtimeSettings,
                branchId,
                cancellationToken,
                async (_, endpointName, pageRecords, pageCancellationToken) =>
                {
                    // Records that MixFiscal flags for user or review action are keyed as
                    // "branch:product". The ordinal set counts each key once across all pages. For
                    // example, branch "1" with product "ABC" appearing on two pages gives one
                    // entry, "1:ABC".
                    foreach (var review in pageRecords.Where(record =>
                        record.Status is "needs_user" or "needs_review"))
                    {
                        reviewProducts.Add(review.BranchId + ":" + review.ProductCode);
                    }

                    var pageStopwatch = Stopwatch.StartNew();
                    // Inside the progress callback the record count already includes the current
                    // page, because processedReturnRecords is only advanced after this call. The
                    // accumulated result, however, still excludes this page's products.
                    var pageResult = await _productReturnApplications.ApplyAsync(
                        runtimeSettings,
                        _monitorData.GetBranches(),
                        pageRecords,
                        pageCancellationToken,
                        progress: progress => MixFiscalReturnActivityProgress.Report(
                            _monitorActivities,
                            MixFiscalReturnsActivityKey,
                            endpointName,
                            processedReturnRecords + pageRecords.Count,
                            applicationAccumulator.ToResult(),
                            progress));
                    pageStopwatch.Stop();
                    // The page result is added only after the whole page has been applied. A
                    // cancellation during the page therefore leaves its partial counts out of the
                    // totals.
                    applicationAccumulator.Add(pageResult);
                    processedReturnRecords += pageRecords.Count;
                    var accumulatedResult = applicationAccumulator.ToResult();
                    // Guards against dividing by a zero elapsed time. For example, 500 products in
                    // 2.0 s gives 250.0 product(s)/s, while a 0 s page reports the raw product
                    // count.
                    var productsPerSecond = pageStopwatch.Elapsed.TotalSeconds <= 0
                        ? pageResult.ProductsRead
                        : pageResult.ProductsRead / pageStopwatch.Elapsed.TotalSeconds;
                    _logger.LogInformation(
                        "Manual MixFiscal return page applied for {Endpoint}: {Products} product(s) in {ElapsedMs} ms ({ProductsPerSecond:F1} product(s)/s).",
                        endpointName,
                        pageResult.ProductsRead,
                        pageStopwatch.ElapsedMilliseconds,
                        productsPerSecond);

                    // ProductsRead is passed as both the total and the analyzed count, so the
                    // activity shows every read product as already analyzed.
                    _monitorActivities.Update(
                        MixFiscalReturnsActivityKey,
                        "applying",
                        "Conferindo " + endpointName + " no Gestores",
                        MixFiscalReturnActivityProgress.BuildMessage(
                            processedReturnRecords,
                            accumulatedResult.ProductsRead,
                            accumulatedResult.ProductsRead,
                            accumulatedResult.ProductsApplied,
                            accumulatedResult.ProductsSkipped,
                            accumulatedResult.ProductsFailed,
                            accumulatedResult.ProductsChanged),
                        returnedItems: processedReturnRecords,
                        productsTotal: accumulatedResult.ProductsRead,
                        productsAnalyzed: accumulatedResult.ProductsRead,
                        productsApplied: accumulatedResult.ProductsApplied,
                        productsSkipped: accumulatedResult.ProductsSkipped,
                        productsFailed: accumulatedResult.ProductsFailed,
                        productsChanged: accumulatedResult.ProductsChanged);
                });

            var result = checkResult;
            var check = result.Check;
            var returnedItems = CountReturnedItems(check);
            var applicationResult = applicationAccumulator.ToResult();
            // The run counts as confirmed only when all of these hold: no check failures, every
            // branch has at least one endpoint, no product failed or was skipped, and no product
            // awaits review. An empty branch list passes the All test.
            var allConfirmed = check.Failures == 0
                && check.Branches.All(b => b.Endpoints.Count > 0)
                && applicationResult.ProductsFailed == 0
                && applicationResult.ProductsSkipped == 0
                && reviewProducts.Count == 0;
            // Messages from failed endpoints are de-duplicated and joined with spaces. With no
            // failures, issues is empty and the final message simply starts with a space.
            var errors = check.Branches
                .SelectMany(b => b.Endpoints)
                .Where(e => !e.Success)
                .Select(e => e.Message);
            var issues = string.Join(" ", errors.Distinct());
            if (reviewProducts.Count > 0)
            {
                issues += $" {reviewProducts.Count} produto(s) aguardam revisão solicitada pela MixFiscal.";
            }
            // A branchId of "all" is stored as a null branch so the event is not tied to one
            // branch. The duration covers the whole run, including every page.
            await _communicationEvents.LogAsync(settings.Gestores, new CommunicationEventCreateDto(
                "Gestores DB",
                "Monitor -> Gestores",
                allConfirmed ? "success" : "attention",
                "Respostas MixFiscal processadas",
                BuildReturnApplicationCommunicationDetail(CountReturnedItems(check), applicationResult),
                branchId == "all" ? null : branchId,
                BranchName(branchId),
                ElapsedMs(startedAt)), cancellationToken);
            await LogMissingIcmsCstAlertAsync(runtimeSettings.Gestores, applicationResult, cancellationToken, ElapsedMs(startedAt));
            var applicationProgress = ProgressFromResult(applicationResult);
            // The final status mirrors allConfirmed: "attention" rather than "failed" whenever
            // anything is left unconfirmed.
            _monitorActivities.Finish(
                MixFiscalReturnsActivityKey,
                allConfirmed ? "success" : "attention",
                issues + " " + BuildReturnProgressMessage(returnedItems, applicationProgress));
            activityFinished = true;
        }
        catch (InvalidOperationException ex)
        {
            _monitorActivities.Finish(
                MixFiscalReturnsActivityKey,
                "failed",
                FiscalIntegrationMessages.Safe(ex));
            activityFinished = true;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            _monitorActivities.Finish(
                MixFiscalReturnsActivityKey,
                "attention",
                "A busca foi interrompida antes de concluir. Os retornos já persistidos permanecem disponíveis para conferência e recuperação.");
            activityFinished = true;
        }
        catch (Exception ex) when (ex is ArgumentException or NpgsqlException or HttpRequestException or TaskCanceledException)
        {
            _monitorActivities.Finish(
                MixFiscalReturnsActivityKey,
                "failed",
                FiscalIntegrationMessages.Safe(ex));
            activityFinished = true;
            _logger.LogWarning(ex, "Nao foi possivel concluir a busca manual de respostas da MixFiscal.");
        }
        catch (Exception ex)
        {
            _monitorActivities.Finish(
                MixFiscalReturnsActivityKey,
                "failed",
                FiscalIntegrationMessages.Safe(ex));
            activityFinished = true;
            _logger.LogError(ex, "Falha inesperada na busca manual de respostas da MixFiscal.");
        }
        finally
        {
            // Covers any exit that skipped every Finish call above, so the activity never stays in
            // a running state.
            if (!activityFinished)
            {
                _monitorActivities.Finish(
                    MixFiscalReturnsActivityKey,
                    "failed",
                    "Busca de respostas interrompida antes de concluir.");
            }
        }
    }

    /// <summary>
    /// Applies returns already stored in the support database without fetching new pages. It
    /// answers 409 when the "mixfiscal:catalog-sync" lease is held elsewhere, and releases the
    /// lease when the request ends.
    /// </summary>
    [HttpPost("mixfiscal/returns/apply-pending")]
    public async Task<ActionResult<ProductReturnApplicationResultDto>> ApplyPendingMixFiscalReturns(
        [FromQuery] string branchId,
        CancellationToken cancellationToken)
    {
        var settings = _monitorData.GetSettings();
        using var lease = await _mixFiscalCommunicationCoordinator.TryBeginAsync("mixfiscal:catalog-sync", cancellationToken);
        if (lease is null)
        {
            return Conflict("Há uma operação fiscal em andamento. Aguarde a conclusão para retomar os retornos.");
        }

        // Uses the same cancellation rules as the manual run: request abort, lease ownership loss,
        // or 30 minutes.
        using var ownership = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            MixFiscalCommunicationCoordinator.OwnershipLostToken(lease));
        ownership.CancelAfter(TimeSpan.FromMinutes(30));
        cancellationToken = ownership.Token;
        try
        {
            var status = await _gestoresBootstrap.ValidateAndEnsureAsync(settings.Gestores, cancellationToken);
            if (!status.GestoresConnected || !status.SupportDatabaseReady)
            {
                return BadRequest(status);
            }
            // Cached branches are replaced only when the bootstrap returned some, so an empty
            // result does not wipe the cached list.
            if (status.Branches.Count > 0)
            {
                _monitorData.ReplaceBranches(status.Branches);
            }
            var runtimeSettings = await RefreshRuntimeSettingsAsync(settings, status, cancellationToken);

            var result = await _productReturnApplications.ApplyPendingAsync(
                runtimeSettings,
                _monitorData.GetBranches(),
                branchId,
                cancellationToken);
            // Unlike the manual run, this event has no returned-item count (null) and no duration.
            await _communicationEvents.LogAsync(settings.Gestores, new CommunicationEventCreateDto(
                "Gestores DB",
                "Monitor -> Gestores",
                result.ProductsFailed == 0 && result.ProductsSkipped == 0 ? "success" : "attention",
                "Respostas MixFiscal processadas",
                BuildReturnApplicationCommunicationDetail(null, result),
                branchId == "all" ? null : branchId,
                BranchName(branchId)), cancellationToken);
            await LogMissingIcmsCstAlertAsync(runtimeSettings.Gestores, result, cancellationToken);

            return Ok(result);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or NpgsqlException)
        {
            return StatusCode(503, FiscalIntegrationMessages.Safe(ex));
        }
    }

    /// <summary>
    /// Either previews or applies the removal of duplicate product tax rows, depending on the
    /// request. result.Applied selects the event's status and title.
    /// </summary>
    [HttpPost("products/tax-deduplication")]
    public async Task<ActionResult<FiscalDeduplicationResultDto>> DeduplicateProductTaxes(
        [FromBody] FiscalDeduplicationRequestDto request,
        CancellationToken cancellationToken)
    {
        var startedAt = DateTimeOffset.UtcNow;
        try
        {
            var result = await _fiscalDeduplication.DeduplicateAsync(
                _monitorData.GetSettings().Gestores,
                request,
                cancellationToken);
            await _communicationEvents.LogAsync(_monitorData.GetSettings().Gestores, new CommunicationEventCreateDto(
                "Gestores DB",
                "Monitor -> Gestores",
                result.Applied ? "success" : "attention",
                result.Applied ? "Tributacoes duplicadas saneadas" : "Previa de tributacoes duplicadas",
                BuildFiscalDeduplicationCommunicationDetail(result),
                request.CodFilialCadastro?.ToString(CultureInfo.InvariantCulture),
                request.CodFilialCadastro is null ? null : "Filial " + request.CodFilialCadastro,
                ElapsedMs(startedAt)), cancellationToken);
            return Ok(result);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or NpgsqlException)
        {
            return StatusCode(503, "Nao foi possivel sanear tributacoes duplicadas: " + ex.Message);
        }
    }

    /// <summary>
    /// Read-only check that records no communication event. Invalid arguments give 400, while
    /// database or state errors give 503.
    /// </summary>
    [HttpPost("lc224/preview")]
    public async Task<ActionResult<Lc224PreviewResponseDto>> PreviewLc224(
        [FromBody] Lc224PreviewRequestDto request,
        CancellationToken cancellationToken)
    {
        try
        {
            var result = await _lc224NcmService.PreviewAsync(_monitorData.GetSettings().Gestores, request, cancellationToken);
            return Ok(result);
        }
        catch (ArgumentException ex)
        {
            return BadRequest(ex.Message);
        }
        catch (Exception ex) when (ex is InvalidOperationException or NpgsqlException)
        {
            return StatusCode(503, "Nao foi possivel conferir a LC 224 no Gestores: " + ex.Message);
        }
    }

    /// <summary>
    /// Records an event only after a successful apply. The event reports the counts marked "Sim"
    /// and those set to "Nao" by exception.
    /// </summary>
    [HttpPost("lc224/apply")]
    public async Task<ActionResult<Lc224ApplyResponseDto>> ApplyLc224(
        [FromBody] Lc224ApplyRequestDto request,
        CancellationToken cancellationToken)
    {
        var startedAt = DateTimeOffset.UtcNow;
        try
        {
            var result = await _lc224NcmService.ApplyAsync(_monitorData.GetSettings().Gestores, request, cancellationToken);
            await _communicationEvents.LogAsync(_monitorData.GetSettings().Gestores, new CommunicationEventCreateDto(
                "Gestores DB",
                "Monitor -> Gestores",
                "success",
                "LC 224 aplicada",
                $"{result.MarkedYes} produto(s) marcados com Sim e {result.MarkedNoException} ajustados para Nao por excecao.",
                request.BranchId,
                BranchName(request.BranchId),
                ElapsedMs(startedAt)), cancellationToken);
            return Ok(result);
        }
        catch (ArgumentException ex)
        {
            return BadRequest(ex.Message);
        }
        catch (Exception ex) when (ex is InvalidOperationException or NpgsqlException)
        {
            return StatusCode(503, "Nao foi possivel aplicar a LC 224 no Gestores: " + ex.Message);
        }
    }

    [HttpGet("settings")]
    public ActionResult<IntegrationSettingsDto> GetSettings()
    {
        // Secrets in the settings are redacted before they leave the API.
        return Ok(_settingsSecrets.Redact(_monitorData.GetSettings()));
    }

    /// <summary>
    /// The branch filter and the limit, which defaults to 80, are passed to the event store
    /// unchanged.
    /// </summary>
    [HttpGet("communications")]
    public async Task<ActionResult<IReadOnlyList<CommunicationEventDto>>> GetCommunications(
        [FromQuery] string branchId,
        [FromQuery] int limit = 80,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var events = await _communicationEvents.GetRecentAsync(
                _monitorData.GetSettings().Gestores,
                branchId,
                limit,
                cancellationToken);
            return Ok(events);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or NpgsqlException)
        {
            return StatusCode(503, "Nao foi possivel ler as comunicacoes do monitor: " + ex.Message);
        }
    }

    [HttpDelete("communications")]
    public async Task<ActionResult<object>> ClearCommunications(
        [FromQuery] string branchId,
        CancellationToken cancellationToken)
    {
        try
        {
            var deleted = await _communicationEvents.ClearAsync(
                _monitorData.GetSettings().Gestores,
                branchId,
                cancellationToken);
            // Responds with the number of events removed, as the "deleted" field.
            return Ok(new { deleted });
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or NpgsqlException)
        {
            return StatusCode(503, "Nao foi possivel limpar os eventos do monitor: " + ex.Message);
        }
    }

    /// <summary>
    /// Always answers 200 with the bootstrap status, even when the connection fails.
    /// </summary>
    [HttpGet("bootstrap")]
    public async Task<ActionResult<GestoresBootstrapStatusDto>> GetBootstrapStatus(
        CancellationToken cancellationToken)
    {
        var startedAt = DateTimeOffset.UtcNow;
        var status = await _gestoresBootstrap.ValidateAndEnsureAsync(_monitorData.GetSettings().Gestores, cancellationToken);
        // Cached branches are replaced only when both the connection and the support database are
        // ready. The event, however, is marked "failed" only when the connection itself fails.
        if (status.GestoresConnected && status.SupportDatabaseReady)
        {
            _monitorData.ReplaceBranches(status.Branches);
        }

        await _communicationEvents.LogAsync(_monitorData.GetSettings().Gestores, new CommunicationEventCreateDto(
            "Gestores DB",
            "Monitor -> Gestores",
            status.GestoresConnected ? "success" : "failed",
            "Validacao da conexao",
            status.Message,
            DurationMs: ElapsedMs(startedAt)), cancellationToken);

        return Ok(status);
    }

    [HttpPost("bootstrap/validate")]
    public async Task<ActionResult<GestoresBootstrapStatusDto>> ValidateGestores(
        [FromBody] GestoresConnectionSettingsDto gestores,
        CancellationToken cancellationToken)
    {
        // Secrets missing from the posted connection are taken from the current settings. This
        // pairs with the redaction done by GetSettings, so a redacted form can be posted back.
        gestores = _settingsSecrets.RestoreRedactedSecrets(
            gestores,
            _monitorData.GetSettings().Gestores);
        var startedAt = DateTimeOffset.UtcNow;
        var status = await _gestoresBootstrap.ValidateAndEnsureAsync(gestores, cancellationToken);
        if (!status.GestoresConnected || !status.SupportDatabaseReady)
        {
            return BadRequest(status);
        }

        _monitorData.ReplaceBranches(status.Branches);
        var currentSettings = _monitorData.GetSettings();
        // Settings stored behind the newly validated connection take precedence. The in-memory
        // settings are used when none are found there.
        var persistedSettings = await ReadPersistedSettingsAsync(gestores, cancellationToken) ?? currentSettings;
        // Only the connection and the branch list are replaced. Branch settings are rebuilt from
        // the validated branches while keeping the stored per-branch values.
        var merged = persistedSettings with
        {
            Gestores = gestores,
            Branches = BuildBranchSettings(status.Branches, persistedSettings.Branches, true)
        };
        // The in-memory settings are updated before the persisted copy. If persisting throws,
        // memory already holds the merged settings.
        _monitorData.SaveSettings(merged);

        await SavePersistedSettingsAsync(merged, cancellationToken);

        // The event is written through the newly validated connection rather than the previous
        // one.
        await _communicationEvents.LogAsync(gestores, new CommunicationEventCreateDto(
            "Gestores DB",
            "Monitor -> Gestores",
            "success",
            "Conexao Gestores validada",
            $"{status.Branches.Count} filiais carregadas e banco MonitorFiscal pronto.",
            DurationMs: ElapsedMs(startedAt)), cancellationToken);

        return Ok(status);
    }
}
