/*
 * Exposes MixFiscal runtime endpoints on the monitor controller: a remote trigger that sends
 * products or checks returns in the background, a telemetry read, a remote configuration change,
 * and a batch lookup of selected products. Every MixFiscal path resolves exactly one branch by
 * normalized CNPJ from the current settings, where persisted settings win over the in-memory copy.
 * The trigger and the lookup both take the "mixfiscal:catalog-sync" lease from the communication
 * coordinator and hand it to a background task, which releases it when the work ends. Operation
 * ids are recorded in the runtime state so that a repeated request is answered from telemetry
 * instead of running the work again.
 */
using MivaNia.Api.Models;
using MivaNia.Api.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;

namespace MivaNia.Api.Controllers;

public sealed partial class MonitorController : ControllerBase
{
    /// <summary>
    /// Validates a short-lived command, takes the shared lease, and records the operation as
    /// started and then completed. It then starts the work on a background task and answers 202 at
    /// once with telemetry. The lease is disposed in finally unless ownership was handed to that
    /// task.
    /// </summary>
    [HttpPost("mixfiscal/runtime/operations")]
    [EnableRateLimiting("mixfiscal-runtime-write")]
    public async Task<ActionResult> RunMixFiscalOperation(
        [FromBody] MixFiscalOperationRequestDto request,
        CancellationToken cancellationToken)
    {
        // OperationId must be 32 hex digits without hyphens ("N" format), and ExpiresAt must lie
        // in the future but no more than 11 minutes ahead. For example, at 12:00 UTC an expiry of
        // 12:10 passes, while 11:59 or 12:12 is rejected.
        if ((request.Action is not ("send_products" or "check_returns"))
            || !MixFiscalRuntimeContract.TryNormalizeCnpj(request.TargetCnpj, out var cnpj)
            || !Guid.TryParseExact(request.OperationId, "N", out _)
            || request.ExpiresAt <= DateTimeOffset.UtcNow
            || request.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(11))
        {
            return BadRequest("Comando invalido ou expirado. Solicite uma nova operacao pelo One.");
        }

        // Kept outside the try so that finally can release the lease on every early return or
        // exception. It is set to null only once the background task owns it.
        IDisposable? lease = null;
        try
        {
            var settings = await GetCurrentRuntimeSettingsAsync(cancellationToken);
            // ResolveBranch also returns null when several branches share the CNPJ, so duplicates
            // end up as NotFound too.
            var branch = ResolveBranch(settings, cnpj);
            if (branch is null)
            {
                return NotFound("Filial nao encontrada nesta instalacao.");
            }

            if (!branch.Enabled || string.IsNullOrWhiteSpace(branch.TokenAlias))
            {
                return Conflict("Ative a integracao e configure o token da filial antes de executar.");
            }

            // A null lease is treated as busy. The key matches the one used by
            // LookupSelectedProducts, so a running product lookup also blocks this operation.
            lease = await _mixFiscalCommunicationCoordinator.TryBeginAsync("mixfiscal:catalog-sync", cancellationToken);
            if (lease is null)
            {
                return Conflict("A comunicacao MixFiscal ja esta ocupada. Consulte a telemetria e aguarde.");
            }

            // The action is part of the record key, so one OperationId used for both actions gives
            // two separate records, for example "run:send_products:<id>" and
            // "run:check_returns:<id>".
            var operationRecord = $"run:{request.Action}:{request.OperationId}";
            var start = await _mixFiscalRuntimeState.TryStartOperationAsync(
                settings.Gestores,
                branch.BranchId,
                operationRecord,
                cancellationToken);
            // The record is completed straight after it starts, so a retry with the same id lands
            // here. It gets the current telemetry with alreadyApplied true, and the work is not
            // started twice.
            if (start != MixFiscalRuntimeOperationStartResult.Started)
            {
                // Do not rerun a possibly accepted partner call during process or network uncertainty.
                return Ok(await BuildRuntimeResponseAsync(settings, branch, operationRecord, true, cancellationToken));
            }

            // The actual integration can exceed the browser request timeout. Keep the single
            // cross-process lease until the background work finishes, while returning at once.
            await _mixFiscalRuntimeState.CompleteOperationAsync(
                settings.Gestores,
                branch.BranchId,
                operationRecord,
                cancellationToken);
            // The activity key and label must match the key that the background path later passes
            // to Finish.
            var activityKey = request.Action == "send_products"
                ? MixFiscalSped0200ActivityKey
                : MixFiscalReturnsActivityKey;
            _monitorActivities.Begin(activityKey,
                request.Action == "send_products" ? "Enviando produtos" : "Buscando respostas",
                "Operacao solicitada pelo One para a filial selecionada.");
            // The lease is copied for the closure and then cleared, so finally no longer disposes
            // it; from here on the background task is responsible for it.
            var ownedLease = lease;
            lease = null;
            // Narrows Branches to the resolved branch only, so the product send works on the
            // requested branch alone.
            var scopedSettings = settings with { Branches = [branch] };
            // Uses CancellationToken.None so that the request ending or being aborted does not
            // stop the work. Only the check_returns path receives the application stopping token
            // directly.
            _ = Task.Run(async () =>
            {
                if (request.Action == "check_returns")
                {
                    await RunMixFiscalReturnsNowAsync(branch.BranchId, ownedLease, _applicationLifetime.ApplicationStopping);
                }
                else
                {
                    await RunMixFiscalProductsFromOneAsync(scopedSettings, ownedLease);
                }
            }, CancellationToken.None);

            // If building this response throws, the catch returns 503 even though the work has
            // already started. This is why that message asks the caller to check status before
            // asking again.
            return Accepted(await BuildRuntimeResponseAsync(settings, branch, operationRecord, false, cancellationToken));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Falha ao aceitar operacao MixFiscal pelo One.");
            return StatusCode(503, "Nao foi possivel confirmar o inicio. Consulte o status antes de solicitar novamente.");
        }
        finally
        {
            lease?.Dispose();
        }
    }

