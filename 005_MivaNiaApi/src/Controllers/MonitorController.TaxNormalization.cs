/*
 * Captures per-branch tax summaries behind a shared 60-second cache, and exposes HTTP actions for
 * product tax normalization and Prosoft accounting export. ReadTaxStatusAsync builds a key from
 * the Gestores connection and the branch list, then holds a single-permit semaphore while it
 * checks or refills the cache. The two actions hand their work to services and turn
 * ArgumentException into 400, and InvalidOperationException or NpgsqlException into 503. The
 * nested records turn pending CFOP rows into candidates that can be grouped regardless of product.
 */
using System.Collections.Concurrent;
using System.Data;
using MivaNia.Api.Models;
using MivaNia.Api.Services;
using Microsoft.AspNetCore.Mvc;
using Npgsql;

namespace MivaNia.Api.Controllers;

public sealed partial class MonitorController : ControllerBase
{
    /// <summary>
    /// Static, so entries are shared by every controller instance and request, keyed by job Guid.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, ProductLookupBatchDto> ProductLookupJobs = new();
    /// <summary>
    /// One permit, so only one request at a time can check or refill the tax status cache;
    /// concurrent callers wait instead of each querying Gestores.
    /// </summary>
    private static readonly SemaphoreSlim TaxStatusGate = new(1, 1);

    private async Task<IReadOnlyDictionary<string, MixFiscalTaxStatusDto>> ReadTaxStatusAsync(
        CancellationToken cancellationToken
    )
    {
        var settings = GestoresConnectionXmlSettings.Resolve(
            _monitorData.GetSettings().Gestores
        );
        // Fails before the cache is consulted, so an unconfigured connection never returns stale
        // cached data.
        if (!GestoresConnectionXmlSettings.IsConfigured(settings))
        {
            throw new InvalidOperationException(
                "Conexão Gestores indisponível para capturar a situação tributária."
            );
        }

        var branches = _monitorData.GetBranches();
        // Exactly 100 branches is still accepted; 101 aborts the capture.
        if (branches.Count > 100)
        {
            throw new InvalidOperationException("Limite de filiais excedido na captura tributária.");
        }

        // Sorting the id:CNPJ pairs keeps the key stable when branch order changes, so the same
        // settings and branches always hit the same cache entry; any change to host, port,
        // database, user or any branch forces a refetch.
        var key = string.Join(
            '|',
            settings.Host,
            settings.Port,
            settings.Database,
            settings.User,
            string.Join(';', branches.Select(b => b.Id + ":" + b.Cnpj).OrderBy(x => x))
        );

        // If cancellation fires while waiting, the exception is thrown before the try block, so
        // Release is correctly skipped for a permit never taken.
        await TaxStatusGate.WaitAsync(cancellationToken);
        try
        {
            // A hit needs the same key and an age under 60 seconds: cached 59 seconds ago is
            // reused, cached 60 seconds ago is refetched.
            if (
                TaxStatusCache != null
                && TaxStatusCacheKey == key
                && DateTimeOffset.UtcNow - TaxStatusCachedAt < TimeSpan.FromSeconds(60)
            )
            {
                return TaxStatusCache;
            }

            // One timestamp for every entry and for the cache age, so the age counts from the
            // start of a capture, not its end.
            var capturedAt = DateTimeOffset.UtcNow;
            var statuses = new Dictionary<string, MixFiscalTaxStatusDto>();
            // Only branches whose CNPJ has exactly 14 digits after dropping other characters are
            // queried; for example, "12.345.678/0001-90" qualifies. Other branches are simply
            // absent from the result.
            foreach (
                var branch in branches.Where(b =>
                    new string(b.Cnpj.Where(char.IsDigit).ToArray()).Length == 14
                )
            )
            {
                // The full branch list goes along with the target branch id; only the response
                // Summary is kept.
                var response = await _productMonitor.GetProductsAsync(
                    settings,
                    branches,
                    branch.Id,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    false,
                    false,
                    0,
                    1,
                    cancellationToken
                );
                // Add throws on a repeated branch id, which aborts the whole capture.
                statuses.Add(
                    branch.Id,
                    new MixFiscalTaxStatusDto(
                        "mixfiscal-tax-status-v1",
                        "MivaNia",
                        capturedAt,
                        response.Summary
                    )
                );
            }

            // The cache is replaced only after every branch succeeds, so a failure or cancellation
            // mid-loop leaves the previous cache intact.
            TaxStatusCache = statuses;
            TaxStatusCacheKey = key;
            TaxStatusCachedAt = capturedAt;
            return statuses;
        }
        finally
        {
            TaxStatusGate.Release();
        }
    }

