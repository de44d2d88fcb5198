/*
 * Serves the product-monitor HTTP routes: lookup batch status, the Rever descrição summary and
 * reports, the product list, the tax dashboard, filter options, the LC 224 and application-issue
 * reports, send preferences, audit logs, tax details, images and return topics. Most actions read
 * the Gestores connection settings from _monitorData on each request and hand them to a service,
 * then turn known exceptions into status codes. InvalidOperationException and Npgsql errors become
 * 503, while ArgumentException becomes 400 in some actions and 503 in others. The batch lookup and
 * the acknowledgement route have no exception handling.
 */
using MivaNia.Api.Models;
using MivaNia.Api.Services;
using Microsoft.AspNetCore.Mvc;

namespace MivaNia.Api.Controllers;

public sealed partial class MonitorController : ControllerBase
{
    /// <summary>
    /// Looks the id up in ProductLookupJobs. An id that is not there gives 404 with a message;
    /// otherwise the stored batch is returned as it is.
    /// </summary>
    [HttpGet("products/consult-selected/{id:guid}")]
    public ActionResult<ProductLookupBatchDto> GetProductLookupBatch(Guid id) => ProductLookupJobs.TryGetValue(id, out var job) ? Ok(job) : NotFound("Consulta não disponível. Confira o estado dos produtos antes de iniciar outra.");

    /// <summary>
    /// Merges three sources into one response: the review snapshot from _reviewSnapshots, the
    /// configured branch list, and a per-branch tax status keyed by branch id.
    /// </summary>
    [HttpGet("review-description/summary")]
    public async Task<ActionResult<MixFiscalReviewDescriptionSummaryDto>> GetReviewDescriptionSummary([FromQuery] string? branchCnpj, CancellationToken cancellationToken)
    {
        try
        {
            var normalizedCnpj = new string((branchCnpj ?? "").Where(char.IsDigit).ToArray());
            // An empty or whitespace branchCnpj means all branches. Anything else must reduce to
            // exactly 14 digits once punctuation is stripped, so "12.345.678/0001-90" passes and a
            // 13-digit value is rejected.
            if (!string.IsNullOrWhiteSpace(branchCnpj) && normalizedCnpj.Length != 14) return BadRequest("CNPJ da filial inválido.");
            // The snapshot query gets branchCnpj as received, not the digits-only form. The branch
            // filtering below works on digits, so the two filters can disagree on punctuated
            // input.
            var snapshot = await _reviewSnapshots.GetSummaryAsync(_monitorData.GetSettings().Gestores, branchCnpj, cancellationToken);
            // Tax status is looked up by branch id with GetValueOrDefault, so a branch missing
            // from it gets the default value instead of an exception.
            var tax = await ReadTaxStatusAsync(cancellationToken);
            // Configured branches whose own CNPJ does not reduce to 14 digits are dropped. The
            // remaining ones are matched digit to digit against the filter.
            var branches = _monitorData.GetBranches().Where(branch => new string(branch.Cnpj.Where(char.IsDigit).ToArray()).Length == 14 && (normalizedCnpj.Length == 0 || new string(branch.Cnpj.Where(char.IsDigit).ToArray()) == normalizedCnpj)).Select(branch =>
            {
                // A configured branch absent from the snapshot still appears, with 0 pending items
                // and no last completion. Snapshot branches that are not configured are never
                // returned.
                var loaded = snapshot.Branches.FirstOrDefault(item => item.BranchId == branch.Id);
                // The CNPJ in the response is the digits-only form, not the punctuated value from
                // the branch configuration.
                return new MixFiscalReviewDescriptionBranchDto(branch.Id, branch.Name, new string(branch.Cnpj.Where(char.IsDigit).ToArray()), loaded?.PendingItems ?? 0, loaded?.LastCompletedAt, tax.GetValueOrDefault(branch.Id));
            }).ToArray();
            // The `with` expression keeps every other snapshot field and swaps only the branch
            // list for the one built here.
            return Ok(snapshot with { Branches = branches });
        }
        catch (Exception exception) when (exception is InvalidOperationException or Npgsql.NpgsqlException) { return StatusCode(StatusCodes.Status503ServiceUnavailable, "Nao foi possivel consultar a fila atual de Rever descricao."); }
    }

