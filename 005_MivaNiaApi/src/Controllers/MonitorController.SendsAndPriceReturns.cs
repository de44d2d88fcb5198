/*
 * Exposes the monitor's HTTP endpoints for MixFiscal traffic: sending the product catalog (0200)
 * and pricing documents, starting fiscal document loads, working with returned prices, deleting an
 * A1 certificate and starting a background search for MixFiscal returns. The two send endpoints
 * follow one sequence: resolve settings, take a communication lease, begin a monitor activity,
 * validate Gestores, store normalized settings locally and in persisted storage, call the send
 * service, then log a communication event and finish the activity. A local activityFinished flag
 * and a finally block mean that an activity begun there is finished on every exit from the try.
 * Price-return endpoints turn InvalidOperationException into 400 and database or transport
 * failures into 503.
 */
using MivaNia.Api.Models;
using MivaNia.Api.Services;
using Microsoft.AspNetCore.Mvc;
using Npgsql;

namespace MivaNia.Api.Controllers;

public sealed partial class MonitorController : ControllerBase
{
    [HttpDelete("fiscal-documents/certificates/{branchId}")]
    public async Task<IActionResult> DeleteFiscalDocumentCertificate(string branchId, CancellationToken cancellationToken)
    {
        // Only locally stored settings are used here; missing Gestores credentials return 400
        // before any connection is tried.
        var settings = _monitorData.GetSettings();
        if (!IsGestoresConfigured(settings.Gestores))
        {
            return BadRequest("Informe usuario e senha do Gestores antes de remover certificado A1.");
        }

        // Both the Gestores connection and the support database must be ready. The whole status
        // object becomes the 400 body, so the caller sees why validation failed.
        var status = await _gestoresBootstrap.ValidateAndEnsureAsync(settings.Gestores, cancellationToken);
        if (!status.GestoresConnected || !status.SupportDatabaseReady)
        {
            return BadRequest(status);
        }

        // On success the response is 204 with no body.
        await _fiscalDocumentCertificates.DeleteAsync(settings.Gestores, branchId, cancellationToken);
        return NoContent();
    }

