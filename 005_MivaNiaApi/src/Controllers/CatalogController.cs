/*
 * Serves product-registration and lookup endpoints backed by the Gestores database. Every action
 * first calls SettingsAsync, which rejects non-loopback callers, builds connection settings from
 * the monitor's stored Gestores configuration, confirms the requested branch exists, and attaches
 * the resolved registration branch. The action then hands those settings to the product repository
 * or sequence service and returns the result as 200 OK. Exceptions from SettingsAsync are not
 * caught here.
 */
using MivaNia.Api.Models;
using MivaNia.Api.Services;
using System.Linq;
using Microsoft.AspNetCore.Mvc;

namespace MivaNia.Api.Controllers;

[ApiController]
[Route("api/catalog")]
public sealed class CatalogController(IMonitorDataService monitor, Catalog.GestoresProductRepository products, Core.Infrastructure.Gestores.GestoresSequenceService sequences) : ControllerBase
{
    /// <summary>
    /// The steps run in order: the loopback check comes before any database access, the settings
    /// are built without CadastroBranch so the branch listing can run, and a copy carrying the
    /// resolved CadastroBranch is returned.
    /// </summary>
    private async Task<Core.Domain.Settings.GestoresSettings> SettingsAsync(int branch, CancellationToken ct)
    {
        // Sem autenticacao de usuario isolada ainda, aceitar apenas o
        // processo local garante que o cadastro em Gestores seja iniciado
        // pelo proprio servico configurado e nao por chamada externa.
        if (HttpContext.Connection.RemoteIpAddress is not { } remote
            || !System.Net.IPAddress.IsLoopback(remote))
            throw new InvalidOperationException("O cadastro deve ser executado pelo servico local autorizado.");

        // Resolve turns the monitor's Gestores section into host, port, database and credentials;
        // its User maps to Username below.
        var gestores = GestoresConnectionXmlSettings.Resolve(monitor.GetSettings().Gestores);
        var settings = new Core.Domain.Settings.GestoresSettings
        {
            Host = gestores.Host,
            Port = gestores.Port,
            Database = gestores.Database,
            Username = gestores.User,
            Password = gestores.Password,
            Branch = branch
        };
        // Configurar uma filial nao garante que ela exista no Gestores.
        // Bloquear aqui impede criar um produto com filial operacional sem o
        // registro metadata/fisico correspondente.
        if (branch <= 0
            || !(await products.ListBranchesAsync(settings, ct)).Any(item => item.Code == branch))
            throw new InvalidOperationException("Filial operacional invalida.");
        // The resolved CadastroBranch can differ from the operational branch, so both are kept.
        var sequenceState = await sequences.ResolveCadastroBranchAsync(settings, branch, ct);
        return settings with { CadastroBranch = sequenceState.CadastroBranch };
    }

    /// <summary>
    /// Bodies are capped at 12 MiB (12 * 1024 * 1024 bytes).
    /// </summary>
    [HttpPost("register")]
    [RequestSizeLimit(12 * 1024 * 1024)]
    public async Task<IActionResult> Register(Core.Domain.Products.ProductRegistrationOptions options, CancellationToken ct)
    {
        // Either audit id satisfies the user check; the request is rejected only when both are
        // null.
        if (options.Product is null || string.IsNullOrWhiteSpace(options.Product.Barcode) || string.IsNullOrWhiteSpace(options.Product.Description) || (options.AuditGestoresUserId is null && options.AuditGestoresPersonId is null))
        {
            // Invalid input gets a 400 before SettingsAsync runs, so no database work is done.
            return BadRequest(new { message = "Produto e usuario Gestores autorizado sao obrigatorios." });
        }

        var settings = await SettingsAsync(options.Branch, ct);
        // Any CadastroBranch sent by the client is replaced by the server-resolved value.
        return Ok(await products.RegisterProductAsync(settings, options with { CadastroBranch = settings.CadastroBranch }, ct));
    }

    [HttpGet("barcode-availability")]
    public async Task<IActionResult> BarcodeAvailability(int branch, string barcode, CancellationToken ct) => Ok(await products.IsBarcodeAvailableAsync(await SettingsAsync(branch, ct), barcode, ct));

    [HttpGet("product")]
    public async Task<IActionResult> Product(int branch, string barcode, CancellationToken ct) => Ok(await products.FindProductAsync(await SettingsAsync(branch, ct), barcode, ct));

    /// <summary>
    /// Listing branches still requires a valid branch, because SettingsAsync checks it first.
    /// </summary>
    [HttpGet("branches")]
    public async Task<IActionResult> Branches(int branch, CancellationToken ct) => Ok(await products.ListBranchesAsync(await SettingsAsync(branch, ct), ct));

    [HttpGet("brands")]
    public async Task<IActionResult> Brands(int branch, CancellationToken ct) => Ok(await products.ListBrandsAsync(await SettingsAsync(branch, ct), ct));

    [HttpGet("status")]
    public async Task<IActionResult> Status(int branch, CancellationToken ct) => Ok(await products.ValidateAsync(await SettingsAsync(branch, ct), ct));

    /// <summary>
    /// Table names are split on commas without trimming, so "a, b" yields "a" and " b".
    /// </summary>
    [HttpGet("sequences")]
    public async Task<IActionResult> Sequences(int branch, string tables, CancellationToken ct) => Ok(await sequences.ValidateSequencesAsync(await SettingsAsync(branch, ct), branch, tables.Split(','), ct));

    /// <summary>
    /// Returns the whole resolution state; the same resolution already ran once inside
    /// SettingsAsync.
    /// </summary>
    [HttpGet("cadastro-branch")]
    public async Task<IActionResult> CadastroBranch(int branch, CancellationToken ct)
        => Ok(await sequences.ResolveCadastroBranchAsync(await SettingsAsync(branch, ct), branch, ct));
}