    /// <summary>
    /// reportKind comes after cancellationToken because it carries a default value. Each of the two
    /// report kinds takes its own path and data source.
    /// </summary>
    [HttpGet("review-description/report")]
    public async Task<IActionResult> GetReviewDescriptionReport([FromQuery] string? branchCnpj, CancellationToken cancellationToken, [FromQuery] string reportKind = "review_description")
    {
        try
        {
            // reportKind defaults to "review_description". Only that value and "divergences" are
            // accepted, compared case-sensitively.
            if (reportKind != "review_description" && reportKind != "divergences")
                return BadRequest("Tipo de relatório inválido.");
            // Divergences come from the product monitor's application-issues report, not from the
            // review snapshot service used by the default kind.
            if (reportKind == "divergences")
            {
                // Unlike the summary, the branch CNPJ is mandatory here. A null or empty value
                // reduces to 0 digits and ends in 400.
                var cnpj = new string((branchCnpj ?? "").Where(char.IsDigit).ToArray());
                if (cnpj.Length != 14)
                    return BadRequest("Informe o CNPJ da filial para o relatório de divergências.");
                // Matching is by digits only. No match, or two configured branches sharing one
                // CNPJ, ends in 404, because the report takes a single branch id.
                var branch = _monitorData.GetBranches().Where(b => new string(b.Cnpj.Where(char.IsDigit).ToArray()) == cnpj).ToArray();
                if (branch.Length != 1)
                    return NotFound("Filial não encontrada ou vínculo ambíguo no IntegraçãoMix.");
                // The Gestores connection settings are checked before any query, so a missing
                // configuration yields 503 instead of a database error.
                var connection = GestoresConnectionXmlSettings.IsConfigured(_monitorData.GetSettings().Gestores);
                if (!connection) return StatusCode(StatusCodes.Status503ServiceUnavailable, "Conexão Gestores indisponível para gerar o relatório.");
                // The divergences report is always requested as CSV, whatever format the caller
                // might want.
                var report = await _productMonitor.GetApplicationIssuesReportAsync(_monitorData.GetSettings().Gestores, _monitorData.GetBranches(), branch[0].Id, "csv", cancellationToken);
                // The cap is 20 * 1024 * 1024 = 20,971,520 bytes of generated content. A larger
                // report is answered with 413 instead of being downloaded.
                if (report.Content.Length > 20 * 1024 * 1024)
                    return StatusCode(StatusCodes.Status413PayloadTooLarge, "Relatório excede o limite de 20 MB.");
                // The download uses the file name and content type the report service produced.
                return File(report.Content, report.ContentType, report.FileName);
            }
            // This path passes branchCnpj exactly as received, optional and unnormalised.
            var file = await _reviewSnapshots.GetReportAsync(_monitorData.GetSettings().Gestores, branchCnpj, cancellationToken);
            // This path has no size cap, unlike the divergences report above.
            return File(file.Content, file.ContentType, file.FileName);
        }
        catch (Exception exception) when (exception is InvalidOperationException or Npgsql.NpgsqlException) { return StatusCode(StatusCodes.Status503ServiceUnavailable, "Nao foi possivel gerar o relatorio atual de Rever descricao."); }
    }

    /// <summary>
    /// Every filter reaches the service as a raw string, so any parsing or validation happens
    /// there. The exception message is appended to the 503 text returned to the caller.
    /// </summary>
    [HttpGet("products")]
    public async Task<ActionResult<ProductMonitorResponseDto>> GetProducts([FromQuery] string? branchId, [FromQuery] string? condition, [FromQuery] string? search, [FromQuery] string? groupId, [FromQuery] string? subgroupId, [FromQuery] string? departmentId, [FromQuery] string? sectionId, [FromQuery] string? lc224, [FromQuery] string? taxChanged, [FromQuery] string? activityPeriod, [FromQuery] bool? includeInactive, [FromQuery] bool? hideDoNotSend, [FromQuery] int? page, [FromQuery] int? pageSize, CancellationToken cancellationToken)
    {
        // Omitted values default to page 0, pageSize 50, inactive products excluded and
        // do-not-send products shown. Here an ArgumentException maps to 503, not 400.
        try
        {
            return Ok(await _productMonitor.GetProductsAsync(_monitorData.GetSettings().Gestores, _monitorData.GetBranches(), branchId, condition, search, groupId, subgroupId, departmentId, sectionId, lc224, taxChanged, activityPeriod, includeInactive ?? false, hideDoNotSend ?? false, page ?? 0, pageSize ?? 50, cancellationToken));
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or Npgsql.NpgsqlException) { return StatusCode(StatusCodes.Status503ServiceUnavailable, "Nao foi possivel carregar produtos do Gestores: " + exception.Message); }
    }

