/*
 * Lets a loopback caller trigger a token capture for one branch via POST, handing the work to
 * MixFiscalTokenCaptureService with overwrite enabled. The action checks the caller's address,
 * then the branch format, then calls the service, mapping its result to 200 or 400 and known
 * failure types to 503 bodies.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc;
using MivaNia.Api.Services;
using System.Text.Json;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Primitives;
using Npgsql;

namespace MivaNia.Api.Controllers;

[ApiController]
[Route("api/monitor/mixfiscal/token")]
public sealed class MixFiscalTokenCaptureController(MixFiscalTokenCaptureService capture) : ControllerBase
{
    [HttpPost("capture/{branchId}")]
    [EnableRateLimiting("mixfiscal-runtime-read")]
    public async Task<IActionResult> Capture(string branchId, CancellationToken cancellationToken)
    {
        Response.Headers.CacheControl = new StringValues("no-store");
        // A missing remote address is refused the same way as a non-loopback one.
        if (HttpContext.Connection.RemoteIpAddress is not { } remote || !IPAddress.IsLoopback(remote))
            return StatusCode(403, new { erro = "Captura disponível somente pelo controle local." });
        // The round-trip comparison admits only canonical positive integers: "12" passes, while
        // "012" or "+12" parse to 12 but fail the string check.
        if (!int.TryParse(branchId, out var numericBranchId) || numericBranchId <= 0 || numericBranchId.ToString(System.Globalization.CultureInfo.InvariantCulture) != branchId)
            return BadRequest(new { erro = "Código de filial inválido." });
        try
        {
            var result = await capture.CaptureAsync(branchId, overwrite: true, cancellationToken);
            // A capture the service reports as unsuccessful still returns its result object, as a
            // 400.
            return result.Captured ? Ok(result) : BadRequest(result);
        }
        catch (LocalConfigurationException)
        {
            return StatusCode(503, new { code = "configuration_recovery_required", mensagem = "Não foi possível acessar as configurações salvas com segurança. Confira o diagnóstico." });
        }
        catch (Exception exception) when (exception is NpgsqlException or InvalidOperationException or JsonException or System.IO.IOException or UnauthorizedAccessException or TimeoutException)
        {
            return StatusCode(503, new { erro = "Não foi possível capturar e gravar o token. Confira a conexão e a configuração da filial no Gestores." });
        }
    }
}
