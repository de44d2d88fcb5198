/*
 * Exposes the fiscal-entry HTTP API: syncing classified notes, importing or launching a manual XML
 * note, listing and acting on entry documents, and managing operation rules, product links and
 * supplier fractions. Every endpoint first reads the stored settings and runs EnsureReadyAsync,
 * which checks the Gestores connection and support database and may rewrite and save the branch
 * list before any work is done. The three long-running MixFiscal calls hold a communication lock
 * and report progress through one shared activity key, using a Begin/Finish pair kept consistent
 * by started/finished flags. Known failures are logged as communication events and mapped to 400
 * or 503; all other calls are delegated straight to IFiscalEntryService.
 */
using MivaNia.Api.Models;
using MivaNia.Api.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Npgsql;
using MivaNia.Api.Controllers;
using System.Text.Json;

namespace MivaNia.Api.Controllers;

[ApiController]
[Route("api/monitor/fiscal-entry")]
public sealed class FiscalEntryController : ControllerBase
{
    /// <summary>
    /// The sync, manual-import and manual-launch endpoints all Begin and Finish under this one key.
    /// </summary>
    private const string MixFiscalActivityKey = "mixfiscal-fiscal-entry";
    /// <summary>
    /// 30 × 1024 × 1024 = 31457280 bytes (30 MiB), used as the request size limit on both multipart
    /// XML endpoints.
    /// </summary>
    private const long MaxManualXmlBytes = 31457280L;

    /// <summary>
    /// Source of the integration settings read at the start of every request; EnsureReadyAsync also
    /// writes branches and settings back through it.
    /// </summary>
    private readonly IMonitorDataService monitorData;
    /// <summary>
    /// Used only by EnsureReadyAsync to validate the Gestores connection and get the current branch
    /// list.
    /// </summary>
    private readonly IGestoresBootstrapService gestoresBootstrap;
    private readonly ICommunicationEventService communicationEvents;
    /// <summary>
    /// Gives out disposable locks by key; only the three MixFiscal endpoints and Launch wait on it,
    /// each with its own key.
    /// </summary>
    private readonly IMixFiscalCommunicationCoordinator mixFiscalCommunicationCoordinator;
    private readonly IMonitorActivityStateService monitorActivities;
    private readonly IFiscalEntryService fiscalEntryService;

    public FiscalEntryController(
        IMonitorDataService monitorData,
        IGestoresBootstrapService gestoresBootstrap,
        ICommunicationEventService communicationEvents,
        IMixFiscalCommunicationCoordinator mixFiscalCommunicationCoordinator,
        IMonitorActivityStateService monitorActivities,
        IFiscalEntryService fiscalEntryService)
    {
        this.monitorData = monitorData;
        this.gestoresBootstrap = gestoresBootstrap;
        this.communicationEvents = communicationEvents;
        this.mixFiscalCommunicationCoordinator = mixFiscalCommunicationCoordinator;
        this.monitorActivities = monitorActivities;
        this.fiscalEntryService = fiscalEntryService;
    }