    [HttpPost("sped/0200/send-now")]
    public async Task<ActionResult<Sped0200SendRequestDto>> SendSped0200Now(
        [FromBody] IntegrationSettingsDto? requestSettings,
        CancellationToken cancellationToken)
    {
        // Taken before settings are resolved and the lease is awaited, so DurationMs also counts
        // time spent waiting for the lease.
        var startedAt = DateTimeOffset.UtcNow;
        var localSettings = _monitorData.GetSettings();
        // Without a body, persisted settings are read using the local Gestores credentials, and
        // local settings are used if that read returns null. With a body, redacted secrets in it
        // are refilled from the local settings.
        var settings = requestSettings is null
            ? await ReadPersistedSettingsAsync(localSettings.Gestores, cancellationToken) ?? localSettings
            : _settingsSecrets.RestoreRedactedSecrets(requestSettings, localSettings);

        // Set on each path that calls Finish, so the finally block does not finish the activity a
        // second time.
        var activityFinished = false;
        // WaitAsync waits for the "mixfiscal:catalog-sync" lease instead of refusing.
        // CheckMixFiscalReturnsNow uses the same key with TryBeginAsync, so that endpoint gets 409
        // while this send holds it. The lease is disposed when the method returns, after the
        // finally block.
        using var communicationLease = await _mixFiscalCommunicationCoordinator.WaitAsync("mixfiscal:catalog-sync", cancellationToken);
        // Begun only after the lease is held, so the activity does not show as running while the
        // request waits in line.
        _monitorActivities.Begin(
            MixFiscalSped0200ActivityKey,
            "Enviando produtos",
            "Preparando dados e enviando para a MixFiscal.");
        try
        {
            var status = await _gestoresBootstrap.ValidateAndEnsureAsync(settings.Gestores, cancellationToken);
            if (!status.GestoresConnected || !status.SupportDatabaseReady)
            {
                // A validation failure closes the activity with the status message before
                // returning 400.
                _monitorActivities.Finish(MixFiscalSped0200ActivityKey, "failed", status.Message);
                activityFinished = true;
                return BadRequest(status);
            }

            // Branches are rebuilt from the branches Gestores reported and the branch settings
            // already supplied, with forceEnabled set to true.
            var normalizedSettings = settings with
            {
                Branches = BuildBranchSettings(status.Branches, settings.Branches, forceEnabled: true),
            };
            // The order matters: the local branch list is replaced, settings are saved locally and
            // persisted, and then persisted settings are read back. The send then uses whatever
            // storage actually holds, falling back to the normalized copy when the read returns
            // null. Saving again locally keeps the local copy in line with that result.
            _monitorData.ReplaceBranches(status.Branches);
            _monitorData.SaveSettings(normalizedSettings);
            await SavePersistedSettingsAsync(normalizedSettings, cancellationToken);
            var persistedSettings = await ReadPersistedSettingsAsync(normalizedSettings.Gestores, cancellationToken);
            var effectiveSettings = persistedSettings ?? normalizedSettings;
            _monitorData.SaveSettings(effectiveSettings);
            // The send gets CancellationToken.None, so cancelling the request does not stop it
            // once it has started.
            var result = await _sped0200SendRequests.RequestSendNowAsync(effectiveSettings, CancellationToken.None);
            // The event status maps "sent" to "success" and passes any other result status through
            // unchanged. Logging also ignores request cancellation.
            await _communicationEvents.LogAsync(
                effectiveSettings.Gestores,
                new CommunicationEventCreateDto(
                    "MixFiscal API",
                    "Monitor -> MixFiscal",
                    result.Status == "sent" ? "success" : result.Status,
                    "Envio 0200 processado",
                    BuildSped0200CommunicationDetail(result),
                    DurationMs: ElapsedMs(startedAt)),
                CancellationToken.None);
            _monitorActivities.Finish(
                MixFiscalSped0200ActivityKey,
                result.Status == "sent" ? "success" : result.Status,
                BuildSped0200CommunicationDetail(result));
            activityFinished = true;
            return Ok(result);
        }
        catch (Exception ex)
        {
            _monitorActivities.Finish(MixFiscalSped0200ActivityKey, "failed", FormatExternalCommunicationError(ex));
            activityFinished = true;
            await _communicationEvents.LogAsync(
                settings.Gestores,
                new CommunicationEventCreateDto(
                    "MixFiscal API",
                    "Monitor -> MixFiscal",
                    "failed",
                    "Envio 0200 falhou",
                    FormatExternalCommunicationError(ex),
                    DurationMs: ElapsedMs(startedAt)),
                CancellationToken.None);

            // The code is taken from the exception message when ExtractHttpStatusCode finds one;
            // otherwise the response is 503. The body is the formatted error text.
            var statusCode = ExtractHttpStatusCode(ex.Message) ?? StatusCodes.Status503ServiceUnavailable;
            return StatusCode(statusCode, FormatExternalCommunicationError(ex));
        }
        finally
        {
            // Covers any exit that leaves the try without calling Finish, closing the activity
            // with a generic interruption message.
            if (!activityFinished)
            {
                _monitorActivities.Finish(
                    MixFiscalSped0200ActivityKey,
                    "failed",
                    "Envio de produtos interrompido antes de concluir.");
            }
        }
    }

