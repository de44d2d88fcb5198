/*
 * Accepts a multipart upload of an A1 certificate for one branch and stores it through the fiscal
 * document certificate service. The request passes gates in a fixed order: a non-empty file,
 * configured Gestores credentials, a connected Gestores with a ready support database, then a
 * branch id that Gestores knows. A file that passes is read fully into memory and handed to the
 * service. An unknown branch answers 404; each other failed gate answers 400.
 */
using MivaNia.Api.Models;
using Microsoft.AspNetCore.Mvc;
using Npgsql;

namespace MivaNia.Api.Controllers;

public sealed partial class MonitorController
{
    [HttpPost("branches/{branchId}/fiscal-documents/certificate")]
    public async Task<ActionResult<FiscalDocumentCertificateStatusDto>> FiscalDocumentCertificateForm(
        string branchId,
        IFormFile certificate,
        [FromForm] bool enabled,
        [FromForm] string passphrase,
        [FromForm] string? environment,
        CancellationToken cancellationToken)
    {
        if (certificate is null || certificate.Length == 0)
        {
            return BadRequest("Selecione um arquivo de certificado A1.");
        }

        var formSettings = _monitorData.GetSettings();
        if (!IsGestoresConfigured(formSettings.Gestores))
        {
            return BadRequest("Informe usuario e senha do Gestores antes de configurar certificado A1.");
        }

        var effectiveGestores = await _gestoresBootstrap.ValidateAndEnsureAsync(formSettings.Gestores, cancellationToken);
        if (!effectiveGestores.GestoresConnected || !effectiveGestores.SupportDatabaseReady)
        {
            return BadRequest(effectiveGestores);
        }

        // Settings saved in the support database take precedence, and the in-memory settings are
        // used only when nothing can be read. Because provisioning and forcing are off, a branch
        // with no saved entry comes out disabled.
        var persistedSettings = await ReadPersistedSettingsAsync(formSettings.Gestores, cancellationToken) ?? formSettings;
        var dbBranches = BuildBranchSettings(effectiveGestores.Branches, persistedSettings.Branches, preserveConfigEnabled: true);
        var requestedBranch = dbBranches.FirstOrDefault(x => x.BranchId == branchId);
        if (requestedBranch is null)
        {
            return NotFound("Filial nao encontrada no Gestores.");
        }

        await using var fileStream = certificate.OpenReadStream();
        await using var rawStream = new MemoryStream();
        await fileStream.CopyToAsync(rawStream, cancellationToken);
        try
        {
            // An omitted environment falls back to the branch's saved one, which defaults to
            // producao, and a missing passphrase becomes empty. Errors of the three caught kinds
            // answer 400 with their message.
            var status = await _fiscalDocumentCertificates.SaveAsync(
                persistedSettings.Gestores,
                requestedBranch,
                environment ?? requestedBranch.Environment,
                enabled,
                rawStream.ToArray(),
                passphrase ?? string.Empty,
                cancellationToken);
            return Ok(status);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or NpgsqlException)
        {
            return BadRequest(ex.Message);
        }
    }
}
