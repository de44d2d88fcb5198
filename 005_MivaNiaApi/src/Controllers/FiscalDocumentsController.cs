/*
 * Exposes HTTP endpoints for monitoring fiscal documents: listing them, consulting a branch,
 * manifesting, downloading the XML or DANFE, viewing details, and sending a selection to fiscal
 * entry. Every endpoint first calls EnsureReadyAsync, which checks the Gestores connection and
 * support database and returns the settings that are then passed to the monitor or entry services.
 * Each endpoint turns a fixed set of service exceptions into a 400, 404 or 503 response with the
 * exception message. The batch fiscal-entry action holds a coordinator lease for its whole loop.
 * It processes each deduplicated document on its own, so one failure does not stop the others, and
 * then sums the per-item results into one overall status.
 */
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Xml;
using MivaNia.Api.Models;
using MivaNia.Api.Services;
using Microsoft.AspNetCore.Mvc;
using Npgsql;

namespace MivaNia.Api.Controllers;

[ApiController]
[Route("api/monitor/fiscal-documents")]
public sealed class FiscalDocumentsController : ControllerBase
{
    /// <summary>
    /// Injected services, assigned once in the constructor. The coordinator hands out a disposable
    /// lease per target name, which serialises communication with that target.
    /// </summary>
    private readonly IMonitorDataService _monitorData;
    private readonly IGestoresBootstrapService _gestoresBootstrap;
    private readonly IFiscalDocumentMonitorService _fiscalDocuments;
    private readonly IFiscalEntryService _fiscalEntryService;
    private readonly IMixFiscalCommunicationCoordinator _communicationCoordinator;

    public FiscalDocumentsController(
        IMonitorDataService monitorData,
        IGestoresBootstrapService gestoresBootstrap,
        IFiscalDocumentMonitorService fiscalDocuments,
        IFiscalEntryService fiscalEntryService,
        IMixFiscalCommunicationCoordinator communicationCoordinator)
    {
        _monitorData = monitorData;
        _gestoresBootstrap = gestoresBootstrap;
        _fiscalDocuments = fiscalDocuments;
        _fiscalEntryService = fiscalEntryService;
        _communicationCoordinator = communicationCoordinator;
    }

    /// <summary>
    /// Returns one page of the document overview. All filters pass through unchanged to the monitor
    /// service inside a FiscalDocumentQueryDto, so any range or format checks on them happen in
    /// that service.
    /// </summary>
    [HttpGet("overview")]
    public async Task<ActionResult<FiscalDocumentOverviewDto>> GetOverview(
        CancellationToken cancellationToken,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50,
        [FromQuery] string? branchId = null,
        [FromQuery] string? manifestationStatus = null,
        [FromQuery] string? fileStatus = null,
        [FromQuery] string? accessKey = null,
        [FromQuery] string? issuer = null,
        [FromQuery] string? series = null,
        [FromQuery] string? number = null,
        [FromQuery] string? fiscalEntryStatus = null,
        [FromQuery] bool hideParticipantEntryDocuments = true,
        [FromQuery] bool hideEventFiles = true,
        [FromQuery] string? documentModel = null,
        [FromQuery] bool hideSefazSummaries = true,
        [FromQuery] string? periodBasis = null,
        [FromQuery] DateOnly? periodStart = null,
        [FromQuery] DateOnly? periodEnd = null)
    {
        // The settings are non-null whenever no failure result is returned, which makes the
        // null-forgiving settings! below hold.
        var (readinessFailure, settings) = await EnsureReadyAsync(cancellationToken);
        if (readinessFailure is not null)
        {
            return readinessFailure;
        }

        try
        {
            var result = await _fiscalDocuments.GetOverviewAsync(
                settings!,
                new FiscalDocumentQueryDto(
                    page,
                    pageSize,
                    branchId,
                    manifestationStatus,
                    fileStatus,
                    accessKey,
                    issuer,
                    series,
                    number,
                    fiscalEntryStatus,
                    hideParticipantEntryDocuments,
                    hideEventFiles,
                    documentModel,
                    hideSefazSummaries,
                    periodBasis,
                    periodStart,
                    periodEnd),
                cancellationToken);
            return Ok(result);
        }
        catch (ArgumentException exception)
        {
            // Only in this endpoint does an ArgumentException become a 400. It is treated as a bad
            // filter value, while the endpoints below report it as 503 or 404.
            return BadRequest(exception.Message);
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or
            HttpRequestException or
            TaskCanceledException or
            NpgsqlException or
            JsonException)
        {
            // Connection, HTTP, timeout, database and JSON errors are reported as service
            // unavailable rather than as client errors.
            return StatusCode(StatusCodes.Status503ServiceUnavailable, exception.Message);
        }
    }