    [HttpPost("pricing/products/send-now")]
    public async Task<ActionResult<Sped0200SendRequestDto>> SendPricingProductsNow(
        [FromBody] IntegrationSettingsDto? requestSettings,
        CancellationToken cancellationToken)
    {
        var startedAt = DateTimeOffset.UtcNow;
        var localSettings = _monitorData.GetSettings();
        var settings = requestSettings is null
            ? await ReadPersistedSettingsAsync(localSettings.Gestores, cancellationToken) ?? localSettings
            : _settingsSecrets.RestoreRedactedSecrets(requestSettings, localSettings);

        var activityFinished = false;
        // This lease uses the key "mixfiscal:pricing", not the catalog-sync key. A pricing send
        // therefore queues behind other "mixfiscal:pricing" holders, not behind a 0200 send or a
        // returns search.
        using var communicationLease = await _mixFiscalCommunicationCoordinator.WaitAsync("mixfiscal:pricing", cancellationToken);
        _monitorActivities.Begin(
            PricingActivityKey,
            "Enviando documentos fiscais",
            "Enviando ofertas vigentes e documentos fiscais pela MixFiscal.");
        try
        {
            var status = await _gestoresBootstrap.ValidateAndEnsureAsync(settings.Gestores, cancellationToken);
            if (!status.GestoresConnected || !status.SupportDatabaseReady)
            {
                _monitorActivities.Finish(PricingActivityKey, "failed", status.Message);
                activityFinished = true;
                return BadRequest(status);
            }

            var normalizedSettings = settings with
            {
                Branches = BuildBranchSettings(status.Branches, settings.Branches, forceEnabled: true),
            };
            _monitorData.ReplaceBranches(status.Branches);
            _monitorData.SaveSettings(normalizedSettings);
            await SavePersistedSettingsAsync(normalizedSettings, cancellationToken);
            var persistedSettings = await ReadPersistedSettingsAsync(normalizedSettings.Gestores, cancellationToken);
            var effectiveSettings = persistedSettings ?? normalizedSettings;
            _monitorData.SaveSettings(effectiveSettings);
            // Unlike the 0200 send, this call gets the request token, so cancelling the request
            // can stop it. That cancellation is caught as TaskCanceledException.
            var result = await _pricingCatalogSendService.RequestProductsSendNowAsync(effectiveSettings, cancellationToken);
            await _communicationEvents.LogAsync(
                effectiveSettings.Gestores,
                new CommunicationEventCreateDto(
                    "MixFiscal Documentos Fiscais",
                    "Monitor -> MixFiscal",
                    result.Status == "sent" ? "success" : result.Status,
                    "Documentos fiscais enviados a MixFiscal",
                    BuildPricingCommunicationDetail(result),
                    DurationMs: ElapsedMs(startedAt)),
                CancellationToken.None);
            _monitorActivities.Finish(
                PricingActivityKey,
                result.Status == "sent" ? "success" : result.Status,
                BuildPricingCommunicationDetail(result));
            activityFinished = true;
            return Ok(result);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or NpgsqlException or HttpRequestException or TaskCanceledException)
        {
            _monitorActivities.Finish(PricingActivityKey, "failed", FormatExternalCommunicationError(ex));
            activityFinished = true;
            await _communicationEvents.LogAsync(
                settings.Gestores,
                new CommunicationEventCreateDto(
                    "MixFiscal Documentos Fiscais",
                    "Monitor -> MixFiscal",
                    "failed",
                    "Envio de documentos fiscais falhou",
                    FormatExternalCommunicationError(ex),
                    DurationMs: ElapsedMs(startedAt)),
                CancellationToken.None);

            var statusCode = ExtractHttpStatusCode(ex.Message) ?? StatusCodes.Status503ServiceUnavailable;
            return StatusCode(statusCode, FormatExternalCommunicationError(ex));
        }
        finally
        {
            // Reached when an exception outside the catch filter escapes. The activity is closed
            // as failed before that exception propagates.
            if (!activityFinished)
            {
                _monitorActivities.Finish(
                    PricingActivityKey,
                    "failed",
                    "Envio de documentos fiscais interrompido antes de concluir.");
            }
        }
    }

    [HttpPost("fiscal-documents/send-full-load")]
    public async Task<ActionResult<FiscalDocumentSendResultDto>> SendFiscalDocumentsFullLoad(
        [FromBody] IntegrationSettingsDto? requestSettings,
        CancellationToken cancellationToken)
    {
        // Unlike the send endpoints, no persisted settings are read and no lease is taken here. A
        // null body means local settings as they are.
        var settings = requestSettings is null
            ? _monitorData.GetSettings()
            : _settingsSecrets.RestoreRedactedSecrets(requestSettings, _monitorData.GetSettings());

        // The null period argument sets the full load apart from the period resend, which passes
        // its request.
        return await SendFiscalDocumentsManualAsync(
            settings,
            "full_load",
            "Enviando carga geral de documentos fiscais",
            "Carga geral de C100/C170 enviada a MixFiscal.",
            null,
            cancellationToken);
    }

    [HttpPost("fiscal-documents/resend-period")]
    public async Task<ActionResult<FiscalDocumentSendResultDto>> ResendFiscalDocumentsPeriod(
        [FromBody] FiscalDocumentPeriodSendRequestDto request,
        CancellationToken cancellationToken)
    {
        // Settings in the body are not used for a period resend; local settings are always used.
        // The request object supplies the dates shown in the activity message and is passed on to
        // the shared helper.
        var settings = _monitorData.GetSettings();
        return await SendFiscalDocumentsManualAsync(
            settings,
            "period",
            "Reenviando periodo de documentos fiscais",
            $"Periodo {request.StartDate:yyyy-MM-dd} a {request.EndDate:yyyy-MM-dd} de C100/C170 reenviado a MixFiscal.",
            request,
            cancellationToken);
    }

