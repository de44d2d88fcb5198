/*
 * Serves two internal endpoints for a fiscal-document engine, and each one is guarded by a shared
 * key sent in the X-Fiscal-Internal-Key header. Each request first resolves the key and loads the
 * monitor settings. It then has the gestores bootstrap service validate and prepare the
 * connections before handing the work to the certificate service. The GET lists engine companies
 * and the POST saves distribution NSU state.
 */
using MivaNia.Api.Models;
using MivaNia.Api.Services;
using Microsoft.AspNetCore.Mvc;

namespace MivaNia.Api.Controllers;

[ApiController]
[Route("api/fiscal-documents/internal")]
public sealed class FiscalDocumentsInternalController(
  IConfiguration configuration,
  IMonitorDataService monitorData,
  IGestoresBootstrapService gestoresBootstrap,
  IFiscalDocumentCertificateService fiscalDocumentCertificates) : ControllerBase
{
  private readonly IConfiguration _configuration = configuration;
  private readonly IMonitorDataService _monitorData = monitorData;
  private readonly IGestoresBootstrapService _gestoresBootstrap = gestoresBootstrap;
  private readonly IFiscalDocumentCertificateService _fiscalDocumentCertificates = fiscalDocumentCertificates;

  [HttpGet("engine-companies")]
  public async Task<ActionResult<IReadOnlyList<FiscalDocumentEngineCompanyDto>>> GetEngineCompanies(CancellationToken cancellationToken)
  {
    var expectedKey = GetInternalKey(_configuration);
    // With no key configured, the endpoint answers 404 as if absent, rather than 401.
    if (string.IsNullOrWhiteSpace(expectedKey))
    {
      return NotFound();
    }

    var providedKey = Request.Headers["X-Fiscal-Internal-Key"].ToString();
    // The comparison is ordinal, so the header must match the key exactly, case included.
    if (string.IsNullOrWhiteSpace(providedKey) || !string.Equals(providedKey, expectedKey, StringComparison.Ordinal))
    {
      return Unauthorized();
    }

    var settings = _monitorData.GetSettings();
    // When monitoring is disabled, this returns 200 with an empty list and skips the connection
    // and database checks.
    if (!settings.FiscalDocuments.MonitoringEnabled)
    {
      return Ok(Array.Empty<FiscalDocumentEngineCompanyDto>());
    }

    var status = await _gestoresBootstrap.ValidateAndEnsureAsync(settings.Gestores, cancellationToken);
    if (!status.GestoresConnected || !status.SupportDatabaseReady)
    {
      // The status object becomes the 503 body, so the caller can see which check failed.
      return StatusCode(StatusCodes.Status503ServiceUnavailable, status);
    }

    var companies = await _fiscalDocumentCertificates.GetEngineCompaniesAsync(settings.Gestores, cancellationToken);
    return Ok(companies);
  }

  [HttpPost("distribution-state")]
  public async Task<IActionResult> SaveDistributionState([FromBody] FiscalDocumentNsuUpdateDto update, CancellationToken cancellationToken)
  {
    var expectedKey = GetInternalKey(_configuration);
    if (string.IsNullOrWhiteSpace(expectedKey))
    {
      return NotFound();
    }

    var providedKey = Request.Headers["X-Fiscal-Internal-Key"].ToString();
    if (string.IsNullOrWhiteSpace(providedKey) || !string.Equals(providedKey, expectedKey, StringComparison.Ordinal))
    {
      return Unauthorized();
    }

    var settings = _monitorData.GetSettings();
    // Unlike the GET, this saves state whatever MonitoringEnabled says.
    var status = await _gestoresBootstrap.ValidateAndEnsureAsync(settings.Gestores, cancellationToken);
    if (!status.GestoresConnected || !status.SupportDatabaseReady)
    {
      return StatusCode(StatusCodes.Status503ServiceUnavailable, status);
    }

    await _fiscalDocumentCertificates.SaveNsuStateAsync(settings.Gestores, update, cancellationToken);
    return NoContent();
  }

  private static string GetInternalKey(IConfiguration configuration)
  {
    // The environment variable wins, then FiscalInternal:ApiKey, then
    // FiscalDocuments:InternalApiKey. Since ?? skips only null, a blank value at an earlier source
    // is kept, and the callers then treat it as unset.
    return Environment.GetEnvironmentVariable("FISCAL_INTERNAL_API_KEY")
      ?? configuration["FiscalInternal:ApiKey"]
      ?? configuration["FiscalDocuments:InternalApiKey"]
      ?? string.Empty;
  }
}