    /// <summary>
    /// Pulls classified notes from MixFiscal and loads them as entry documents, recording the run
    /// as an activity and logging failures.
    /// </summary>
    [HttpPost("sync-classified")]
    public async Task<ActionResult<FiscalEntrySyncResultDto>> SyncClassified(CancellationToken cancellationToken)
    {
        // Captured before the lock wait, so the logged duration includes time spent waiting for
        // the lock.
        var startedAt = DateTimeOffset.UtcNow;
        var settings = monitorData.GetSettings();
        // The two flags let the finally block tell whether Begin ran without a matching Finish, so
        // the activity never stays open after an exception the catch filter does not handle.
        var activityStarted = false;
        var activityFinished = false;
        try
        {
            // Acquired before Begin, so an exception while waiting leaves activityStarted false
            // and no activity is recorded at all.
            using var communicationLock = await mixFiscalCommunicationCoordinator.WaitAsync("mixfiscal:fiscal-entry", cancellationToken);
            monitorActivities.Begin(MixFiscalActivityKey, "Consultando notas", "Buscando notas classificadas para escrituracao.");
            activityStarted = true;
            // readySettings may carry a refreshed branch list; it is null only when blocked is
            // non-null.
            var (blocked, readySettings) = await EnsureReadyAsync(settings, cancellationToken);
            if (blocked is not null)
            {
                // Finish runs before logging so that the activity is closed even if the logging
                // await throws.
                monitorActivities.Finish(MixFiscalActivityKey, "failed", "Consulta de notas bloqueada pela conexao com o Gestores.");
                activityFinished = true;
                await LogFiscalEntryFailureAsync(
                    settings.Gestores,
                    "Consulta de notas classificadas bloqueada",
                    "A consulta nao foi iniciada porque a conexao com o Gestores ou o banco de apoio nao esta pronta.",
                    startedAt,
                    cancellationToken);
                return blocked;
            }

            // readySettings is never null here, because it is only null when blocked was set; the
            // fallback keeps the nullable type happy.
            var result = await fiscalEntryService.SyncClassifiedAsync(readySettings ?? settings, cancellationToken);
            // Whatever status the service returns is passed on to the activity unchanged; the
            // message sums up the counts, for example "12 chave(s) recebida(s); 10 documento(s)
            // carregado(s); 8 pronta(s)."
            monitorActivities.Finish(
                MixFiscalActivityKey,
                result.Status == "success" ? "success" : result.Status,
                $"{result.KeysReceived} chave(s) recebida(s); {result.DocumentsLoaded} documento(s) carregado(s); {result.Ready} pronta(s).");
            activityFinished = true;
            return Ok(result);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or HttpRequestException or TaskCanceledException or NpgsqlException or JsonException)
        {
            var detail = FormatFiscalEntryError(ex);
            monitorActivities.Finish(MixFiscalActivityKey, "failed", $"Consulta de notas falhou: {detail}");
            activityFinished = true;
            await LogFiscalEntryFailureAsync(
                settings.Gestores,
                "Consulta de notas classificadas falhou",
                detail,
                startedAt,
                cancellationToken);
            // Every handled failure, including validation-type exceptions, comes back as 503 on
            // this endpoint, unlike the XML endpoints, which return 400 for those.
            return StatusCode(StatusCodes.Status503ServiceUnavailable, detail);
        }
        finally
        {
            if (activityStarted && !activityFinished)
            {
                monitorActivities.Finish(MixFiscalActivityKey, "failed", "Consulta de notas interrompida antes de concluir.");
            }
        }
    }