    [HttpGet("pricing/price-returns")]
    public async Task<ActionResult<IReadOnlyList<PricingPriceReturnDto>>> GetPricingPriceReturns(
        [FromQuery] string? groupId,
        [FromQuery] string? subgroupId,
        CancellationToken cancellationToken)
    {
        try
        {
            // groupId and subgroupId are optional query filters passed through unchanged. Errors
            // of the two listed types return 503, with the exception message appended.
            var rows = await _pricingCatalogSendService.ListPriceReturnsAsync(_monitorData.GetSettings(), groupId, subgroupId, cancellationToken);
            return Ok(rows);
        }
        catch (Exception ex) when (ex is InvalidOperationException or NpgsqlException)
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable, "Nao foi possivel carregar os precos retornados: " + ex.Message);
        }
    }

    [HttpPost("pricing/price-returns/check-now")]
    public async Task<ActionResult<Sped0200SendRequestDto>> CheckPricingPriceReturnsNow(CancellationToken cancellationToken)
    {
        try
        {
            // InvalidOperationException is treated as a request problem (400). HTTP, timeout and
            // database failures are treated as an unavailable dependency (503).
            var result = await _pricingCatalogSendService.RequestPriceReturnsNowAsync(_monitorData.GetSettings(), cancellationToken);
            return Ok(result);
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(ex.Message);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or NpgsqlException)
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable, "Nao foi possivel buscar os precos agora: " + ex.Message);
        }
    }

    [HttpPost("pricing/price-returns/approve")]
    public async Task<ActionResult<PricingPriceBatchApprovalResultDto>> ApprovePricingPriceReturns(
        [FromBody] PricingPriceApprovalRequestDto request,
        CancellationToken cancellationToken)
    {
        try
        {
            // An empty selection is refused before the service is called.
            if (request is null || request.PriceReturnIds.Count == 0)
            {
                return BadRequest("Selecione pelo menos um preco para aprovar.");
            }

            // The whole id list goes to one service call, which returns a batch result.
            var result = await _pricingCatalogSendService.ApprovePriceReturnsAsync(_monitorData.GetSettings(), request.PriceReturnIds, cancellationToken);
            return Ok(result);
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(ex.Message);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or NpgsqlException)
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable, "Nao foi possivel aprovar os precos selecionados: " + ex.Message);
        }
    }

    [HttpPost("pricing/price-returns/{priceReturnId:long}/approve")]
    public async Task<ActionResult<PricingPriceApprovalResultDto>> ApprovePricingPriceReturn(
        long priceReturnId,
        CancellationToken cancellationToken)
    {
        try
        {
            // Because of the :long route constraint, a non-numeric id does not match this route.
            var result = await _pricingCatalogSendService.ApprovePriceReturnAsync(_monitorData.GetSettings(), priceReturnId, cancellationToken);
            return Ok(result);
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(ex.Message);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or NpgsqlException)
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable, "Nao foi possivel aprovar o preco retornado: " + ex.Message);
        }
    }

    [HttpPost("pricing/price-returns/reject")]
    public async Task<ActionResult<PricingPriceBatchMutationResultDto>> RejectPricingPriceReturns(
        [FromBody] PricingPriceApprovalRequestDto request,
        CancellationToken cancellationToken)
    {
        try
        {
            if (request is null || request.PriceReturnIds.Count == 0)
            {
                return BadRequest("Selecione pelo menos um preco para rejeitar.");
            }

            // Only database failures are caught here. They are logged with the exception, while
            // the client gets a fixed message without exception details. Other exception types
            // propagate.
            var result = await _pricingCatalogSendService.RejectPriceReturnsAsync(_monitorData.GetSettings(), request.PriceReturnIds, cancellationToken);
            return Ok(result);
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(ex.Message);
        }
        catch (NpgsqlException ex)
        {
            _logger.LogError(ex, "Falha ao rejeitar precos selecionados no banco de apoio.");
            return StatusCode(StatusCodes.Status503ServiceUnavailable, "Nao foi possivel rejeitar os precos selecionados.");
        }
    }

    [HttpPost("pricing/price-returns/{priceReturnId:long}/reject")]
    public async Task<ActionResult<PricingPriceMutationResultDto>> RejectPricingPriceReturn(
        long priceReturnId,
        CancellationToken cancellationToken)
    {
        try
        {
            // Error handling matches batch rejection: 400 for InvalidOperationException, and a
            // logged 503 with a fixed message for NpgsqlException.
            var result = await _pricingCatalogSendService.RejectPriceReturnAsync(_monitorData.GetSettings(), priceReturnId, cancellationToken);
            return Ok(result);
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(ex.Message);
        }
        catch (NpgsqlException ex)
        {
            _logger.LogError(ex, "Falha ao rejeitar preco retornado no banco de apoio.");
            return StatusCode(StatusCodes.Status503ServiceUnavailable, "Nao foi possivel rejeitar o preco retornado.");
        }
    }

    [HttpDelete("pricing/price-returns")]
    public async Task<ActionResult<PricingPriceBatchMutationResultDto>> DeletePricingPriceReturns(
        [FromBody] PricingPriceApprovalRequestDto request,
        CancellationToken cancellationToken)
    {
        try
        {
            // An empty selection returns 400 before any database work.
            if (request is null || request.PriceReturnIds.Count == 0)
            {
                return BadRequest("Selecione pelo menos um registro para excluir.");
            }

            // Deletion works on the same id list shape that approval and rejection use.
            var result = await _pricingCatalogSendService.DeletePriceReturnsAsync(
                _monitorData.GetSettings(),
                request.PriceReturnIds,
                cancellationToken);
            return Ok(result);
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(ex.Message);
        }
        catch (NpgsqlException ex)
        {
            _logger.LogError(ex, "Falha ao excluir registros de preco no banco de apoio.");
            return StatusCode(StatusCodes.Status503ServiceUnavailable, "Nao foi possivel excluir os registros selecionados.");
        }
    }

    [HttpDelete("pricing/price-returns/{priceReturnId:long}")]
    public async Task<ActionResult<PricingPriceMutationResultDto>> DeletePricingPriceReturn(
        long priceReturnId,
        CancellationToken cancellationToken)
    {
        try
        {
            // A single id comes from the route, and the result is a single mutation result instead
            // of a batch.
            var result = await _pricingCatalogSendService.DeletePriceReturnAsync(
                _monitorData.GetSettings(),
                priceReturnId,
                cancellationToken);
            return Ok(result);
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(ex.Message);
        }
        catch (NpgsqlException ex)
        {
            _logger.LogError(ex, "Falha ao excluir registro de preco no banco de apoio.");
            return StatusCode(StatusCodes.Status503ServiceUnavailable, "Nao foi possivel excluir o registro de preco.");
        }
    }

    [HttpPost("mixfiscal/returns/check-now")]
    public async Task<ActionResult> CheckMixFiscalReturnsNow(
        [FromQuery] string? branchId,
        CancellationToken cancellationToken)
    {
        // TryBeginAsync returns null instead of waiting when "mixfiscal:catalog-sync" is already
        // held, for example by a running 0200 send, and that null becomes 409.
        var runLease = await _mixFiscalCommunicationCoordinator.TryBeginAsync("mixfiscal:catalog-sync", cancellationToken);
        if (runLease is null)
        {
            return Conflict("Ja existe uma comunicacao com a MixFiscal em andamento. Aguarde a conclusao antes de iniciar outra busca.");
        }

        // The activity is begun before the background task is queued, so it already shows as
        // running when the 202 response arrives.
        _monitorActivities.Begin(
            MixFiscalReturnsActivityKey,
            "Buscando respostas",
            "Busca iniciada pelo Monitor. A interface pode ser fechada sem interromper o servico.");

        // The search runs on the thread pool, and the request does not wait for it. The lease is
        // handed to RunMixFiscalReturnsNowAsync, and the application-stopping token is used
        // instead of the request token, so closing the client does not stop the search but
        // shutting down the application can.
        _ = Task.Run(() => RunMixFiscalReturnsNowAsync(branchId, runLease, _applicationLifetime.ApplicationStopping));
        // The 202 body carries the activity key, which the caller can use to follow progress.
        return Accepted(new
        {
            key = MixFiscalReturnsActivityKey,
            status = "running",
            message = "Busca de respostas iniciada no servico local.",
        });
    }
}