    /// <summary>
    /// refresh defaults to false. The flag is passed straight to the dashboard service.
    /// </summary>
    [HttpGet("products/tax-dashboard")]
    public async Task<ActionResult<ProductTaxDashboardDto>> GetProductTaxDashboard([FromQuery] string? branchId, [FromQuery] bool? hideDoNotSend, [FromQuery] bool? refresh, CancellationToken cancellationToken)
    {
        // hideDoNotSend defaults to true here, unlike the product list where it defaults to false.
        try { return Ok(await _productMonitor.GetTaxDashboardAsync(_monitorData.GetSettings().Gestores, _monitorData.GetBranches(), branchId, hideDoNotSend ?? true, refresh ?? false, cancellationToken)); }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or Npgsql.NpgsqlException) { return StatusCode(StatusCodes.Status503ServiceUnavailable, "Nao foi possivel carregar indicadores fiscais dos produtos: " + exception.Message); }
    }

    [HttpGet("products/filters")]
    public async Task<ActionResult<ProductFilterOptionsResponseDto>> GetProductFilters([FromQuery] string branchId, [FromQuery] string? groupId, [FromQuery] string? subgroupId, [FromQuery] string? departmentId, CancellationToken cancellationToken)
    {
        // The group, subgroup and department ids are passed together, so the service can narrow
        // the options for each level by the levels above it.
        try { return Ok(await _productMonitor.GetFilterOptionsAsync(_monitorData.GetSettings().Gestores, branchId, groupId, subgroupId, departmentId, cancellationToken)); }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or Npgsql.NpgsqlException) { return StatusCode(StatusCodes.Status503ServiceUnavailable, "Nao foi possivel carregar filtros de produtos: " + exception.Message); }
    }

    [HttpGet("products/lc224-report")]
    public async Task<IActionResult> GetProductLc224Report([FromQuery] string? startDate, [FromQuery] string? endDate, [FromQuery] string? format, CancellationToken cancellationToken)
    {
        try
        {
            // Both dates are required in exact yyyy-MM-dd form, parsed with the invariant culture.
            // If either is missing or malformed, the result is 400.
            if (!DateOnly.TryParseExact(startDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var start) ||
                !DateOnly.TryParseExact(endDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var end))
            {
                return BadRequest("Informe o periodo do relatorio.");
            }
            // Nothing here checks that start comes before end. Any ArgumentException the service
            // throws, for instance on an unknown format, is returned as 400 with its message, and
            // format defaults to "csv".
            var report = await _productMonitor.GetLc224ReportAsync(_monitorData.GetSettings().Gestores, start, end, format ?? "csv", cancellationToken);
            return File(report.Content, report.ContentType, report.FileName);
        }
        catch (ArgumentException exception) { return BadRequest(exception.Message); }
        catch (Exception exception) when (exception is InvalidOperationException or Npgsql.NpgsqlException) { return StatusCode(StatusCodes.Status503ServiceUnavailable, "Nao foi possivel gerar o relatorio LC 224: " + exception.Message); }
    }

    /// <summary>
    /// branchId goes to the service as received, with no CNPJ matching and no 20 MB cap, unlike the
    /// divergences path of the review-description report.
    /// </summary>
    [HttpGet("products/application-issues-report")]
    public async Task<IActionResult> GetApplicationIssuesReport([FromQuery] string branchId, [FromQuery] string? format, CancellationToken cancellationToken)
    {
        try
        {
            // format defaults to "csv" when the query string omits it.
            var report = await _productMonitor.GetApplicationIssuesReportAsync(_monitorData.GetSettings().Gestores, _monitorData.GetBranches(), branchId, format ?? "csv", cancellationToken);
            return File(report.Content, report.ContentType, report.FileName);
        }
        catch (ArgumentException exception) { return BadRequest(exception.Message); }
        catch (Exception exception) when (exception is InvalidOperationException or Npgsql.NpgsqlException) { return StatusCode(StatusCodes.Status503ServiceUnavailable, "Nao foi possivel gerar o relatorio de pendencias de aplicacao."); }
    }

    [HttpGet("products/preferences")]
    public async Task<ActionResult<IReadOnlyList<ProductSendPreferenceDto>>> GetProductPreferences([FromQuery] string? branchId, CancellationToken cancellationToken)
    {
        try
        {
            // The branch filter is optional. A null branchId is passed on unchanged for the
            // service to interpret.
            return Ok(await _productPreferences.GetAsync(_monitorData.GetSettings().Gestores, branchId, cancellationToken));
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or Npgsql.NpgsqlException)
        {
            // ArgumentException is grouped with the service errors here, so invalid input answers
            // 503, not 400.
            return StatusCode(StatusCodes.Status503ServiceUnavailable, "Nao foi possivel ler as preferencias dos produtos: " + exception.Message);
        }
    }

    [HttpGet("products/preferences/acknowledgement")]
    public ActionResult<ProductSendPreferenceAcknowledgementDto> GetProductPreferenceAcknowledgement()
    {
        // There is no exception handling here, so any failure propagates to the pipeline.
        return Ok(_productPreferences.GetAcknowledgement());
    }

    [HttpPut("products/preferences")]
    public async Task<ActionResult<ProductSendPreferenceDto>> SaveProductPreference([FromBody] ProductSendPreferenceUpdateDto preference, CancellationToken cancellationToken)
    {
        try
        {
            // The response body is the preference as returned by SaveAsync, not the request body
            // echoed back.
            return Ok(await _productPreferences.SaveAsync(_monitorData.GetSettings().Gestores, preference, cancellationToken));
        }
        catch (ArgumentException exception)
        {
            // Validation failures raised by SaveAsync come back as 400 carrying the service's
            // message.
            return BadRequest(exception.Message);
        }
        catch (Exception exception) when (exception is InvalidOperationException or Npgsql.NpgsqlException)
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable, "Nao foi possivel gravar a preferencia do produto: " + exception.Message);
        }
    }

    /// <summary>
    /// pageSize defaults to 100 here, while the product list defaults to 50.
    /// </summary>
    [HttpGet("products/audit-logs")]
    public async Task<ActionResult<IReadOnlyList<ProductAuditLogDto>>> GetProductAuditLogs([FromQuery] string? branchId, [FromQuery] string? productCode, [FromQuery] string? activityPeriod, [FromQuery] int page = 0, [FromQuery] int pageSize = 100, CancellationToken cancellationToken = default)
    {
        try
        {
            // activityPeriod is passed through ResolveActivitySince before the query. The
            // return-topics endpoint passes it on raw.
            return Ok(await _productPreferences.GetAuditLogsAsync(_monitorData.GetSettings().Gestores, branchId, productCode, ResolveActivitySince(activityPeriod), page, pageSize, cancellationToken));
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or Npgsql.NpgsqlException)
        {
            // As in the product list, an ArgumentException is reported as 503 with its message
            // appended.
            return StatusCode(StatusCodes.Status503ServiceUnavailable, "Nao foi possivel ler o historico de alteracoes: " + exception.Message);
        }
    }

    [HttpGet("products/tax-details")]
    public async Task<ActionResult<ProductTaxDetailsDto>> GetProductTaxDetails([FromQuery] string? branchId, [FromQuery] string? productCode, CancellationToken cancellationToken)
    {
        try
        {
            // branchId and productCode may be null. Rejecting them is left to the service, whose
            // ArgumentException becomes 400.
            return Ok(await _productTaxDetails.GetAsync(_monitorData.GetSettings().Gestores, branchId, productCode, cancellationToken));
        }
        catch (ArgumentException exception)
        {
            return BadRequest(exception.Message);
        }
        catch (Exception exception) when (exception is InvalidOperationException or Npgsql.NpgsqlException or System.Text.Json.JsonException)
        {
            // JsonException is caught only in this action, so malformed JSON read while building
            // the details answers 503 without exposing the exception message.
            return StatusCode(StatusCodes.Status503ServiceUnavailable,
                "Nao foi possivel consultar os detalhes tributarios vigentes no Gestores.");
        }
    }

    [HttpGet("products/image")]
    public async Task<IActionResult> GetProductImage([FromQuery] string? branchId, [FromQuery] string? productCode, CancellationToken cancellationToken)
    {
        try
        {
            // The image is read through the current Gestores settings, for the given branch and
            // product code.
            var image = await _productImage.GetAsync(_monitorData.GetSettings().Gestores, branchId, productCode, cancellationToken);
            // A null result becomes a bodyless 404. The content type comes from the loaded image
            // itself.
            return image is null ? NotFound() : File(image.Content, image.ContentType);
        }
        catch (ArgumentException exception)
        {
            return BadRequest(exception.Message);
        }
        catch (Exception exception) when (exception is InvalidOperationException or Npgsql.NpgsqlException)
        {
            // The 503 text is fixed. The exception message is not returned to the caller.
            return StatusCode(StatusCodes.Status503ServiceUnavailable, "Nao foi possivel carregar a foto cadastrada no Gestores.");
        }
    }

    [HttpGet("products/return-topics")]
    public async Task<ActionResult<IReadOnlyList<ProductReturnTopicDto>>> GetProductReturnTopics([FromQuery] string? branchId, [FromQuery] string? productCode, [FromQuery] string? activityPeriod, CancellationToken cancellationToken)
    {
        try
        {
            // activityPeriod is passed on unchanged, leaving its interpretation to the product
            // monitor service.
            return Ok(await _productMonitor.GetProductReturnTopicsAsync(_monitorData.GetSettings().Gestores, branchId, productCode, activityPeriod, cancellationToken));
        }
        catch (ArgumentException exception)
        {
            return BadRequest(exception.Message);
        }
        catch (Exception exception) when (exception is InvalidOperationException or Npgsql.NpgsqlException)
        {
            // As in the image and tax-details actions, the exception message stays out of the
            // response, and only a fixed retry hint is returned.
            return StatusCode(StatusCodes.Status503ServiceUnavailable, "Não foi possível carregar os retornos detalhados do produto. Tente novamente mais tarde.");
        }
    }
}