    /// <summary>
    /// Validates an uploaded XML file and hands its text to the service for import as an entry
    /// note, tracking it as an activity.
    /// </summary>
    [HttpPost("xml/manual")]
    [Consumes("multipart/form-data")]
    [RequestSizeLimit(MaxManualXmlBytes)]
    public async Task<ActionResult<FiscalEntryXmlUploadResultDto>> UploadManualXml([FromForm] IFormFile? file, CancellationToken cancellationToken)
    {
        var startedAt = DateTimeOffset.UtcNow;
        var settings = monitorData.GetSettings();
        var activityStarted = false;
        var activityFinished = false;
        try
        {
            // This lock key differs from the sync and launch keys; whether the keys exclude each
            // other is up to the coordinator.
            using var communicationLock = await mixFiscalCommunicationCoordinator.WaitAsync("mixfiscal:fiscal-entry-xml-manual", cancellationToken);
            monitorActivities.Begin(MixFiscalActivityKey, "Importando XML", "Validando XML manual da nota de entrada.");
            activityStarted = true;
            // The readiness check runs before the file is inspected, so an unconfigured Gestores
            // answers with its own error even when no file was sent.
            var (blocked, readySettings) = await EnsureReadyAsync(settings, cancellationToken);
            if (blocked is not null)
            {
                monitorActivities.Finish(MixFiscalActivityKey, "failed", "Importacao de XML bloqueada pela conexao com o Gestores.");
                activityFinished = true;
                await LogFiscalEntryFailureAsync(
                    settings.Gestores,
                    "Importacao manual de XML bloqueada",
                    "A importacao nao foi iniciada porque a conexao com o Gestores ou o banco de apoio nao esta pronta.",
                    startedAt,
                    cancellationToken);
                return blocked;
            }

            // Null covers a request with no form field named "file"; a zero Length covers an empty
            // upload. Both return 400 and close the activity as failed.
            if (file is null || file.Length == 0)
            {
                monitorActivities.Finish(MixFiscalActivityKey, "failed", "Importacao de XML sem arquivo.");
                activityFinished = true;
                return BadRequest("Selecione um arquivo XML para importar.");
            }

            // Lowercasing first and then comparing ordinally makes the check case-insensitive:
            // "NOTA.XML" becomes "nota.xml" and is accepted.
            var lowerName = file.FileName.ToLowerInvariant();
            if (!lowerName.EndsWith(".xml", StringComparison.Ordinal))
            {
                monitorActivities.Finish(MixFiscalActivityKey, "failed", "Arquivo invalido para importacao de XML.");
                activityFinished = true;
                return BadRequest("Somente arquivos .xml sao aceitos na importacao manual.");
            }

            // The whole file is read into memory as one string; its size is bounded only by the
            // request size limit.
            await using var stream = file.OpenReadStream();
            // The StreamReader uses its default encoding detection, so the service receives text
            // that is already decoded, not raw bytes.
            using var reader = new StreamReader(stream);
            var xmlContent = await reader.ReadToEndAsync(cancellationToken);
            // Whitespace-only content is treated the same as an empty file, even though Length was
            // above zero.
            if (string.IsNullOrWhiteSpace(xmlContent))
            {
                monitorActivities.Finish(MixFiscalActivityKey, "failed", "Importacao de XML vazia.");
                activityFinished = true;
                return BadRequest("O XML selecionado esta vazio.");
            }

            var result = await fiscalEntryService.UploadManualXmlAsync(
                readySettings ?? settings,
                file.FileName,
                xmlContent,
                cancellationToken);

            // The service status is mapped through ResolveManualXmlActivityStatus, so a status
            // that is neither success nor failure shows up as "attention" and not as an error.
            monitorActivities.Finish(
                MixFiscalActivityKey,
                ResolveManualXmlActivityStatus(result.Status),
                $"{result.AccessKey}: {result.Message}");
            activityFinished = true;
            return Ok(result);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or TaskCanceledException or NpgsqlException or JsonException)
        {
            var detail = FormatFiscalEntryError(ex);
            monitorActivities.Finish(MixFiscalActivityKey, "failed", $"Importacao de XML falhou: {detail}");
            activityFinished = true;
            await LogFiscalEntryFailureAsync(
                settings.Gestores,
                "Importacao manual de XML falhou",
                detail,
                startedAt,
                cancellationToken);
            // Validation-type exceptions become 400 with the message; database, JSON and timeout
            // exceptions become 503.
            return ex is InvalidOperationException or ArgumentException
                ? BadRequest(detail)
                : StatusCode(StatusCodes.Status503ServiceUnavailable, detail);
        }
        finally
        {
            if (activityStarted && !activityFinished)
            {
                monitorActivities.Finish(MixFiscalActivityKey, "failed", "Importacao de XML interrompida antes de concluir.");
            }
        }
    }