    /// <summary>
    /// Starts a consultation for one branch. Every listed exception, including ArgumentException,
    /// maps to 503.
    /// </summary>
    [HttpPost("branches/{branchId}/consult")]
    public async Task<ActionResult<FiscalDocumentConsultResultDto>> ConsultBranch(
        string branchId,
        CancellationToken cancellationToken)
    {
        var (readinessFailure, settings) = await EnsureReadyAsync(cancellationToken);
        if (readinessFailure is not null)
        {
            return readinessFailure;
        }

        try
        {
            var result = await _fiscalDocuments.ConsultBranchAsync(settings!, branchId, cancellationToken);
            return Ok(result);
        }
        catch (Exception exception) when (
            exception is ArgumentException or
            InvalidOperationException or
            HttpRequestException or
            TaskCanceledException or
            NpgsqlException or
            JsonException)
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable, exception.Message);
        }
    }

    /// <summary>
    /// Sends a manifestation for one document of a branch, using the body as given. Failures map to
    /// 503 in the same way as the consult endpoint.
    /// </summary>
    [HttpPost("branches/{branchId}/documents/{accessKey}/manifest")]
    public async Task<ActionResult<FiscalDocumentManifestResultDto>> Manifest(
        string branchId,
        string accessKey,
        [FromBody] FiscalDocumentManifestRequestDto request,
        CancellationToken cancellationToken)
    {
        var (readinessFailure, settings) = await EnsureReadyAsync(cancellationToken);
        if (readinessFailure is not null)
        {
            return readinessFailure;
        }

        try
        {
            var result = await _fiscalDocuments.ManifestAsync(settings!, branchId, accessKey, request, cancellationToken);
            return Ok(result);
        }
        catch (Exception exception) when (
            exception is ArgumentException or
            InvalidOperationException or
            HttpRequestException or
            TaskCanceledException or
            NpgsqlException or
            JsonException)
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable, exception.Message);
        }
    }

    /// <summary>
    /// Streams the stored XML as a file download, using the content type and file name supplied by
    /// the service.
    /// </summary>
    [HttpGet("branches/{branchId}/documents/{accessKey}/xml")]
    public async Task<IActionResult> DownloadXml(
        string branchId,
        string accessKey,
        CancellationToken cancellationToken)
    {
        var (readinessFailure, settings) = await EnsureReadyAsync(cancellationToken);
        if (readinessFailure is not null)
        {
            return readinessFailure;
        }

        try
        {
            var file = await _fiscalDocuments.GetXmlAsync(settings!, branchId, accessKey, cancellationToken);
            return File(file.Content, file.ContentType, file.FileName);
        }
        catch (Exception exception) when (
            exception is ArgumentException or
            InvalidOperationException or
            NpgsqlException)
        {
            // These lookup failures are reported as 404 rather than 503. No HTTP or timeout
            // exceptions are caught here, so those propagate out of the action.
            return StatusCode(StatusCodes.Status404NotFound, exception.Message);
        }
    }

    /// <summary>
    /// Returns parsed document details. XmlException is caught here as well, so a stored XML that
    /// cannot be read shows up as not found.
    /// </summary>
    [HttpGet("branches/{branchId}/documents/{accessKey}/details")]
    public async Task<ActionResult<FiscalDocumentDetailsDto>> GetDetails(
        string branchId,
        string accessKey,
        CancellationToken cancellationToken)
    {
        var (readinessFailure, settings) = await EnsureReadyAsync(cancellationToken);
        if (readinessFailure is not null)
        {
            return readinessFailure;
        }

        try
        {
            var result = await _fiscalDocuments.GetDetailsAsync(settings!, branchId, accessKey, cancellationToken);
            return Ok(result);
        }
        catch (Exception exception) when (
            exception is ArgumentException or
            InvalidOperationException or
            NpgsqlException or
            XmlException)
        {
            return StatusCode(StatusCodes.Status404NotFound, exception.Message);
        }
    }

    /// <summary>
    /// Returns the DANFE file produced by the service. Its HTTP and timeout failures map to 503,
    /// unlike the XML download.
    /// </summary>
    [HttpGet("branches/{branchId}/documents/{accessKey}/danfe")]
    public async Task<IActionResult> DownloadDanfe(
        string branchId,
        string accessKey,
        CancellationToken cancellationToken)
    {
        var (readinessFailure, settings) = await EnsureReadyAsync(cancellationToken);
        if (readinessFailure is not null)
        {
            return readinessFailure;
        }

        try
        {
            var file = await _fiscalDocuments.GetDanfeAsync(settings!, branchId, accessKey, cancellationToken);
            return File(file.Content, file.ContentType, file.FileName);
        }
        catch (Exception exception) when (
            exception is ArgumentException or
            InvalidOperationException or
            HttpRequestException or
            TaskCanceledException or
            NpgsqlException)
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable, exception.Message);
        }
    }

    /// <summary>
    /// Sends the selected documents either to fiscal entry (upload) or straight to a launch in
    /// Gestores, and returns one result item per unique branch and access-key pair along with
    /// summary counts.
    /// </summary>
    [HttpPost("documents/actions/fiscal-entry")]
    public async Task<ActionResult<FiscalDocumentFiscalEntryActionResultDto>> SendSelectedToFiscalEntry(
        [FromBody] FiscalDocumentFiscalEntryActionRequestDto request,
        CancellationToken cancellationToken)
    {
        var (readinessFailure, settings) = await EnsureReadyAsync(cancellationToken);
        if (readinessFailure is not null)
        {
            return readinessFailure;
        }

        // An unknown or missing action is rejected before any lease is taken or any document is
        // read.
        var action = NormalizeAction(request.Action);
        if (action is null)
        {
            return BadRequest("Acao invalida. Use send_to_fiscal_entry ou launch_in_gestores.");
        }

        if (request.Documents.Count == 0)
        {
            return BadRequest("Selecione ao menos uma nota fiscal.");
        }

        // The target name picks which coordinator lease to wait for. Launches and uploads
        // therefore queue separately, and concurrent requests of the same kind wait on one
        // another.
        var targetName = action == "launch_in_gestores"
            ? "gestores:fiscal-entry-launch"
            : "mixfiscal:fiscal-entry";

        try
        {
            // The lease is held until the whole batch is done and is released when the using scope
            // ends, even if an exception escapes.
            using var communicationLease = await _communicationCoordinator.WaitAsync(targetName, cancellationToken);

            var items = new List<FiscalDocumentFiscalEntryActionItemDto>();

            // Duplicates are found by the trimmed branch plus the digits of the key, and
            // DistinctBy keeps the first one. For example, keys "3519 01..." and "351901..." in
            // the same branch count as one document.
            foreach (var selected in request.Documents
                         .DistinctBy(item => $"{item.BranchId?.Trim()}|{OnlyDigits(item.AccessKey)}"))
            {
                var branchId = selected.BranchId?.Trim() ?? string.Empty;
                var accessKey = OnlyDigits(selected.AccessKey);

                // A key must have exactly 44 digits after stripping. A bad entry is recorded as
                // failed without calling any service.
                if (string.IsNullOrWhiteSpace(branchId) || accessKey.Length != 44)
                {
                    items.Add(new FiscalDocumentFiscalEntryActionItemDto(
                        branchId,
                        accessKey,
                        "failed",
                        "Selecao invalida para documento fiscal."));
                    continue;
                }

                try
                {
                    // Bytes are decoded as UTF-8 before parsing. A malformed document makes
                    // XDocument.Parse throw XmlException, which the per-item catch turns into a
                    // failed item.
                    var file = await _fiscalDocuments.GetXmlAsync(settings!, branchId, accessKey, cancellationToken);
                    var xml = Encoding.UTF8.GetString(file.Content);
                    var validation = ValidateFiscalEntryDocument(xml, accessKey);

                    if (!validation.isValid)
                    {
                        items.Add(new FiscalDocumentFiscalEntryActionItemDto(
                            branchId,
                            accessKey,
                            "failed",
                            validation.reason));
                        continue;
                    }

                    // The file name is built from the normalised 44-digit key, not from the
                    // caller's raw input.
                    var fileName = $"nfe-{accessKey}.xml";
                    if (action == "launch_in_gestores")
                    {
                        var launch = await _fiscalEntryService.LaunchManualXmlAsync(
                            settings!,
                            fileName,
                            xml,
                            cancellationToken);
                        var itemStatus = launch.Status;
                        var itemMessage = launch.Message;
                        var gestoresEntryId = launch.GestoresEntryId;

                        // The document is marked as written in the monitor only when the launch
                        // reports success or launched and also returns an entry id.
                        if (gestoresEntryId.HasValue &&
                            (string.Equals(itemStatus, "success", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(itemStatus, "launched", StringComparison.OrdinalIgnoreCase)))
                        {
                            try
                            {
                                await _fiscalDocuments.MarkFiscalEntryWrittenAsync(
                                    settings!.Gestores,
                                    branchId,
                                    accessKey,
                                    gestoresEntryId,
                                    cancellationToken);
                            }
                            catch (NpgsqlException)
                            {
                                // The launch itself succeeded, so a database failure while marking
                                // is reported as attention, not failed. The document and entry ids
                                // are kept so the entry can be traced.
                                items.Add(new FiscalDocumentFiscalEntryActionItemDto(
                                    branchId,
                                    accessKey,
                                    "attention",
                                    "Lancamento concluido no Gestores, mas nao foi possivel confirmar a marcacao no MD-e.",
                                    launch.DocumentId,
                                    gestoresEntryId));
                                continue;
                            }
                        }
                        else
                        {
                            // When the launch did not clearly succeed, the monitor checks whether
                            // Gestores already has an entry for this document. If one is found,
                            // the outcome becomes launched with that id, for example when the note
                            // was entered earlier.
                            var reconciledEntryId = await _fiscalDocuments.RefreshFiscalEntryWrittenAsync(
                                settings!.Gestores,
                                branchId,
                                accessKey,
                                cancellationToken);
                            if (reconciledEntryId.HasValue)
                            {
                                itemStatus = "launched";
                                itemMessage = $"Nota fiscal ja escriturada no Gestores. ID da entrada: {reconciledEntryId.Value}.";
                                gestoresEntryId = reconciledEntryId.Value;
                            }
                        }

                        items.Add(new FiscalDocumentFiscalEntryActionItemDto(
                            branchId,
                            accessKey,
                            itemStatus,
                            itemMessage,
                            launch.DocumentId,
                            gestoresEntryId));
                        continue;
                    }

                    // In the upload path the service's status and message are copied as they are.
                    // Any status other than success, launched or failed is later counted as
                    // attention.
                    var result = await _fiscalEntryService.UploadManualXmlAsync(
                        settings!,
                        fileName,
                        xml,
                        cancellationToken);

                    items.Add(new FiscalDocumentFiscalEntryActionItemDto(
                        branchId,
                        accessKey,
                        result.Status,
                        result.Message));
                }
                catch (Exception exception) when (
                    exception is ArgumentException or
                    InvalidOperationException or
                    HttpRequestException or
                    TaskCanceledException or
                    NpgsqlException or
                    JsonException or
                    XmlException)
                {
                    // In the launch path a failed call may still have left an entry in Gestores.
                    // Reconciling before reporting a failure avoids showing a document as failed
                    // when it is already entered.
                    if (action == "launch_in_gestores")
                    {
                        long? reconciledEntryId = null;
                        try
                        {
                            // Only InvalidOperationException and NpgsqlException from this check
                            // are swallowed. Any other exception leaves the loop, and if it is an
                            // OperationCanceledException the outer catch returns 503.
                            reconciledEntryId = await _fiscalDocuments.RefreshFiscalEntryWrittenAsync(
                                settings!.Gestores,
                                branchId,
                                accessKey,
                                cancellationToken);
                        }
                        catch (Exception checkException) when (
                            checkException is InvalidOperationException or NpgsqlException)
                        {
                            reconciledEntryId = null;
                        }

                        if (reconciledEntryId.HasValue)
                        {
                            items.Add(new FiscalDocumentFiscalEntryActionItemDto(
                                branchId,
                                accessKey,
                                "launched",
                                $"Nota fiscal ja escriturada no Gestores. ID da entrada: {reconciledEntryId.Value}.",
                                GestoresEntryId: reconciledEntryId));
                            continue;
                        }
                    }

                    // The item fails with the original exception's message, not with any message
                    // from the reconciliation attempt.
                    items.Add(new FiscalDocumentFiscalEntryActionItemDto(
                        branchId,
                        accessKey,
                        "failed",
                        exception.Message));
                }
            }

            // Each item falls into exactly one of three buckets: failed, ok (success or launched),
            // or attention (everything else). The three counts always add up to items.Count.
            var failed = items.Count(item => string.Equals(item.Status, "failed", StringComparison.OrdinalIgnoreCase));
            var ok = items.Count(item => string.Equals(item.Status, "success", StringComparison.OrdinalIgnoreCase) ||
                                         string.Equals(item.Status, "launched", StringComparison.OrdinalIgnoreCase));
            var attention = items.Count - failed - ok;
            // All ok gives success. Any mix that holds at least one ok or attention item gives
            // attention, and all failed gives failed. For example, 2 ok and 1 failed gives
            // failed=1 and ok=2, so the result is attention.
            var status = failed == 0 && attention == 0 ? "success" : ok > 0 || attention > 0 ? "attention" : "failed";
            var actionLabel = action == "launch_in_gestores" ? "lancamento no Gestores" : "envio para escrituracao";

            // The requested count is the raw input size before deduplication. Three entries with
            // one duplicate report 3 requested and 2 processed.
            return Ok(new FiscalDocumentFiscalEntryActionResultDto(
                status,
                $"{items.Count} nota(s) processada(s) no {actionLabel}: {ok} ok, {attention} atencao, {failed} falha(s).",
                request.Documents.Count,
                items.Count,
                ok,
                attention,
                failed,
                items));
        }
        catch (OperationCanceledException exception)
        {
            // This catches cancellation that escapes the per-item handling, such as while waiting
            // for the lease, and reports it as unavailable. A TaskCanceledException inside an item
            // is caught there instead and becomes a failed item.
            return StatusCode(StatusCodes.Status503ServiceUnavailable, exception.Message);
        }
    }

    /// <summary>
    /// Loads the settings, validates and prepares the Gestores side, and returns either a failure
    /// result or the settings to use, never both.
    /// </summary>
    private async Task<(ActionResult? Failure, IntegrationSettingsDto? Settings)> EnsureReadyAsync(
        CancellationToken cancellationToken)
    {
        var settings = _monitorData.GetSettings();
        var readiness = await _gestoresBootstrap.ValidateAndEnsureAsync(settings.Gestores, cancellationToken);
        if (!readiness.GestoresConnected || !readiness.SupportDatabaseReady)
        {
            // The whole readiness object goes back in the 400 body so the caller can see which
            // check failed.
            return (BadRequest(readiness), null);
        }

        // If no branches are configured, the branches reported by Gestores are used for this
        // request only. Each gets empty strings, false and fixed literals for the fields that
        // readiness does not supply.
        if (settings.Branches.Count == 0)
        {
            settings = settings with
            {
                Branches = readiness.Branches
                    .Select(branch => new BranchIntegrationSettingsDto(
                        branch.Id,
                        branch.Name,
                        branch.Cnpj,
                        branch.Uf,
                        string.Empty,
                        false,
                        "producao",
                        string.Empty,
                        string.Empty,
                        branch.SquareMeters,
                        branch.CodMunicipio,
                        branch.RegimeTributario,
                        branch.Perfil,
                        branch.TipoAtividade,
                        branch.InscricaoEstadual,
                        branch.Logradouro,
                        branch.Numero,
                        branch.Bairro,
                        "ED",
                        "SNC"))
                    .ToArray()
            };
        }

        return (null, settings);
    }

    /// <summary>
    /// Trims and lowercases the action, then maps three aliases onto each canonical name. For
    /// example, " Launch " becomes launch_in_gestores, while null or anything else becomes null.
    /// </summary>
    private static string? NormalizeAction(string? action)
    {
        return action?.Trim().ToLowerInvariant() switch
        {
            "send_to_fiscal_entry" or "send" or "escrituracao" => "send_to_fiscal_entry",
            "launch_in_gestores" or "launch" or "gestores" => "launch_in_gestores",
            _ => null
        };
    }

    /// <summary>
    /// Keeps ASCII digits only. Null, empty or whitespace input gives an empty string, and " 12-34
    /// " gives "1234".
    /// </summary>
    private static string OnlyDigits(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : new string(value.Where(char.IsAsciiDigit).ToArray());
    }

    /// <summary>
    /// Decides whether an XML may go to fiscal entry and returns a reason when it may not.
    /// Malformed XML is not caught here, so the XmlException reaches the caller.
    /// </summary>
    private static (bool isValid, string reason) ValidateFiscalEntryDocument(string xml, string accessKey)
    {
        var document = System.Xml.Linq.XDocument.Parse(xml);
        var rootName = document.Root?.Name.LocalName ?? string.Empty;

        // A root local name containing "Evento" in any casing (for example procEventoNFe) marks an
        // event file. It is rejected before the model is checked.
        if (rootName.Contains("Evento", StringComparison.OrdinalIgnoreCase))
        {
            return (
                false,
                "Este arquivo e um evento da NF-e e nao deve ser enviado para escrituracao no Gestores. Envie apenas XML de NF-e modelo 55.");
        }

        // The first element named "mod" found anywhere in the document is used, whatever its
        // namespace.
        var model = document.Descendants()
            .FirstOrDefault(element => element.Name.LocalName == "mod")?.Value?.Trim();
        // If there is no usable mod element, the model is read from the access key instead. An
        // empty result there also leads to rejection.
        model = string.IsNullOrWhiteSpace(model)
            ? ModelFromAccessKey(accessKey)
            : model;

        // Only the exact string "55" passes, with ordinal comparison. When no model is found, the
        // message says "nao identificado".
        if (!string.Equals(model, "55", StringComparison.Ordinal))
        {
            var label = string.IsNullOrWhiteSpace(model) ? "nao identificado" : model;
            return (
                false,
                $"Somente NF-e modelo 55 pode ser enviada para escrituracao/lancamento no Gestores. Modelo detectado: {label}.");
        }

        return (true, string.Empty);
    }

    /// <summary>
    /// Returns the two digits at positions 20 and 21 of a 44-digit key. Any other length gives an
    /// empty string, which the validator then rejects.
    /// </summary>
    private static string ModelFromAccessKey(string accessKey)
    {
        var digits = OnlyDigits(accessKey);
        return digits.Length == 44
            ? digits.Substring(20, 2)
            : string.Empty;
    }
}