    /// <summary>
    /// Sends products for the narrowed settings and closes the monitor activity with a result.
    /// Status "sent" maps to success, "failed" maps to failed, and any other status maps to
    /// attention. The lease is disposed when the method returns.
    /// </summary>
    private async Task RunMixFiscalProductsFromOneAsync(IntegrationSettingsDto scopedSettings, IDisposable lease)
    {
        // Ownership was handed over by the request. Keep it alive in this task and link its loss
        // into the cancellation, together with application shutdown.
        using var ownedLease = lease;
        // Cancels on application shutdown or when the coordinator reports that this lease's
        // ownership was lost.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(
            _applicationLifetime.ApplicationStopping,
            MixFiscalCommunicationCoordinator.OwnershipLostToken(lease));
        // Caps the whole send at 30 minutes. When the cap is hit, OperationCanceledException is
        // raised and the activity ends as attention.
        timeout.CancelAfter(TimeSpan.FromMinutes(30));
        try
        {
            var response = await _sped0200SendRequests.RequestSendNowAsync(scopedSettings, timeout.Token);
            _monitorActivities.Finish(
                MixFiscalSped0200ActivityKey,
                response.Status == "sent" ? "success" : response.Status == "failed" ? "failed" : "attention",
                "Envio encerrado. Confira os eventos locais para detalhes.");
        }
        catch (OperationCanceledException)
        {
            _monitorActivities.Finish(MixFiscalSped0200ActivityKey, "attention", "Envio interrompido ou limite de tempo atingido. Confira os eventos antes de reenviar.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Envio de produtos solicitado pelo One falhou.");
            _monitorActivities.Finish(MixFiscalSped0200ActivityKey, "failed", "Falha no envio. Confira os eventos locais.");
        }
    }

    /// <summary>
    /// Read-only telemetry for one branch. It takes no lease and records no operation; the response
    /// carries operation id "telemetry" with alreadyApplied false.
    /// </summary>
    [HttpGet("mixfiscal/runtime")]
    [EnableRateLimiting("mixfiscal-runtime-read")]
    public async Task<ActionResult<MixFiscalRuntimeResponseDto>> GetMixFiscalRuntime(
        [FromQuery] string? targetCnpj,
        CancellationToken cancellationToken)
    {
        if (!MixFiscalRuntimeContract.TryNormalizeCnpj(targetCnpj, out var normalizedCnpj))
        {
            return BadRequest("Informe o CNPJ de destino com 14 digitos.");
        }

        try
        {
            var settings = await GetCurrentRuntimeSettingsAsync(cancellationToken);
            var branch = ResolveBranch(settings, normalizedCnpj);
            if (branch is null)
            {
                return NotFound("A filial solicitada nao esta configurada neste MivaNia.");
            }

            return Ok(await BuildRuntimeResponseAsync(settings, branch, operationId: "telemetry", false, cancellationToken));
        }
        catch (Exception ex) when (ex is InvalidOperationException or Npgsql.NpgsqlException or IOException or UnauthorizedAccessException)
        {
            // Only the filtered exception types reach this point; any other exception leaves the
            // action unhandled.
            _logger.LogWarning(ex, "Falha ao ler telemetria local MixFiscal.");
            return StatusCode(StatusCodes.Status503ServiceUnavailable, "Nao foi possivel consultar a telemetria local MixFiscal agora.");
        }
    }

    /// <summary>
    /// Applies a remote configuration change under the runtime-configuration lease. The operation
    /// id is reserved first; then settings are persisted, pushed to memory, recorded as applied,
    /// audited, and the id is marked completed. On failure the reservation is released so that the
    /// same id can be retried.
    /// </summary>
    [HttpPost("mixfiscal/runtime/configure")]
    [EnableRateLimiting("mixfiscal-runtime-write")]
    public async Task<ActionResult<MixFiscalRuntimeResponseDto>> ConfigureMixFiscalRuntime(
        [FromBody] MixFiscalRuntimeConfigureRequestDto request,
        CancellationToken cancellationToken)
    {
        var validationError = MixFiscalRuntimeContract.Validate(request);
        if (validationError is not null)
        {
            return BadRequest(validationError);
        }

        MixFiscalRuntimeContract.TryNormalizeCnpj(request.TargetCnpj, out var normalizedCnpj);
        var operationId = request.OperationId.Trim();
        // These three values record a reservation this request made and has not yet completed.
        // They let the catch release only that reservation, and only while it is still pending.
        GestoresConnectionSettingsDto? reservationGestores = null;
        string? reservationBranchId = null;
        var reservationStarted = false;
        // Unlike TryBeginAsync, this waits for the lease. The using declaration keeps the lease
        // until the method returns, including early returns and the catch.
        using var lease = await _mixFiscalCommunicationCoordinator.WaitAsync(
            "mixfiscal:runtime-configuration",
            cancellationToken);

        try
        {
            var settings = await GetCurrentRuntimeSettingsAsync(cancellationToken);
            var branch = ResolveBranch(settings, normalizedCnpj);
            if (branch is null)
            {
                return NotFound("A filial solicitada nao esta configurada neste MivaNia.");
            }

            // Changes that reach beyond the branch are refused when the installation has more than
            // one distinct valid CNPJ, so that one branch cannot change shared schedules or
            // switches.
            if (MixFiscalRuntimeContract.HasIntegrationScopedChange(request) && CountConfiguredCnpjs(settings) > 1)
            {
                return Conflict("Esta instalacao possui mais de um CNPJ. Horarios e switches globais nao podem ser alterados remotamente por uma unica filial.");
            }

            var start = await _mixFiscalRuntimeState.TryStartOperationAsync(
                settings.Gestores,
                branch.BranchId,
                operationId,
                cancellationToken);
            if (start == MixFiscalRuntimeOperationStartResult.AlreadyCompleted)
            {
                return Ok(await BuildRuntimeResponseAsync(settings, branch, operationId, alreadyApplied: true, cancellationToken));
            }

            if (start == MixFiscalRuntimeOperationStartResult.InProgress)
            {
                return Conflict("Esta operacao MixFiscal ainda esta em processamento. Aguarde e consulte a telemetria.");
            }

            // Set only after the start result is Started, which means this request owns the
            // reservation.
            reservationGestores = settings.Gestores;
            reservationBranchId = branch.BranchId;
            reservationStarted = true;
            var applied = MixFiscalRuntimeContract.Apply(settings, branch, request);
            // A request that changes nothing still completes its reservation, so that a repeat of
            // the same id returns AlreadyCompleted.
            if (!applied.Changed)
            {
                await _mixFiscalRuntimeState.CompleteOperationAsync(settings.Gestores, branch.BranchId, operationId, cancellationToken);
                reservationStarted = false;
                return Ok(await BuildRuntimeResponseAsync(settings, branch, operationId, alreadyApplied: true, cancellationToken));
            }

            // The order is persistence, then the in-memory copy, then the applied record, the
            // audit event and completion. An exception at any step leaves reservationStarted true,
            // and the catch releases the id.
            var normalizedSettings = NormalizeSettings(applied.Settings);
            var appliedAt = DateTimeOffset.UtcNow;
            await SavePersistedSettingsAsync(normalizedSettings, cancellationToken);
            _monitorData.SaveSettings(normalizedSettings);
            await _mixFiscalRuntimeState.RecordAppliedAsync(
                normalizedSettings.Gestores,
                applied.Branch.BranchId,
                normalizedCnpj,
                applied.TokenChanged,
                appliedAt,
                cancellationToken);
            await _communicationEvents.LogAsync(normalizedSettings.Gestores, new CommunicationEventCreateDto(
                "MivaNia local",
                "GarrobexEngine -> Monitor",
                "success",
                "Configuracao runtime MixFiscal atualizada",
                BuildRuntimeAuditDetail(request, applied.TokenChanged),
                applied.Branch.BranchId,
                applied.Branch.BranchName), cancellationToken);
            await _mixFiscalRuntimeState.CompleteOperationAsync(
                normalizedSettings.Gestores,
                applied.Branch.BranchId,
                operationId,
                cancellationToken);
            // Cleared after completion, so that a later exception does not release an operation
            // that is already finished.
            reservationStarted = false;

            return Ok(await BuildRuntimeResponseAsync(normalizedSettings, applied.Branch, operationId, alreadyApplied: false, cancellationToken));
        }
        catch (Exception ex)
        {
            // CancellationToken.None makes sure the release is still attempted when the request
            // token has already been cancelled. A failed release is logged and does not hide the
            // original failure.
            if (reservationStarted && reservationGestores is not null && reservationBranchId is not null)
            {
                try
                {
                    await _mixFiscalRuntimeState.ReleasePendingOperationAsync(
                        reservationGestores,
                        reservationBranchId,
                        operationId,
                        CancellationToken.None);
                }
                catch (Exception releaseEx)
                {
                    _logger.LogWarning(releaseEx, "Nao foi possivel liberar reserva local da configuracao MixFiscal.");
                }
            }

            _logger.LogWarning(ex, "Falha segura ao atualizar configuracao runtime MixFiscal.");
            return StatusCode(503, "Nao foi possivel atualizar a configuracao local MixFiscal agora. Tente novamente mais tarde.");
        }
    }

    /// <summary>
    /// The persisted settings are looked up with the in-memory Gestores connection and normalized
    /// before use. The in-memory settings are returned only when nothing is persisted.
    /// </summary>
    private async Task<IntegrationSettingsDto> GetCurrentRuntimeSettingsAsync(CancellationToken cancellationToken)
    {
        var current = _monitorData.GetSettings();
        var persisted = await ReadPersistedSettingsAsync(current.Gestores, cancellationToken);
        return persisted is null ? current : NormalizeSettings(persisted);
    }

    private static BranchIntegrationSettingsDto? ResolveBranch(IntegrationSettingsDto settings, string normalizedCnpj)
    {
        var matches = settings.Branches
            .Where(branch => MixFiscalRuntimeContract.TryNormalizeCnpj(branch.Cnpj, out var cnpj)
                             && string.Equals(cnpj, normalizedCnpj, StringComparison.Ordinal))
            .ToArray();
        // Requires exactly one match. Two branches whose CNPJs are formatted differently but
        // normalize to the same value give null.
        return matches.Length == 1 ? matches[0] : null;
    }

    /// <summary>
    /// Counts distinct normalized CNPJs and drops values that fail to normalize. For example,
    /// branches with A, A and an invalid value count as 1.
    /// </summary>
    private static int CountConfiguredCnpjs(IntegrationSettingsDto settings) =>
        settings.Branches.Select(branch => MixFiscalRuntimeContract.TryNormalizeCnpj(branch.Cnpj, out var cnpj) ? cnpj : string.Empty)
            .Where(cnpj => !string.IsNullOrWhiteSpace(cnpj))
            .Distinct(StringComparer.Ordinal).Count();

    /// <summary>
    /// Combines the branch's runtime state, the review summary for its CNPJ, the schedule times and
    /// flags, and the operations telemetry into one response.
    /// </summary>
    private async Task<MixFiscalRuntimeResponseDto> BuildRuntimeResponseAsync(
        IntegrationSettingsDto settings,
        BranchIntegrationSettingsDto branch,
        string operationId,
        bool alreadyApplied,
        CancellationToken cancellationToken)
    {
        MixFiscalRuntimeContract.TryNormalizeCnpj(branch.Cnpj, out var normalizedCnpj);
        var state = await _mixFiscalRuntimeState.GetAsync(settings.Gestores, branch.BranchId, cancellationToken);
        var review = await _reviewSnapshots.GetSummaryAsync(settings.Gestores, normalizedCnpj, cancellationToken);
        // "mixfiscal-runtime-v1" and "integration" are fixed literals sent with each telemetry
        // payload.
        var telemetry = new MixFiscalRuntimeTelemetryDto(
            "mixfiscal-runtime-v1",
            normalizedCnpj,
            branch.BranchId,
            branch.BranchName,
            "integration",
            settings.Send0200Time1,
            settings.Send0200Time2,
            settings.ReturnCheckTime,
            MixFiscalRuntimeContract.BuildFlags(settings, branch),
            !string.IsNullOrWhiteSpace(branch.TokenAlias),
            state.TokenUpdatedAt,
            state.LastAppliedAt,
            new MixFiscalRuntimeReviewSummaryDto(review.PendingItems, review.LastCompletedAt),
            BuildOperationsTelemetry());

        return new MixFiscalRuntimeResponseDto(operationId, alreadyApplied, telemetry);
    }

    /// <summary>
    /// Lists the fields that were present in the request, not fields whose values actually changed.
    /// For example, SendAt set and BranchEnabled=false gives "Campos: sendAt, branchEnabled."
    /// </summary>
    private static string BuildRuntimeAuditDetail(MixFiscalRuntimeConfigureRequestDto request, bool tokenChanged)
    {
        var changed = new List<string>();
        if (request.SendAt is not null) changed.Add("sendAt");
        if (request.SendAt2 is not null) changed.Add("sendAt2");
        if (request.ReturnAt is not null) changed.Add("returnAt");
        if (request.BranchEnabled.HasValue) changed.Add("branchEnabled");
        if (request.PricingEnabled.HasValue) changed.Add("pricingEnabled");
        if (request.PricingSkipFiscalDocumentsWithoutAccessKey.HasValue) changed.Add("pricingSkipFiscalDocumentsWithoutAccessKey");
        if (request.PricingApplyReleasedProductPrices.HasValue) changed.Add("pricingApplyReleasedProductPrices");
        if (request.PricingRequireProductPriceApproval.HasValue) changed.Add("pricingRequireProductPriceApproval");
        if (request.FiscalEntryEnabled.HasValue) changed.Add("fiscalEntryEnabled");
        if (request.FiscalEntryAutomaticMode.HasValue) changed.Add("fiscalEntryAutomaticMode");
        if (request.FiscalDocumentsMonitoringEnabled.HasValue) changed.Add("fiscalDocumentsMonitoringEnabled");
        if (request.FiscalDocumentsStoreInGestoresManifestTables.HasValue) changed.Add("fiscalDocumentsStoreInGestoresManifestTables");
        if (request.ProductReturnsApplyTaxCorrectionsToItems.HasValue) changed.Add("productReturnsApplyTaxCorrectionsToItems");
        // The token entry appears only when Apply reported a token change. ClearToken then decides
        // whether it reads tokenRemoved or tokenUpdated.
        if (tokenChanged) changed.Add(request.ClearToken ? "tokenRemoved" : "tokenUpdated");

        return $"Operacao {request.OperationId.Trim()} aplicada. Campos: {string.Join(", ", changed)}.";
    }

    /// <summary>
    /// Starts a background lookup of 1 to 200 selected products and returns the job at once with
    /// 202. The body is limited to 32 KB.
    /// </summary>
    [HttpPost("products/consult-selected")]
    [RequestSizeLimit(32 * 1024)]
    public async Task<ActionResult<ProductLookupBatchDto>> LookupSelectedProducts(
        [FromBody] ProductLookupBatchRequestDto request,
        CancellationToken cancellationToken)
    {
        if (request?.Items is null || request.Items.Count is < 1 or > 200)
        {
            return BadRequest("Marque de 1 a 200 produtos para consultar.");
        }

        var settings = _monitorData.GetSettings();
        // Each item needs a positive integer BranchId that matches an enabled configured branch,
        // and a product code of 1 to 60 characters with no control characters. A single bad item
        // rejects the whole batch.
        if (request.Items.Any(item => item is null
            || !int.TryParse(item.BranchId, out var branchId) || branchId <= 0
            || string.IsNullOrWhiteSpace(item.ProductCode) || item.ProductCode.Length > 60
            || item.ProductCode.Any(char.IsControl)
            || !settings.Branches.Any(config => config.Enabled && config.BranchId == item.BranchId)))
        {
            return BadRequest("Confira o código e a filial habilitada de cada produto selecionado.");
        }

        // Duplicate branch and code pairs are collapsed. For example, three items with two
        // identical pairs give a job total of 2.
        var items = request.Items.DistinctBy(item => (item.BranchId, item.ProductCode)).ToArray();
        var lease = await _mixFiscalCommunicationCoordinator.TryBeginAsync(
            "mixfiscal:catalog-sync",
            cancellationToken);
        if (lease is null)
        {
            return Conflict("Já existe uma comunicação com a MixFiscal em andamento. Aguarde a conclusão.");
        }

        var now = DateTimeOffset.UtcNow;
        // Throttle check, done after the lease is taken, so the lease is disposed before answering
        // 429. A start is allowed only 30 seconds or more after the previous accepted start.
        if (now.UtcTicks < Interlocked.Read(ref _nextProductLookupUtcTicks))
        {
            lease.Dispose();
            return StatusCode(StatusCodes.Status429TooManyRequests, "Aguarde 30 segundos antes de iniciar outra consulta dos selecionados.");
        }
        Interlocked.Exchange(ref _nextProductLookupUtcTicks, now.AddSeconds(30).UtcTicks);

        // Keeps the 9 most recent finished jobs, plus every running job, and removes the older
        // ones before the new job is added.
        foreach (var old in ProductLookupJobs.Values.Where(result => result.Status != "running").OrderByDescending(by => by.StartedAt).Skip(9))
        {
            ProductLookupJobs.TryRemove(old.Id, out _);
        }

        // The new job starts as "running" with the deduplicated count and zeroed counters. The
        // background batch receives this same job instance.
        var job = new ProductLookupBatchDto(Guid.NewGuid(), DateTimeOffset.UtcNow, "running", items.Length, 0, 0, 0, 0, null, null, []);
        ProductLookupJobs[job.Id] = job;
        _monitorActivities.Begin(ProductLookupActivityKey, "Consultando produtos selecionados", "Consulta individual por EAN; imagens preservadas.");
        // The lease passes to the batch task together with the application stopping token, not the
        // request token, so the lookup outlives the request.
        _ = Task.Run(() => RunProductLookupBatchAsync(job, settings, items, lease, _applicationLifetime.ApplicationStopping));

        return Accepted(job);
    }

}