    /// <summary>
    /// Same validation path as UploadManualXml, but the service both imports and launches the note
    /// in Gestores in one call.
    /// </summary>
    [HttpPost("xml/launch")]
    [Consumes("multipart/form-data")]
    [RequestSizeLimit(MaxManualXmlBytes)]
    public async Task<ActionResult<FiscalEntryLaunchResultDto>> LaunchManualXml([FromForm] IFormFile? file, CancellationToken cancellationToken)
    {
        var startedAt = DateTimeOffset.UtcNow;
        var settings = monitorData.GetSettings();
        var activityStarted = false;
        var activityFinished = false;
        try
        {
            using var communicationLock = await mixFiscalCommunicationCoordinator.WaitAsync("mixfiscal:fiscal-entry-xml-launch", cancellationToken);
            monitorActivities.Begin(MixFiscalActivityKey, "Importando XML", "Validando XML manual da nota de entrada.");
            activityStarted = true;
            var (blocked, readySettings) = await EnsureReadyAsync(settings, cancellationToken);
            if (blocked is not null)
            {
                monitorActivities.Finish(MixFiscalActivityKey, "failed", "Importacao de XML bloqueada pela conexao com o Gestores.");
                activityFinished = true;
                await LogFiscalEntryFailureAsync(
                    settings.Gestores,
                    "Importacao manual de XML bloqueada",
                    "A importacao nao foi iniciada porque a conexao com o Gestores ou o banco de apoio nao esta pronta.",
                    startedAt,
                    cancellationToken);
                return blocked;
            }

            if (file is null || file.Length == 0)
            {
                monitorActivities.Finish(MixFiscalActivityKey, "failed", "Importacao de XML sem arquivo.");
                activityFinished = true;
                return BadRequest("Selecione um arquivo XML para importar.");
            }

            // Same rule as the upload endpoint, written as a direct case-insensitive suffix check.
            if (!file.FileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            {
                monitorActivities.Finish(MixFiscalActivityKey, "failed", "Arquivo invalido para importacao de XML.");
                activityFinished = true;
                return BadRequest("Somente arquivos .xml sao aceitos na importacao manual.");
            }

            await using var stream = file.OpenReadStream();
            using var reader = new StreamReader(stream);
            var xmlContent = await reader.ReadToEndAsync(cancellationToken);
            if (string.IsNullOrWhiteSpace(xmlContent))
            {
                monitorActivities.Finish(MixFiscalActivityKey, "failed", "Importacao de XML vazia.");
                activityFinished = true;
                return BadRequest("O XML selecionado esta vazio.");
            }

            // A result other than "launched" still returns 200; the caller must read result.Status
            // to know whether the launch completed.
            var result = await fiscalEntryService.LaunchManualXmlAsync(
                readySettings ?? settings,
                file.FileName,
                xmlContent,
                cancellationToken);

            // An incomplete launch is recorded as failed even though the response is 200.
            monitorActivities.Finish(
                MixFiscalActivityKey,
                result.Status == "launched" ? "success" : "failed",
                $"{result.DocumentId}: {result.Message}");
            activityFinished = true;
            return Ok(result);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or NpgsqlException or JsonException)
        {
            // This catch does not call Finish, so activityFinished stays false and the finally
            // block closes the activity as failed with its "interrompida" message, not with this
            // detail.
            var detail = FormatFiscalEntryError(ex);
            await LogFiscalEntryFailureAsync(
                settings.Gestores,
                "Lancamento fiscal no Gestores falhou",
                detail,
                startedAt,
                cancellationToken);
            // InvalidOperationException or ArgumentException maps to 400; NpgsqlException or
            // JsonException maps to 503.
            return ex is InvalidOperationException or ArgumentException
                ? BadRequest(detail)
                : StatusCode(StatusCodes.Status503ServiceUnavailable, detail);
        }
        finally
        {
            if (activityStarted && !activityFinished)
            {
                monitorActivities.Finish(MixFiscalActivityKey, "failed", "Importacao de XML interrompida antes de concluir.");
            }
        }
    }

    /// <summary>
    /// Read-only list with no lock and no activity; limit defaults to 100 when the query string
    /// leaves it out.
    /// </summary>
    [HttpGet("documents")]
    public async Task<ActionResult<IReadOnlyList<FiscalEntryDocumentDto>>> GetDocuments(
        [FromQuery] string? status,
        [FromQuery] int limit = 100,
        CancellationToken cancellationToken = default)
    {
        var settings = monitorData.GetSettings();
        // Only the blocked result is used. Merged settings differ from the stored ones only in
        // Branches, so settings.Gestores is the same connection either way.
        var (blocked, _) = await EnsureReadyAsync(settings, cancellationToken);
        if (blocked is not null)
        {
            return blocked;
        }

        // status and limit go to the service unvalidated; null status and any limit value are left
        // for it to interpret.
        var documents = await fiscalEntryService.GetDocumentsAsync(settings.Gestores, status, limit, cancellationToken);
        return Ok(documents);
    }

    [HttpGet("summary")]
    public async Task<ActionResult<FiscalEntrySummaryDto>> GetSummary(CancellationToken cancellationToken = default)
    {
        var settings = monitorData.GetSettings();
        var (blocked, _) = await EnsureReadyAsync(settings, cancellationToken);
        if (blocked is not null)
        {
            return blocked;
        }

        var summary = await fiscalEntryService.GetSummaryAsync(settings.Gestores, cancellationToken);
        return Ok(summary);
    }

    /// <summary>
    /// branchId is optional and passed through as given; filtering on null is up to the service.
    /// </summary>
    [HttpGet("operation-rules")]
    public async Task<ActionResult<IReadOnlyList<FiscalEntryOperationRuleDto>>> GetOperationRules(
        [FromQuery] string? branchId,
        CancellationToken cancellationToken)
    {
        var settings = monitorData.GetSettings();
        var (blocked, _) = await EnsureReadyAsync(settings, cancellationToken);
        if (blocked is not null)
        {
            return blocked;
        }

        var rules = await fiscalEntryService.GetOperationRulesAsync(settings.Gestores, branchId, cancellationToken);
        return Ok(rules);
    }

    /// <summary>
    /// Creates or updates a rule from the request body; the service decides between insert and
    /// update and returns the saved row.
    /// </summary>
    [HttpPut("operation-rules")]
    public async Task<ActionResult<FiscalEntryOperationRuleDto>> UpsertOperationRule(
        [FromBody] FiscalEntryOperationRuleUpsertDto rule,
        CancellationToken cancellationToken)
    {
        var settings = monitorData.GetSettings();
        var (blocked, _) = await EnsureReadyAsync(settings, cancellationToken);
        if (blocked is not null)
        {
            return blocked;
        }

        var saved = await fiscalEntryService.UpsertOperationRuleAsync(settings.Gestores, rule, cancellationToken);
        return Ok(saved);
    }

    /// <summary>
    /// The :long route constraint rejects non-numeric ids with 404 before this action runs; success
    /// returns 204 with no body.
    /// </summary>
    [HttpDelete("operation-rules/{ruleId:long}")]
    public async Task<IActionResult> DeleteOperationRule(long ruleId, CancellationToken cancellationToken)
    {
        var settings = monitorData.GetSettings();
        var (blocked, _) = await EnsureReadyAsync(settings, cancellationToken);
        if (blocked is not null)
        {
            return blocked;
        }

        await fiscalEntryService.DeleteOperationRuleAsync(settings.Gestores, ruleId, cancellationToken);
        return NoContent();
    }

    [HttpGet("operations")]
    public async Task<ActionResult<IReadOnlyList<FiscalEntryOperationOptionDto>>> GetOperations(
        [FromQuery] string? branchId,
        CancellationToken cancellationToken)
    {
        var settings = monitorData.GetSettings();
        var (blocked, _) = await EnsureReadyAsync(settings, cancellationToken);
        if (blocked is not null)
        {
            return blocked;
        }

        var operations = await fiscalEntryService.GetOperationOptionsAsync(settings.Gestores, branchId, cancellationToken);
        return Ok(operations);
    }

    /// <summary>
    /// Each document action below passes the full merged settings, so the service sees the freshly
    /// synced branch list.
    /// </summary>
    [HttpPost("documents/{documentId:long}/retry")]
    public async Task<ActionResult<FiscalEntryDocumentDto>> Retry(long documentId, CancellationToken cancellationToken)
    {
        var settings = monitorData.GetSettings();
        var (blocked, readySettings) = await EnsureReadyAsync(settings, cancellationToken);
        if (blocked is not null)
        {
            return blocked;
        }

        var document = await fiscalEntryService.RetryAsync(readySettings ?? settings, documentId, cancellationToken);
        return Ok(document);
    }

    [HttpPost("documents/{documentId:long}/release")]
    public async Task<ActionResult<FiscalEntryDocumentDto>> Release(long documentId, CancellationToken cancellationToken)
    {
        var settings = monitorData.GetSettings();
        var (blocked, readySettings) = await EnsureReadyAsync(settings, cancellationToken);
        if (blocked is not null)
        {
            return blocked;
        }

        var document = await fiscalEntryService.ReleaseAsync(readySettings ?? settings, documentId, cancellationToken);
        return Ok(document);
    }

    /// <summary>
    /// Returns the service's activation result as-is; this action adds no validation of its own.
    /// </summary>
    [HttpPost("documents/{documentId:long}/activate-products")]
    public async Task<ActionResult<FiscalEntryProductActivationResultDto>> ActivateInactiveProducts(
        long documentId,
        CancellationToken cancellationToken)
    {
        var settings = monitorData.GetSettings();
        var (blocked, readySettings) = await EnsureReadyAsync(settings, cancellationToken);
        if (blocked is not null)
        {
            return blocked;
        }

        var result = await fiscalEntryService.ActivateInactiveProductsAsync(readySettings ?? settings, documentId, cancellationToken);
        return Ok(result);
    }

    [HttpGet("documents/{documentId:long}/pending-product-links")]
    public async Task<ActionResult<IReadOnlyList<FiscalEntryPendingProductLinkDto>>> GetPendingProductLinks(
        long documentId,
        CancellationToken cancellationToken)
    {
        var settings = monitorData.GetSettings();
        var (blocked, readySettings) = await EnsureReadyAsync(settings, cancellationToken);
        if (blocked is not null)
        {
            return blocked;
        }

        var items = await fiscalEntryService.GetPendingProductLinksAsync(readySettings ?? settings, documentId, cancellationToken);
        return Ok(items);
    }

    /// <summary>
    /// limit has no default, so an omitted limit binds as 0 and reaches the service unchanged.
    /// </summary>
    [HttpGet("products")]
    public async Task<ActionResult<IReadOnlyList<FiscalEntryGestoresProductOptionDto>>> SearchProducts(
        [FromQuery] string? branchId,
        [FromQuery] string? query,
        [FromQuery] int limit,
        CancellationToken cancellationToken)
    {
        var settings = monitorData.GetSettings();
        var (blocked, readySettings) = await EnsureReadyAsync(settings, cancellationToken);
        if (blocked is not null)
        {
            return blocked;
        }

        // Only the Gestores connection is needed; the readySettings fallback yields the same value
        // as settings.Gestores.
        var products = await fiscalEntryService.SearchGestoresProductsAsync(
            readySettings?.Gestores ?? settings.Gestores,
            branchId,
            query,
            limit,
            cancellationToken);
        return Ok(products);
    }

    /// <summary>
    /// The body is passed through unchecked; a missing or invalid body is handled by model binding
    /// under ApiController before this action runs.
    /// </summary>
    [HttpPost("documents/{documentId:long}/product-links")]
    public async Task<ActionResult<FiscalEntryProductLinkResultDto>> LinkSupplierProduct(
        long documentId,
        [FromBody] FiscalEntryProductLinkRequestDto request,
        CancellationToken cancellationToken)
    {
        var settings = monitorData.GetSettings();
        var (blocked, readySettings) = await EnsureReadyAsync(settings, cancellationToken);
        if (blocked is not null)
        {
            return blocked;
        }

        var result = await fiscalEntryService.LinkSupplierProductAsync(
            readySettings ?? settings,
            documentId,
            request,
            cancellationToken);
        return Ok(result);
    }

    [HttpGet("documents/{documentId:long}/supplier-fractions")]
    public async Task<ActionResult<IReadOnlyList<FiscalEntrySupplierFractionItemDto>>> GetSupplierFractions(
        long documentId,
        CancellationToken cancellationToken)
    {
        var settings = monitorData.GetSettings();
        var (blocked, readySettings) = await EnsureReadyAsync(settings, cancellationToken);
        if (blocked is not null)
        {
            return blocked;
        }

        var items = await fiscalEntryService.GetSupplierFractionItemsAsync(readySettings ?? settings, documentId, cancellationToken);
        return Ok(items);
    }

    /// <summary>
    /// Reads and updates of supplier fractions are separate endpoints on the same route, told apart
    /// only by HTTP method.
    /// </summary>
    [HttpPost("documents/{documentId:long}/supplier-fractions")]
    public async Task<ActionResult<FiscalEntrySupplierFractionUpdateResultDto>> UpdateSupplierFraction(
        long documentId,
        [FromBody] FiscalEntrySupplierFractionUpdateRequestDto request,
        CancellationToken cancellationToken)
    {
        var settings = monitorData.GetSettings();
        var (blocked, readySettings) = await EnsureReadyAsync(settings, cancellationToken);
        if (blocked is not null)
        {
            return blocked;
        }

        var result = await fiscalEntryService.UpdateSupplierFractionAsync(
            readySettings ?? settings,
            documentId,
            request,
            cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// Removal needs only the Gestores connection and returns 204 when it succeeds.
    /// </summary>
    [HttpDelete("documents/{documentId:long}")]
    public async Task<IActionResult> Remove(long documentId, CancellationToken cancellationToken)
    {
        var settings = monitorData.GetSettings();
        var (blocked, readySettings) = await EnsureReadyAsync(settings, cancellationToken);
        if (blocked is not null)
        {
            return blocked;
        }

        await fiscalEntryService.RemoveAsync(readySettings?.Gestores ?? settings.Gestores, documentId, cancellationToken);
        return NoContent();
    }

    /// <summary>
    /// Builds the launch plan through the service and returns it; no lock is taken and no activity
    /// is recorded.
    /// </summary>
    [HttpGet("documents/{documentId:long}/launch-plan")]
    public async Task<ActionResult<FiscalEntryLaunchPlanDto>> BuildLaunchPlan(long documentId, CancellationToken cancellationToken)
    {
        var settings = monitorData.GetSettings();
        var (blocked, readySettings) = await EnsureReadyAsync(settings, cancellationToken);
        if (blocked is not null)
        {
            return blocked;
        }

        var plan = await fiscalEntryService.BuildLaunchPlanAsync(readySettings ?? settings, documentId, cancellationToken);
        return Ok(plan);
    }

    /// <summary>
    /// Launches a stored document in Gestores; unlike the MixFiscal endpoints, it records no
    /// activity and checks readiness before taking the lock.
    /// </summary>
    [HttpPost("documents/{documentId:long}/launch")]
    public async Task<ActionResult<FiscalEntryLaunchResultDto>> Launch(long documentId, CancellationToken cancellationToken)
    {
        var startedAt = DateTimeOffset.UtcNow;
        var settings = monitorData.GetSettings();
        try
        {
            // A blocked result returns before the lock wait, so requests that are not ready never
            // queue behind a running launch.
            var (blocked, readySettings) = await EnsureReadyAsync(settings, cancellationToken);
            if (blocked is not null)
            {
                return blocked;
            }

            // Held until the action returns, which serializes launches that share this key for the
            // whole LaunchAsync call.
            using var communicationLock = await mixFiscalCommunicationCoordinator.WaitAsync(
                "gestores:fiscal-entry-launch",
                cancellationToken);
            var result = await fiscalEntryService.LaunchAsync(readySettings ?? settings, documentId, cancellationToken);
            return Ok(result);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or NpgsqlException or JsonException)
        {
            var detail = FormatFiscalEntryError(ex);
            await LogFiscalEntryFailureAsync(
                settings.Gestores,
                "Lancamento fiscal no Gestores falhou",
                detail,
                startedAt,
                cancellationToken);
            return ex is InvalidOperationException or ArgumentException
                ? BadRequest(detail)
                : StatusCode(StatusCodes.Status503ServiceUnavailable, detail);
        }
    }

    /// <summary>
    /// Returns (error, null) when blocked, and otherwise (null, settings to use). When Gestores
    /// reports at least one branch it also replaces the stored branches and saves merged settings,
    /// so every ready request writes settings.
    /// </summary>
    private async Task<(ActionResult? Blocked, IntegrationSettingsDto? ReadySettings)> EnsureReadyAsync(
        IntegrationSettingsDto settings,
        CancellationToken cancellationToken)
    {
        // Fails fast with 400 when the connection is not configured, skipping the bootstrap call
        // entirely.
        if (!IsGestoresConfigured(settings.Gestores))
        {
            return (BadRequest("Configure a conexao com o Gestores antes de usar a Escrituracao Fiscal."), null);
        }

        var status = await gestoresBootstrap.ValidateAndEnsureAsync(settings.Gestores, cancellationToken);
        // The whole status object goes back as the 400 body, so the client can see which of the
        // two checks failed.
        if (!status.GestoresConnected || !status.SupportDatabaseReady)
        {
            return (BadRequest(status), null);
        }

        // With no branches reported, stored branches and settings are left as they are, so a
        // status with no branches cannot wipe the saved branch setup.
        if (status.Branches.Count == 0)
        {
            return (null, settings);
        }

        // Branches are replaced before settings are saved; both writes happen on every ready call
        // that returns branches, including read-only endpoints.
        monitorData.ReplaceBranches(status.Branches);
        var mergedSettings = settings with
        {
            Branches = BuildBranchSettings(status.Branches, settings.Branches),
        };
        monitorData.SaveSettings(mergedSettings);
        return (null, mergedSettings);
    }

    /// <summary>
    /// Rebuilds branch settings from the reported branches: identity and address fields come from
    /// Gestores, per-branch choices come from the saved entry with the same BranchId. Saved
    /// branches that Gestores no longer reports are dropped.
    /// </summary>
    private static IReadOnlyList<BranchIntegrationSettingsDto> BuildBranchSettings(
        IReadOnlyList<BranchMonitorDto> branches,
        IReadOnlyList<BranchIntegrationSettingsDto> savedBranches)
    {
        return branches
            .Select(branch =>
            {
                // Only the first saved entry with a matching id is used; with no match, saved is
                // null and the defaults below apply.
                var saved = savedBranches.FirstOrDefault(item => item.BranchId == branch.Id);
                // A branch with no saved entry comes out disabled, with an empty token alias,
                // environment "producao" and empty test token. The eighth value is always an empty
                // string, whatever was saved.
                return new BranchIntegrationSettingsDto(
                    branch.Id,
                    branch.Name,
                    branch.Cnpj,
                    branch.Uf,
                    saved?.TokenAlias ?? string.Empty,
                    saved?.Enabled ?? false,
                    saved?.Environment ?? "producao",
                    string.Empty,
                    saved?.TestToken ?? string.Empty,
                    branch.SquareMeters,
                    branch.CodMunicipio,
                    FiscalScenarioConfiguration.ResolveTaxRegime(saved?.RegimeTributario, branch.RegimeTributario),
                    branch.Perfil,
                    branch.TipoAtividade,
                    branch.InscricaoEstadual,
                    branch.Logradouro,
                    branch.Numero,
                    branch.Bairro,
                    FiscalScenarioConfiguration.NormalizeEntryOrigin(saved?.DefaultEntryOrigin),
                    FiscalScenarioConfiguration.NormalizeOutputCode(saved?.DefaultOutputCode));
            })
            .ToList();
    }

    private static bool IsGestoresConfigured(GestoresConnectionSettingsDto settings) =>
        GestoresConnectionXmlSettings.IsConfigured(settings);

    /// <summary>
    /// Records a failed communication event; the returned task must be awaited by the caller, as
    /// every catch and blocked path here does.
    /// </summary>
    private Task LogFiscalEntryFailureAsync(
        GestoresConnectionSettingsDto settings,
        string title,
        string detail,
        DateTimeOffset startedAt,
        CancellationToken cancellationToken)
    {
        return communicationEvents.LogAsync(
            settings,
            new CommunicationEventCreateDto(
                "MixFiscal Escrituracao",
                "MixFiscal -> Monitor",
                "failed",
                title,
                detail,
                null,
                null,
                (int)Math.Max(0, (DateTimeOffset.UtcNow - startedAt).TotalMilliseconds),
                null),
            cancellationToken);
    }

    /// <summary>
    /// Turns an exception into the text used for the activity, the event log and the response body.
    /// </summary>
    private static string FormatFiscalEntryError(Exception ex)
    {
        return ex switch
        {
            TaskCanceledException => "Tempo limite atingido ao consultar notas classificadas na MixFiscal.",
            HttpRequestException httpEx when httpEx.StatusCode is not null =>
                $"Falha HTTP {(int)httpEx.StatusCode.Value} ao consultar notas classificadas na MixFiscal: {httpEx.Message}",
            _ => ex.Message,
        };
    }

    /// <summary>
    /// Maps a manual-import result status to an activity status: "launched" becomes "success";
    /// "success" and "failed" pass through in their original casing ("Failed" stays "Failed"); any
    /// other value, such as "pending", becomes "attention".
    /// </summary>
    private static string ResolveManualXmlActivityStatus(string status)
    {
        if (status.Equals("launched", StringComparison.OrdinalIgnoreCase))
        {
            return "success";
        }

        return status.Equals("success", StringComparison.OrdinalIgnoreCase) ||
               status.Equals("failed", StringComparison.OrdinalIgnoreCase)
            ? status
            : "attention";
    }
}