    [HttpPost("products/tax-normalization")]
    public async Task<ActionResult<ProductTaxNormalizationResultDto>> NormalizeProductTax(
        [FromBody] ProductTaxNormalizationRequestDto request,
        CancellationToken cancellationToken
    )
    {
        var startedAt = DateTimeOffset.UtcNow;
        try
        {
            var result = await _productTaxNormalization.NormalizeAsync(
                _monitorData.GetSettings().Gestores,
                request,
                cancellationToken
            );
            // Logging runs after normalization has finished, so a logging failure of the caught
            // types still yields 503 for a change already applied.
            await _communicationEvents.LogAsync(
                _monitorData.GetSettings().Gestores,
                new CommunicationEventCreateDto(
                    "Gestores DB",
                    "Monitor -> Gestores",
                    "success",
                    "Produto corrigido",
                    $"{result.Changes.Count} informacoes fiscais revisadas no produto {result.CodProduto}.",
                    result.CodFilialOperacional.ToString(),
                    BranchName(result.CodFilialOperacional.ToString()),
                    ElapsedMs(startedAt),
                    null
                ),
                cancellationToken);
            return Ok(result);
        }
        catch (ArgumentException ex)
        {
            return BadRequest(ex.Message);
        }
        catch (Exception ex) when (ex is InvalidOperationException or NpgsqlException)
        {
            return StatusCode(
                StatusCodes.Status503ServiceUnavailable,
                "Nao foi possivel corrigir a tributacao do produto: " + ex.Message
            );
        }
    }

    [HttpGet("accounting/prosoft/export")]
    public async Task<IActionResult> ExportProsoftAccounting(
        [FromQuery] string startDate,
        [FromQuery] string endDate,
        [FromQuery] string? branchId,
        [FromQuery] string? companyCode,
        CancellationToken cancellationToken
    )
    {
        try
        {
            // Both dates must match yyyy-MM-dd exactly under the invariant culture; whether the
            // start precedes the end is not checked here.
            if (
                !DateOnly.TryParseExact(
                    startDate,
                    "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None,
                    out var parsedStartDate
                )
                || !DateOnly.TryParseExact(
                    endDate,
                    "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None,
                    out var parsedEndDate
                )
            )
            {
                return BadRequest("Informe o periodo do arquivo Prosoft.");
            }

            // An omitted companyCode falls back to "0001".
            var file = await _prosoftAccountingExport.ExportSalesAsync(
                _monitorData.GetSettings().Gestores,
                parsedStartDate,
                parsedEndDate,
                branchId,
                companyCode ?? "0001",
                cancellationToken
            );
            return File(file.Content, file.ContentType, file.FileName);
        }
        catch (ArgumentException ex)
        {
            return BadRequest(ex.Message);
        }
        catch (Exception ex) when (ex is InvalidOperationException or NpgsqlException)
        {
            return StatusCode(
                StatusCodes.Status503ServiceUnavailable,
                "Nao foi possivel gerar o arquivo Prosoft: " + ex.Message
            );
        }
    }

    private sealed record PendingCfopRow(
        string BranchId,
        string BranchName,
        string ProductCode,
        string Module,
        string ApplicationMessage,
        string RawItem
    );

    private sealed record PendingCfopCandidate(
        string BranchId,
        string BranchName,
        string ProductCode,
        string Operation,
        IReadOnlyList<string> Csts,
        string CstsKey,
        string Reason
    )
    {
        /// <summary>
        /// ProductCode is left out, so products sharing branch, operation, CST set and reason fall
        /// into one group.
        /// </summary>
        public string GroupKey =>
            string.Join('|', BranchId, BranchName, Operation, CstsKey, Reason);

        public static PendingCfopCandidate FromRow(
            PendingCfopRow row,
            string operation,
            IReadOnlyList<string> csts,
            string reason
        )
        {
            // The key is sorted case-insensitively, so CSTs ["60","00"] and ["00","60"] both give
            // "00,60"; the Csts list itself keeps its original order.
            var key = string.Join(
                ',',
                csts.OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            );
            return new PendingCfopCandidate(
                row.BranchId,
                row.BranchName,
                row.ProductCode,
                operation,
                csts,
                key,
                reason
            );
        }
    }
}
