using Core.Api;
using Core.Infrastructure;
using Core.Application;
using Core.Application.Abstractions;
using Core.Application.Csv;
using Core.Application.Imports;
using Core.Application.Migration;
using Core.Application.One;
using Core.Application.Products;
using Core.Domain.Csv;
using Core.Domain.Imports;
using Core.Domain.Migration;
using Core.Domain.One;
using Core.Domain.RemoteEngine;
using Core.Domain.Products;
using Core.Domain.Settings;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.FileProviders;
using System.Linq;
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;

var builder = WebApplication.CreateBuilder(args);
// Service hosting is only set up on Windows; on other systems the host runs as a plain console
// process.
if (OperatingSystem.IsWindows())
{
    builder.Host.UseWindowsService(options => options.ServiceName = "GarrobexCore");
}

// The returned object carries Enabled, Port, Certificate, CertificatePath and SuggestedAddresses,
// which are read both here for Kestrel and after startup for logging.
var automaticHttps = CoreHttpsBootstrap.Prepare(builder.Configuration, builder.Environment);
if (automaticHttps.Enabled)
{
    builder.WebHost.ConfigureKestrel(options =>
    {
        // Binds HTTPS on every network interface at the prepared port, using the certificate
        // object that Prepare returned.
        options.ListenAnyIP(automaticHttps.Port, listenOptions => listenOptions.UseHttps(automaticHttps.Certificate));
    });
}

// Registers only the default CORS policy; it takes effect through the app.UseCors call placed
// after the custom gate middleware.
builder.Services.AddCors(options =>
{
    options.AddDefaultPolicy(policy =>
    {
        policy.AllowAnyOrigin()
            .AllowAnyHeader()
            .AllowAnyMethod();
    });
});
builder.Services.AddOpenApi();
builder.Services.AddCoreApplication();
builder.Services.AddCoreInfrastructure();
builder.Services.AddHttpContextAccessor();
// Builds a request-scoped OneContextRequest from a header for any service that resolves it from
// DI; endpoints that bind it with FromBody, such as /api/one/context, get it from the request body
// instead.
builder.Services.AddScoped(services =>
{
    // HttpContext is null when the factory runs outside a request, and the null-conditional chain
    // then yields null, so the empty request below is returned.
    var http = services.GetRequiredService<IHttpContextAccessor>().HttpContext;
    var rawGroupId = http?.Request.Headers["X-One-Business-Group-Id"].ToString();
    // A missing or blank header is not an error: the request carries no business group.
    if (string.IsNullOrWhiteSpace(rawGroupId))
    {
        return new OneContextRequest();
    }

    // Any non-numeric or non-positive value throws: "abc", "0" and "-3" are rejected, while "12"
    // gives BusinessGroupId 12.
    if (!int.TryParse(rawGroupId, out var groupId) || groupId <= 0)
    {
        throw new Microsoft.AspNetCore.Http.BadHttpRequestException("Grupo empresarial invalido.");
    }

    return new OneContextRequest { BusinessGroupId = groupId };
});

var app = builder.Build();

if (automaticHttps.Enabled)
{
    // Registered on ApplicationStarted so the HTTPS address and suggested internal addresses are
    // logged once the server is listening, not while it is being configured.
    app.Lifetime.ApplicationStarted.Register(() =>
    {
        app.Logger.LogInformation(
            "CORE HTTPS automatico ativo em {Url}. Certificado local: {CertificatePath}",
            $"https://0.0.0.0:{automaticHttps.Port}",
            automaticHttps.CertificatePath);

        foreach (var address in automaticHttps.SuggestedAddresses)
        {
            app.Logger.LogInformation("Acesso interno sugerido: {Address}", address);
        }
    });
}

if (app.Environment.IsDevelopment())
{
    // The OpenAPI document is exposed only in the Development environment, under a route that
    // carries the document name.
    app.MapOpenApi("/openapi/{documentName}.json");
}

// Registered first, so it wraps every later middleware and endpoint; exceptions already caught
// inside an endpoint never reach it.
app.Use(async (context, next) =>
{
    try
    {
        await next();
    }
    catch (OneIntegrationException exception)
    {
        // The upstream status is translated by MapOneStatusCode, for example 502 or 429 becomes
        // 503 and 404 becomes 400, and the body tells the client whether retrying is advised.
        context.Response.StatusCode = MapOneStatusCode(exception.StatusCode);
        await context.Response.WriteAsJsonAsync(new
        {
            message = exception.Message,
            retryRecommended = exception.RetryRecommended,
            endpoint = "Garrobex One"
        });
    }
    catch (Exception exception) when (exception is FileNotFoundException or InvalidOperationException)
    {
        // FileNotFoundException and InvalidOperationException that escape an endpoint become a 400
        // with the exception message; any other exception type is rethrown by the runtime past
        // this handler.
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        await context.Response.WriteAsJsonAsync(new { message = exception.Message });
    }
});

// Second middleware: enforces loopback-only access for /api/local and answers retired import paths
// before routing reaches any endpoint.
app.Use(async (context, next) =>
{
    if (context.Request.Path.StartsWithSegments("/api/local"))
    {
        // /api/local endpoints are reachable only on Windows and only from a loopback address;
        // anything else gets an empty 403, which is what lets those endpoints skip token checks.
        if (!OperatingSystem.IsWindows() || context.Connection.RemoteIpAddress is null || !IPAddress.IsLoopback(context.Connection.RemoteIpAddress))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }
    }

    var path = context.Request.Path.Value ?? string.Empty;
    // Matches ignore case and need the trailing slash, so "/api/imports/customers/x" is answered
    // with 410 while "/api/imports/customers" alone is passed on.
    if (new[] { "customers", "suppliers", "payables", "receivables" }
        .Any(kind => path.StartsWith("/api/imports/" + kind + "/", StringComparison.OrdinalIgnoreCase)))
    {
        context.Response.StatusCode = StatusCodes.Status410Gone;
        await context.Response.WriteAsJsonAsync(new { message = "O CORE nao importa mais pessoas ou financeiro." });
        return;
    }

    await next();
});

// Placed after the gate middleware, so requests answered there with 403 or 410 return before this
// CORS step runs.
app.UseCors();

var frontendPath = Path.Combine(app.Environment.ContentRootPath, "wwwroot");
// When a wwwroot folder exists next to the content root it is served as the web frontend;
// otherwise a static HTML page explains that the frontend is missing.
if (Directory.Exists(frontendPath))
{
    var fileProvider = new PhysicalFileProvider(frontendPath);
    // UseDefaultFiles must precede UseStaticFiles so a request for "/" is rewritten to the default
    // document before the static file handler looks for it.
    app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = fileProvider });
    app.UseStaticFiles(new StaticFileOptions { FileProvider = fileProvider });

    // The fallback serves index.html for any unmatched path so client-side routes load the
    // frontend.
    app.MapFallback(async context =>
    {
        // Unmatched /api paths get an empty 404 instead of the HTML page, so API clients do not
        // receive markup.
        if (context.Request.Path.StartsWithSegments("/api"))
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        context.Response.ContentType = "text/html; charset=utf-8";
        await context.Response.SendFileAsync(Path.Combine(frontendPath, "index.html"));
    });
}
else
{
    // Only mapped when wwwroot is absent; it points the reader to /api/health to confirm the
    // backend answers.
    app.MapGet("/", () => Results.Content(
        """
<html>
  <head><title>CORE</title></head>
  <body style="font-family:Segoe UI,Arial,sans-serif;margin:40px">
    <h1>CORE API ativa</h1>
    <p>O backend está respondendo, mas o frontend Web não foi encontrado.</p>
    <p>Coloque os arquivos do Flutter Web na pasta <strong>wwwroot</strong> ao lado do Core.Api.exe.</p>
    <p>Teste da API: <a href="/api/health">/api/health</a></p>
  </body>
</html>
""",
        "text/html; charset=utf-8"));
}

// Needs no token; the timestamp is taken in UTC on every call.
app.MapGet("/api/health", () =>
    Results.Ok(new
    {
        service = "CORE",
        status = "ok",
        integration = "MivaNia",
        mixfiscalContractVersion = 1,
        timestamp = DateTimeOffset.UtcNow
    }));

// Pattern "is { } denied" binds a non-null IResult from RequireCoreAccessAsync and returns it,
// otherwise the stored settings are returned; the same shape recurs across the settings and
// migration routes.
app.MapGet("/api/settings", async (
    HttpContext context,
    ICoreSettingsStore store,
    CoreWriteAuthorizationService authorization,
    CancellationToken ct) =>
    await RequireCoreAccessAsync(context, authorization, "core:settings:read", ct) is { } denied
        ? denied
        : Results.Ok(await store.GetCoreAsync(ct)));

// Login is accepted and returned as 200 even when it is incomplete, as long as IsOneAuthAccepted
// sees a pending two-factor or tenant-selection step.
app.MapPost("/api/one/login", async (OneLoginRequest request, CoreOneAccessService service, CancellationToken ct) =>
{
    var result = await service.LoginAsync(request, ct);
    return IsOneAuthAccepted(result)
        ? Results.Ok(result)
        : Results.BadRequest(OneAuthErrorResult(result.Validation));
});

// The challenge id from the route is handed with the code to VerifyTwoFactorAsync; rejection
// returns 400 with the joined validation messages.
app.MapPost("/api/one/2fa/challenges/{challengeId}/verify", async (string challengeId, OneTwoFactorVerifyRequest request, CoreOneAccessService service, CancellationToken ct) =>
{
    var result = await service.VerifyTwoFactorAsync(challengeId, request, ct);
    return IsOneAuthAccepted(result)
        ? Results.Ok(result)
        : Results.BadRequest(OneAuthErrorResult(result.Validation));
});

// Without a bearer token the call stops with 401 before the service is reached; the tenant choice
// comes from the JSON body.
app.MapPost("/api/one/context", async (HttpContext context, [FromBody] OneContextRequest request, CoreOneAccessService service, CancellationToken ct) =>
{
    if (!RequestAuth.TryGetBearerToken(context.Request, out var bearerToken))
    {
        return Results.Json(new { message = "Token One nao informado no header Authorization." }, statusCode: StatusCodes.Status401Unauthorized);
    }

    var result = await service.ResolveContextAsync(bearerToken, request, ct);
    return IsOneAuthAccepted(result)
        ? Results.Ok(result)
        : Results.BadRequest(OneAuthErrorResult(result.Validation));
});

// Returns the validation object itself, with 200 when Allowed and 403 otherwise, so the client
// sees the reasons in both cases.
app.MapGet("/api/one/access-context", async (HttpContext context, CoreOneAccessService service, CancellationToken ct) =>
{
    if (!RequestAuth.TryGetBearerToken(context.Request, out var bearerToken))
    {
        return Results.Json(new { message = "Token One nao informado no header Authorization." }, statusCode: StatusCodes.Status401Unauthorized);
    }

    var validation = await service.GetCurrentAccessAsync(bearerToken, ct);
    return validation.Allowed ? Results.Ok(validation) : Results.Json(validation, statusCode: StatusCodes.Status403Forbidden);
});

// Reading the certificate status needs the core:settings:read permission and, through
// ResolveAccessAsync, staff access.
app.MapGet("/api/settings/sefaz-gtin-certificate", async (HttpContext context, CoreWriteAuthorizationService authorization, ISefazGtinCertificateStore certificateStore, CancellationToken ct) =>
    await RequireCoreAccessAsync(context, authorization, "core:settings:read", ct) is { } denied
        ? denied
        : Results.Ok(await certificateStore.GetStatusAsync(ct)));

// The upload arrives as form data, and DisableAntiforgery is applied because minimal API form
// binding otherwise demands an antiforgery token.
app.MapPost("/api/settings/sefaz-gtin-certificate", async (
    HttpContext context,
    [FromForm] IFormFile file,
    [FromForm] string? password,
    CoreWriteAuthorizationService authorization,
    ISefazGtinCertificateStore certificateStore,
    CancellationToken ct) =>
{
    if (await RequireCoreAccessAsync(context, authorization, "core:settings:write", ct) is { } denied)
    {
        return denied;
    }

    // The uploaded file is copied fully into memory so the store receives a byte array together
    // with the optional password.
    await using var stream = file.OpenReadStream();
    await using var memory = new MemoryStream();
    await stream.CopyToAsync(memory, ct);
    var status = await certificateStore.SaveAsync(file.FileName, memory.ToArray(), password, ct);
    return Results.Ok(status);
}).DisableAntiforgery();

// Removal needs core:settings:write; the response is a fresh status object carrying only the
// confirmation message.
app.MapDelete("/api/settings/sefaz-gtin-certificate", async (HttpContext context, CoreWriteAuthorizationService authorization, ISefazGtinCertificateStore certificateStore, CancellationToken ct) =>
{
    if (await RequireCoreAccessAsync(context, authorization, "core:settings:write", ct) is { } denied)
    {
        return denied;
    }

    await certificateStore.RemoveAsync(ct);
    return Results.Ok(new SefazGtinCertificateStatus { Message = "Certificado A1 removido." });
});

// The whole CoreSettings body is saved in one call and the stored result is returned.
app.MapPut("/api/settings", async (HttpContext context, CoreSettings settings, ICoreSettingsStore store, CoreWriteAuthorizationService authorization, CancellationToken ct) =>
    await RequireCoreAccessAsync(context, authorization, "core:settings:write", ct) is { } denied
        ? denied
        : Results.Ok(await store.SaveAsync(settings, ct)));

// Reports the status checks of ValidateGestoresAsync; no token is required on this route.
app.MapGet("/api/gestores/status", async (ProductRegistrationService service, CancellationToken ct) =>
    Results.Ok(await service.ValidateGestoresAsync(ct)));

// A missing branch query value is passed as 0; an InvalidOperationException from validation
// becomes 400 here instead of reaching the outer middleware.
app.MapGet("/api/gestores/sequences/status", async (int? branch, string? kind, ProductRegistrationService service, CancellationToken ct) =>
{
    try
    {
        return Results.Ok(await service.ValidateGestoresSequencesAsync(branch ?? 0, kind, ct));
    }
    catch (InvalidOperationException exception)
    {
        return Results.BadRequest(new { message = exception.Message });
    }
});

// Lists branches for the caller, limited to those allowed by the One access context, with
// fallbacks when the local list is empty or the local bridge fails.
app.MapGet("/api/gestores/branches", async (
    HttpContext context,
    ProductRegistrationService service,
    CoreOneAccessService oneAccess,
    CoreWriteAuthorizationService authorization,
    MigrationCatalogService remoteJobs,
    CancellationToken ct) =>
{
    if (!RequestAuth.TryGetBearerToken(context.Request, out var bearerToken))
    {
        return Results.Unauthorized();
    }

    // This access result is the authorization scope used for the final filtering, on both the
    // normal path and the One-only fallback.
    var authorizedScope = await oneAccess.GetCurrentAccessAsync(bearerToken, ct);
    if (!authorizedScope.Allowed)
    {
        return Results.Json(authorizedScope, statusCode: StatusCodes.Status403Forbidden);
    }

    IReadOnlyList<ProductBranch> branches;
    try
    {
        branches = await service.ListBranchesAsync(ct);
        // An empty local list is replaced by branches mapped from the One context, but only when
        // that mapping yields at least one branch; otherwise the empty list is kept.
        if (branches.Count == 0 && RequestAuth.TryGetBearerToken(context.Request, out var scopedToken))
        {
            var oneAccessForFallback = await oneAccess.GetCurrentAccessAsync(scopedToken, ct);
            if (oneAccessForFallback.Allowed)
            {
                var branchesFromOne = CoreBranchScopeMapper.MapOneBranches(oneAccessForFallback.Context);
                if (branchesFromOne.Count > 0)
                {
                    branches = branchesFromOne;
                }
            }
        }
    }
    catch (Exception ex) when (IsLocalGestoresBridgeError(ex) && RequestAuth.TryGetBearerToken(context.Request, out var fallbackBearerToken))
    {
        // Reached only when IsLocalGestoresBridgeError matched and a token is present; access is
        // checked again before any remote job is sent.
        var access = await oneAccess.GetCurrentAccessAsync(fallbackBearerToken, ct);
        if (!access.Allowed)
        {
            return Results.Json(access, statusCode: StatusCodes.Status403Forbidden);
        }

        // The empty permission string asks only for core access without a specific permission,
        // which is needed to obtain the user for the remote job.
        var fallbackAuthorization = await ResolveCoreWriteAccessAsync(context, authorization, string.Empty, ct);
        if (!fallbackAuthorization.Allowed)
        {
            return fallbackAuthorization.Result!;
        }

        try
        {
            // Asks the client's local core, through a remote job, to run
            // /api/local/gestores/branches.
            branches = await GetToolsBranchesViaRemoteEngineAsync(
                RequestAuth.RequireBearerToken(context.Request),
                remoteJobs,
                fallbackAuthorization.Authorization.User,
                ct);
        }
        catch (InvalidOperationException remoteFallbackError)
        {
            // When the remote job fails, the answer still succeeds with One-derived branches
            // filtered to the authorized scope, plus a warning explaining the remote failure.
            branches = CoreBranchScopeMapper.FilterAuthorizedBranches(CoreBranchScopeMapper.MapOneBranches(access.Context), authorizedScope.Context);
            return Results.Ok(new
            {
                branches,
                warnings = new[] { BuildRemoteEngineFallbackMessage(remoteFallbackError) }
            });
        }
    }

    // Every branch list, local, One-derived or remote, passes through the same scope filter before
    // being returned.
    var authorizedBranches = CoreBranchScopeMapper.FilterAuthorizedBranches(branches, authorizedScope.Context);
    return Results.Ok(new { branches = authorizedBranches });
});

// Brands have no One-derived source, so a remote failure yields an empty list with a warning
// instead of an error status.
app.MapGet("/api/gestores/brands", async (
    HttpContext context,
    ProductRegistrationService service,
    CoreOneAccessService oneAccess,
    CoreWriteAuthorizationService authorization,
    MigrationCatalogService remoteJobs,
    CancellationToken ct) =>
{
    IReadOnlyList<ProductBrand> brands;
    try
    {
        // Without a token, a local bridge error is not caught by the filter below and propagates
        // to the outer middleware.
        brands = await service.ListBrandsAsync(ct);
    }
    catch (Exception ex) when (IsLocalGestoresBridgeError(ex) && RequestAuth.TryGetBearerToken(context.Request, out var bearerToken))
    {
        var access = await oneAccess.GetCurrentAccessAsync(bearerToken, ct);
        if (!access.Allowed)
        {
            return Results.Json(access, statusCode: StatusCodes.Status403Forbidden);
        }

        var coreAuthorization = await ResolveCoreWriteAccessAsync(context, authorization, string.Empty, ct);
        if (!coreAuthorization.Allowed)
        {
            return coreAuthorization.Result!;
        }

        try
        {
            // Runs /api/local/gestores/brands on the client's local core through a remote job.
            brands = await GetToolsBrandsViaRemoteEngineAsync(
                RequestAuth.RequireBearerToken(context.Request),
                remoteJobs,
                coreAuthorization.Authorization.User,
                ct);
        }
        catch (InvalidOperationException remoteFallbackError)
        {
            brands = Array.Empty<ProductBrand>();
            return Results.Ok(new
            {
                brands,
                warnings = new[] { BuildRemoteEngineFallbackMessage(remoteFallbackError) }
            });
        }
    }

    return Results.Ok(new { brands });
});

// With a bearer token the search always goes to a remote job; without one it runs locally, but
// only for Windows loopback callers.
app.MapPost("/api/products/search", async (HttpContext context, ProductLookupRequest request, CoreWriteAuthorizationService authorization, MigrationCatalogService remoteJobs, ProductRegistrationService service, CancellationToken ct) =>
{
    if (RequestAuth.TryGetBearerToken(context.Request, out var bearerToken))
    {
        var authorized = await ResolveCoreWriteAccessAsync(context, authorization, string.Empty, ct);
        if (!authorized.Allowed)
        {
            return authorized.Result!;
        }

        // The serialized request is forwarded unchanged, and the request's CNPJ and branch select
        // the target store of the job.
        var remoteResult = await SubmitToolsRemoteJobAndWaitAsync(
            bearerToken,
            remoteJobs,
            authorized.Authorization.User,
            "core.gestores.product.lookup",
            "/api/products/search",
            JsonSerializer.SerializeToElement(request),
            request.CnpjEmpresa,
            request.Branch,
            ct);

        // A completed job with no result body is reported as 503 so the client retries; a present
        // result is returned as raw JSON with 200.
        return remoteResult.Result is null
            ? Results.Json(new { message = "A busca ainda nao retornou resultados. Tente novamente." }, statusCode: StatusCodes.Status503ServiceUnavailable)
            : Results.Json(remoteResult.Result.Value, statusCode: StatusCodes.Status200OK);
    }

    // Token-less calls are the path used when a remote job calls back into this server on the same
    // machine, so only loopback on Windows is accepted.
    if (!OperatingSystem.IsWindows() || context.Connection.RemoteIpAddress is null || !IPAddress.IsLoopback(context.Connection.RemoteIpAddress))
    {
        return Results.Unauthorized();
    }

    return Results.Ok(new { results = await service.SearchAsync(request, ct) });
});

// Same remote-or-local split as search; the remote job uses the lookup capability but targets the
// barcode-availability endpoint.
app.MapPost("/api/products/barcode-availability", async (HttpContext context, BarcodeAvailabilityRequest request, CoreWriteAuthorizationService authorization, MigrationCatalogService remoteJobs, ProductRegistrationService service, CancellationToken ct) =>
{
    if (RequestAuth.TryGetBearerToken(context.Request, out var bearerToken))
    {
        var authorized = await ResolveCoreWriteAccessAsync(context, authorization, string.Empty, ct);
        if (!authorized.Allowed)
        {
            return authorized.Result!;
        }

        var remoteResult = await SubmitToolsRemoteJobAndWaitAsync(
            bearerToken,
            remoteJobs,
            authorized.Authorization.User,
            "core.gestores.product.lookup",
            "/api/products/barcode-availability",
            JsonSerializer.SerializeToElement(request),
            request.CnpjEmpresa,
            request.Branch,
            ct);

        return remoteResult.Result is null
            ? Results.Json(new { message = "Nao foi possivel validar o codigo no Gestores." }, statusCode: StatusCodes.Status503ServiceUnavailable)
            : Results.Json(remoteResult.Result.Value, statusCode: StatusCodes.Status200OK);
    }

    if (!OperatingSystem.IsWindows() || context.Connection.RemoteIpAddress is null || !IPAddress.IsLoopback(context.Connection.RemoteIpAddress))
    {
        return Results.Unauthorized();
    }

    return Results.Ok(new { available = await service.IsBarcodeAvailableAsync(request, ct) });
});

// Looks up a product by remote job when a token is present, with a local lookup as fallback when
// the remote job fails for a reason other than not found.
app.MapPost("/api/products/lookup", async (HttpContext context, ProductLookupRequest request, CoreWriteAuthorizationService authorization, MigrationCatalogService remoteJobs, ProductRegistrationService service, CancellationToken ct) =>
{
    if (RequestAuth.TryGetBearerToken(context.Request, out var bearerToken))
    {
        var authorized = await ResolveCoreWriteAccessAsync(context, authorization, string.Empty, ct);
        if (!authorized.Allowed)
        {
            return authorized.Result!;
        }

        try
        {
            var lookup = await GetProductViaRemoteEngineAsync(bearerToken, request, remoteJobs, authorized.Authorization.User, ct);
            // A null result means the job returned no body or a body flagged notFound, and both
            // become 404 with the standard not-found body.
            return lookup is null ? Results.NotFound(NotFoundLookupBody()) : Results.Ok(lookup);
        }
        catch (InvalidOperationException remoteError)
        {
            // The remote error text is inspected first so that a product missing upstream is
            // reported as 404, not as a connectivity failure.
            if (IsProductNotFoundRemoteMessage(remoteError.Message))
            {
                return Results.NotFound(NotFoundLookupBody());
            }

            // On other remote failures the local service is tried; a found product is returned
            // with its status text noting the remote unavailability.
            var fallbackResult = await TryLocalLookupFallbackAsync(request, service, remoteError, ct);
            if (fallbackResult.Product is not null)
            {
                return Results.Ok(fallbackResult.Product);
            }

            // A non-empty error message means the local fallback itself threw; a (null, null)
            // result means it ran but found nothing and falls to the generic message below.
            if (!string.IsNullOrWhiteSpace(fallbackResult.ErrorMessage))
            {
                return Results.Json(new { message = fallbackResult.ErrorMessage }, statusCode: StatusCodes.Status503ServiceUnavailable);
            }

            return Results.Json(new { message = BuildRemoteEngineFallbackMessage(remoteError) }, statusCode: StatusCodes.Status503ServiceUnavailable);
        }
    }

    // Local path for token-less calls, limited to Windows loopback callers like the other product
    // routes.
    if (!OperatingSystem.IsWindows() || context.Connection.RemoteIpAddress is null || !IPAddress.IsLoopback(context.Connection.RemoteIpAddress))
    {
        return Results.Unauthorized();
    }

    var product = await service.LookupAsync(request, ct);
    if (product is not null)
    {
        return Results.Ok(product);
    }

    // When the call carries the remote-job header, not found is answered with 200 and a notFound
    // body, so the job completes and IsProductNotFoundResult can detect it on the calling side.
    return IsRemoteJobCallback(context) ? Results.Ok(NotFoundLookupBody()) : Results.NotFound(NotFoundLookupBody());
});

// Registers a product, checking the branch against the caller's One scope and falling back to a
// remote job when the local bridge is unavailable.
app.MapPost("/api/products/register", async (HttpContext context, ProductRegistrationOptions options, CoreWriteAuthorizationService authorization, ProductRegistrationService service, MigrationCatalogService remoteJobs, CancellationToken ct) =>
{
    // Uses the write authorization path, AuthorizeGestoresWriteAsync, with the fiscal-review apply
    // permission, unlike the read routes which use core access.
    var authorized = await ResolveWriteAccessAsync(context, authorization, "core:fiscal-review:apply", ct);
    if (!authorized.Allowed)
    {
        return authorized.Result!;
    }

    try
    {
        // For non-staff users the branch must belong to one of their authorized CNPJs; staff skip
        // the check.
        var branchDenied = await RequireTenantMatrixBranchAsync(authorized.Authorization.User, options.Branch, service, ct);
        if (branchDenied is not null)
        {
            return branchDenied;
        }
    }
    catch (Exception ex) when (IsLocalGestoresBridgeError(ex))
    {
        // When the local branch check hits a bridge error, the same check is redone against
        // branches listed through a remote job.
        var remoteBranchDenied = await RequireRemoteTenantMatrixBranchAsync(
            RequestAuth.RequireBearerToken(context.Request),
            remoteJobs,
            authorized.Authorization.User,
            options.Branch,
            ct);
        if (remoteBranchDenied is not null)
        {
            return remoteBranchDenied;
        }
    }

    // Copies the options with audit identity from the authorized user; a blank login becomes an
    // empty string rather than null.
    var enriched = options with
    {
        AuditUser = string.IsNullOrWhiteSpace(authorized.Authorization.User.GestoresLogin) ? string.Empty : authorized.Authorization.User.GestoresLogin,
        AuditGestoresUserId = authorized.Authorization.User.GestoresUserId,
        AuditGestoresPersonId = authorized.Authorization.User.GestoresPersonId
    };

    try
    {
        // A result with Success false is a 400 carrying the registration result, not an exception.
        var localResult = await service.RegisterAsync(enriched, ct);
        return localResult.Success ? Results.Ok(localResult) : Results.BadRequest(localResult);
    }
    catch (Exception ex) when (IsLocalGestoresBridgeError(ex))
    {
        var user = authorized.Authorization.User;
        // Waits up to 35 seconds and does not go through SubmitToolsRemoteJobAndWaitAsync, so a
        // non-completed status does not throw here; the idempotency key joins user, branch,
        // barcode and a UTC timestamp to the second, so the same product on the same branch within
        // one second shares a key, and branch 0 is sent as the user's store.
        var remoteResult = await remoteJobs.SubmitRemoteJobAndWaitAsync(
            RequestAuth.RequireBearerToken(context.Request),
            new RemoteEngineJobRequest
            {
                JobId = Guid.NewGuid().ToString("N"),
                IdempotencyKey = $"{user.OneUserId}:{options.Branch}:{options.Product.Barcode}:{DateTimeOffset.UtcNow:yyyyMMddHHmmss}",
                Capability = "core.gestores.product-fiscal-review.apply",
                Mode = "apply",
                Cnpj = PrincipalCnpj(user),
                StoreId = user.StoreId,
                BranchId = options.Branch == 0 ? user.StoreId : options.Branch,
                Payload = JsonSerializer.SerializeToElement(new
                {
                    endpoint = "/api/local/gestores/products/register",
                    request = enriched
                })
            },
            user,
            TimeSpan.FromSeconds(35),
            ct);

        // Only an object payload with a "success" property is treated as a registration result and
        // deserialized with web defaults (camelCase, case-insensitive).
        if (remoteResult.Result is { } remotePayload
            && remotePayload.ValueKind == JsonValueKind.Object
            && remotePayload.TryGetProperty("success", out _))
        {
            var registration = JsonSerializer.Deserialize<ProductRegistrationResult>(remotePayload.GetRawText(), new JsonSerializerOptions(JsonSerializerDefaults.Web));
            if (registration is not null)
            {
                return registration.Success ? Results.Ok(registration) : Results.BadRequest(registration);
            }
        }

        // Status comparison is lowercased, so "Failed" or "ERROR" also yield 400, using the job
        // message when present.
        if (new[] { "error", "failed", "cancelled" }.Contains(remoteResult.Status?.ToLowerInvariant()))
        {
            return Results.BadRequest(new
            {
                message = string.IsNullOrWhiteSpace(remoteResult.Message)
                    ? "Nao foi possivel cadastrar o produto na loja."
                    : remoteResult.Message
            });
        }

        // Any other status, such as a job still running, gives 202 with a Location pointing at the
        // job path and a non-successful result describing the submission.
        return Results.Accepted(
            "/api/remote-engine/jobs/" + Uri.EscapeDataString(remoteResult.JobId),
            new ProductRegistrationResult(
                false,
                null,
                string.IsNullOrWhiteSpace(remoteResult.Status) ? "remote_job_submitted" : remoteResult.Status,
                ["Job enviado ao Remote Engine para aplicacao no Core local do cliente."],
                [string.IsNullOrWhiteSpace(remoteResult.Message) ? "Acompanhe o processamento pelo historico de jobs." : remoteResult.Message]));
    }
});

// Target of the remote registration job; the gate middleware keeps it to Windows loopback callers.
app.MapPost("/api/local/gestores/products/register", async (ProductRegistrationOptions options, ProductRegistrationService service, CancellationToken ct) =>
{
    // At least one audit identity (login, user id or person id) must be present, so registrations
    // arriving through a job always carry a user to record.
    if (string.IsNullOrWhiteSpace(options.AuditUser) && options.AuditGestoresUserId is null && options.AuditGestoresPersonId is null)
    {
        return Results.BadRequest(new { message = "Job local sem usuario Gestores de auditoria." });
    }

    var result = await service.RegisterAsync(options, ct);
    return result.Success ? Results.Ok(result) : Results.BadRequest(result);
});

// Local counterparts of the remote branch and brand jobs, answered as POST because the job runner
// posts to the endpoint named in its payload.
app.MapPost("/api/local/gestores/branches", async (ProductRegistrationService service, CancellationToken ct) =>
    Results.Ok(new { branches = await service.ListBranchesAsync(ct) }));

app.MapPost("/api/local/gestores/brands", async (ProductRegistrationService service, CancellationToken ct) =>
    Results.Ok(new { brands = await service.ListBrandsAsync(ct) }));

// Previews a CSV without storing it; an empty upload is rejected before any parsing, and Preview
// reads the stream synchronously.
app.MapPost("/api/imports/csv/preview", async (HttpContext context, IFormFile file, CoreWriteAuthorizationService authorization, CsvImportService service, CancellationToken ct) =>
{
    if (await RequireCoreAccessAsync(context, authorization, "core:imports:preview", ct) is { } denied)
    {
        return denied;
    }

    if (file.Length == 0)
    {
        return Results.BadRequest(new { message = "Arquivo CSV vazio." });
    }

    await using var stream = file.OpenReadStream();
    var preview = service.Preview(stream);
    return Results.Ok(preview);
}).DisableAntiforgery();

// Same checks as the generic CSV preview, but the file is parsed as products.
app.MapPost("/api/imports/products/csv/preview", async (HttpContext context, IFormFile file, CoreWriteAuthorizationService authorization, CsvImportService service, CancellationToken ct) =>
{
    if (await RequireCoreAccessAsync(context, authorization, "core:imports:preview", ct) is { } denied)
    {
        return denied;
    }

    if (file.Length == 0)
    {
        return Results.BadRequest(new { message = "Arquivo CSV vazio." });
    }

    await using var stream = file.OpenReadStream();
    var preview = service.PreviewProducts(stream);
    return Results.Ok(preview);
}).DisableAntiforgery();

// Parses the file as people with the "customer" kind; the path lies under a prefix that the gate
// middleware answers with 410.
app.MapPost("/api/imports/customers/csv/preview", async (HttpContext context, IFormFile file, CoreWriteAuthorizationService authorization, CsvImportService service, CancellationToken ct) =>
{
    if (await RequireCoreAccessAsync(context, authorization, "core:imports:preview", ct) is { } denied)
    {
        return denied;
    }

    if (file.Length == 0)
    {
        return Results.BadRequest(new { message = "Arquivo CSV vazio." });
    }

    await using var stream = file.OpenReadStream();
    var preview = service.PreviewPeople(stream, "customer");
    return Results.Ok(preview);
}).DisableAntiforgery();

// Parses the file as people with the "supplier" kind; the path lies under a prefix the gate
// middleware answers with 410.
app.MapPost("/api/imports/suppliers/csv/preview", async (HttpContext context, IFormFile file, CoreWriteAuthorizationService authorization, CsvImportService service, CancellationToken ct) =>
{
    if (await RequireCoreAccessAsync(context, authorization, "core:imports:preview", ct) is { } denied)
    {
        return denied;
    }

    if (file.Length == 0)
    {
        return Results.BadRequest(new { message = "Arquivo CSV vazio." });
    }

    await using var stream = file.OpenReadStream();
    var preview = service.PreviewPeople(stream, "supplier");
    return Results.Ok(preview);
}).DisableAntiforgery();

// Parses the file as financial titles of kind "payable", under a prefix that the gate middleware
// answers with 410.
app.MapPost("/api/imports/payables/csv/preview", async (HttpContext context, IFormFile file, CoreWriteAuthorizationService authorization, CsvImportService service, CancellationToken ct) =>
{
    if (await RequireCoreAccessAsync(context, authorization, "core:imports:preview", ct) is { } denied)
    {
        return denied;
    }

    if (file.Length == 0)
    {
        return Results.BadRequest(new { message = "Arquivo CSV vazio." });
    }

    await using var stream = file.OpenReadStream();
    var preview = service.PreviewFinancialTitles(stream, "payable");
    return Results.Ok(preview);
}).DisableAntiforgery();

// Parses the file as financial titles of kind "receivable", under a prefix that the gate
// middleware answers with 410.
app.MapPost("/api/imports/receivables/csv/preview", async (HttpContext context, IFormFile file, CoreWriteAuthorizationService authorization, CsvImportService service, CancellationToken ct) =>
{
    if (await RequireCoreAccessAsync(context, authorization, "core:imports:preview", ct) is { } denied)
    {
        return denied;
    }

    if (file.Length == 0)
    {
        return Results.BadRequest(new { message = "Arquivo CSV vazio." });
    }

    await using var stream = file.OpenReadStream();
    var preview = service.PreviewFinancialTitles(stream, "receivable");
    return Results.Ok(preview);
}).DisableAntiforgery();

// Parses the file as product packages with the same permission and empty-file checks.
app.MapPost("/api/imports/product-packages/csv/preview", async (HttpContext context, IFormFile file, CoreWriteAuthorizationService authorization, CsvImportService service, CancellationToken ct) =>
{
    if (await RequireCoreAccessAsync(context, authorization, "core:imports:preview", ct) is { } denied)
    {
        return denied;
    }

    if (file.Length == 0)
    {
        return Results.BadRequest(new { message = "Arquivo CSV vazio." });
    }

    await using var stream = file.OpenReadStream();
    var preview = service.PreviewProductPackages(stream);
    return Results.Ok(preview);
}).DisableAntiforgery();

// Batches are listed for the resolved user, so what is returned depends on that user.
app.MapGet("/api/imports/batches", async (HttpContext context, CoreWriteAuthorizationService authorization, ImportBatchService service, CancellationToken ct) =>
{
    var authorized = await ResolveAccessAsync(context, authorization, "core:imports:preview", ct);
    if (!authorized.Allowed)
    {
        return authorized.Result!;
    }

    return Results.Ok(new { batches = await service.ListAsync(authorized.Authorization.User, ct) });
});

app.MapGet("/api/imports/batches/{batchId}", async (HttpContext context, string batchId, CoreWriteAuthorizationService authorization, ImportBatchService service, CancellationToken ct) =>
{
    var authorized = await ResolveAccessAsync(context, authorization, "core:imports:preview", ct);
    if (!authorized.Allowed)
    {
        return authorized.Result!;
    }

    // A batch the user cannot see comes back as null and is reported as not found.
    var batch = await service.GetAsync(batchId, authorized.Authorization.User, ct);
    return batch is null
        ? Results.NotFound(new { message = "Lote de importacao nao encontrado." })
        : Results.Ok(batch);
});

app.MapGet("/api/imports/batches/{batchId}/fiscal-review/pending", async (
    HttpContext context,
    string batchId,
    CoreWriteAuthorizationService authorization,
    ImportBatchService batchService,
    ProductFiscalReviewService reviewService,
    CancellationToken ct) =>
{
    var authorized = await ResolveAccessAsync(context, authorization, "core:imports:preview", ct);
    if (!authorized.Allowed)
    {
        return authorized.Result!;
    }

    // The batch is fetched first so an unknown or unreachable batch gives 404 before the review
    // queue is built.
    var batch = await batchService.GetAsync(batchId, authorized.Authorization.User, ct);
    if (batch is null)
    {
        return Results.NotFound(new { message = "Lote de importacao nao encontrado." });
    }

    try
    {
        // Errors from building the pending queue are returned as 400 with the service message.
        var queue = await reviewService.ListPendingAsync(batchId, ct);
        return Results.Ok(queue);
    }
    catch (InvalidOperationException exception)
    {
        return Results.BadRequest(new { message = exception.Message });
    }
});

app.MapPost("/api/imports/batches/{batchId}/fiscal-review/lookup", async (
    HttpContext context,
    string batchId,
    ProductFiscalReviewLookupRequest request,
    CoreWriteAuthorizationService authorization,
    ImportBatchService batchService,
    ProductFiscalReviewService reviewService,
    ProductRegistrationService productService,
    CancellationToken ct) =>
{
    // Requires the fiscal-review lookup permission in addition to staff access.
    var authorized = await ResolveAccessAsync(context, authorization, "core:fiscal-review:lookup", ct);
    if (!authorized.Allowed)
    {
        return authorized.Result!;
    }

    var batch = await batchService.GetAsync(batchId, authorized.Authorization.User, ct);
    if (batch is null)
    {
        return Results.NotFound(new { message = "Lote de importacao nao encontrado." });
    }

    ProductFiscalReviewLookupContext lookup;
    try
    {
        // BuildLookupAsync turns the batch row chosen in the request into a lookup request; its
        // InvalidOperationException becomes 400.
        lookup = await reviewService.BuildLookupAsync(batchId, request, ct);
    }
    catch (InvalidOperationException exception)
    {
        return Results.BadRequest(new { message = exception.Message });
    }

    // The candidate comes from the local lookup only, never a remote job, and Found is true
    // exactly when a candidate exists.
    var candidate = await productService.LookupAsync(lookup.LookupRequest, ct);
    return Results.Ok(new ProductFiscalReviewLookupResult
    {
        BatchId = lookup.BatchId,
        RowNumber = lookup.RowNumber,
        Query = lookup.Query,
        ImportedProduct = lookup.ImportedProduct,
        LookupResult = candidate,
        Found = candidate is not null,
        Message = candidate is null
            ? "Produto nao encontrado na consulta fiscal manual."
            : "Consulta fiscal manual concluida."
    });
});

app.MapPost("/api/imports/batches/{batchId}/confirm-preview", async (HttpContext context, string batchId, CoreWriteAuthorizationService authorization, ImportBatchService service, CancellationToken ct) =>
{
    var access = await ResolveAccessAsync(context, authorization, "core:imports:preview", ct);
    if (!access.Allowed)
    {
        return access.Result!;
    }

    // EnsureCanAccessAsync runs before the state change, mapping UnauthorizedAccessException to
    // 403 and InvalidOperationException to 404.
    var scopeResult = await RequireBatchAccessAsync(batchId, access.Authorization.User, service, ct);
    if (scopeResult is not null)
    {
        return scopeResult;
    }

    try
    {
        var batch = await service.MarkWaitingConfirmationAsync(batchId, access.Authorization.User, ct);
        return Results.Ok(batch);
    }
    catch (InvalidOperationException exception)
    {
        // A failure to change the batch state is reported as 404 with the service message.
        return Results.NotFound(new { message = exception.Message });
    }
});

app.MapPost("/api/imports/batches/{batchId}/cancel", async (HttpContext context, string batchId, CoreWriteAuthorizationService authorization, ImportBatchService service, CancellationToken ct) =>
{
    var access = await ResolveAccessAsync(context, authorization, "core:imports:preview", ct);
    if (!access.Allowed)
    {
        return access.Result!;
    }

    var scopeResult = await RequireBatchAccessAsync(batchId, access.Authorization.User, service, ct);
    if (scopeResult is not null)
    {
        return scopeResult;
    }

    try
    {
        // Cancellation goes through the same access and scope checks as confirm-preview.
        var batch = await service.CancelAsync(batchId, access.Authorization.User, ct);
        return Results.Ok(batch);
    }
    catch (InvalidOperationException exception)
    {
        return Results.NotFound(new { message = exception.Message });
    }
});

// Builds the commit plan for a batch and a target branch, which is a required query value here.
app.MapGet("/api/imports/batches/{batchId}/commit-plan", async (
    HttpContext context,
    string batchId,
    int branch,
    CoreWriteAuthorizationService authorization,
    ImportBatchCommitService service,
    ImportBatchService batchService,
    ProductRegistrationService branchScopeService,
    CancellationToken ct) =>
{
    // Checks run in order: write permission, staff, batch scope, then branch scope, and the first
    // denial is returned.
    var writeAccess = await ResolveWriteAccessAsync(context, authorization, "core:imports:commit", ct);
    if (!writeAccess.Allowed)
    {
        return writeAccess.Result!;
    }

    if (RequireStaffAccess(writeAccess.Authorization.User) is { } staffDenied)
    {
        return staffDenied;
    }

    if (await RequireBatchAccessAsync(batchId, writeAccess.Authorization.User, batchService, ct) is { } scopeResult)
    {
        return scopeResult;
    }

    if (await RequireTenantMatrixBranchAsync(writeAccess.Authorization.User, branch, branchScopeService, ct) is { } branchScopeResult)
    {
        return branchScopeResult;
    }

    try
    {
        // Plan-building errors are reported as 404 with the service message.
        var plan = await service.BuildPlanAsync(batchId, branch, writeAccess.Authorization.User, ct);
        return Results.Ok(plan);
    }
    catch (InvalidOperationException exception)
    {
        return Results.NotFound(new { message = exception.Message });
    }
});

// Same check sequence as commit-plan before the batch is written to the given branch.
app.MapPost("/api/imports/batches/{batchId}/commit", async (
    HttpContext context,
    string batchId,
    int branch,
    CoreWriteAuthorizationService authorization,
    ImportBatchCommitService service,
    ImportBatchService batchService,
    ProductRegistrationService branchScopeService,
    CancellationToken ct) =>
{
    var writeAccess = await ResolveWriteAccessAsync(context, authorization, "core:imports:commit", ct);
    if (!writeAccess.Allowed)
    {
        return writeAccess.Result!;
    }

    if (RequireStaffAccess(writeAccess.Authorization.User) is { } staffDenied)
    {
        return staffDenied;
    }

    if (await RequireBatchAccessAsync(batchId, writeAccess.Authorization.User, batchService, ct) is { } scopeResult)
    {
        return scopeResult;
    }

    if (await RequireTenantMatrixBranchAsync(writeAccess.Authorization.User, branch, branchScopeService, ct) is { } branchScopeResult)
    {
        return branchScopeResult;
    }

    try
    {
        var result = await service.CommitAsync(batchId, branch, writeAccess.Authorization.User, ct);
        // An unsuccessful commit is a 409 that carries the commit result.
        return result.Success
            ? Results.Ok(result)
            : Results.Conflict(result);
    }
    catch (InvalidOperationException exception)
    {
        return Results.NotFound(new { message = exception.Message });
    }
});

// Creates a stored preview batch from a CSV of the given kind, targeting a business group, CNPJ,
// store and branch taken from the form or from the user.
app.MapPost("/api/imports/{kind}/csv/batches/preview", async (
    HttpContext context,
    string kind,
    IFormFile file,
    [FromForm] int? businessGroupId,
    [FromForm] string? cnpj,
    [FromForm] int? storeId,
    [FromForm] int? branchId,
    CoreWriteAuthorizationService authorization,
    ImportBatchService service,
    CancellationToken ct) =>
{
    var authorized = await ResolveAccessAsync(context, authorization, "core:imports:preview", ct);
    if (!authorized.Allowed)
    {
        return authorized.Result!;
    }

    if (file.Length == 0)
    {
        return Results.BadRequest(new { message = "Arquivo CSV vazio." });
    }

    // The "is <= 0" pattern matches only non-null values, so an omitted id passes while 0 or a
    // negative value is rejected.
    if (businessGroupId is <= 0)
    {
        return Results.BadRequest(new { message = "Grupo empresarial alvo invalido para o lote de importacao." });
    }

    if (storeId is <= 0)
    {
        return Results.BadRequest(new { message = "Loja alvo invalida para o lote de importacao." });
    }

    if (branchId is <= 0)
    {
        return Results.BadRequest(new { message = "Filial alvo invalida para o lote de importacao." });
    }

    var user = authorized.Authorization.User;
    // Omitted targets fall back to the user: no businessGroupId uses the user's group, a blank
    // cnpj uses the user's principal CNPJ and a trimmed one is kept otherwise.
    var effectiveBusinessGroupId = businessGroupId ?? user.BusinessGroupId;
    var effectiveCnpj = string.IsNullOrWhiteSpace(cnpj) ? user.PrincipalCnpj : cnpj.Trim();
    var effectiveStoreId = storeId ?? user.StoreId;
    // Marks cross-tenant staff work only when both groups are known and differ, for example a
    // staff user of group 3 targeting group 8.
    var staffCrossTenantAccess = user.IsStaff
        && effectiveBusinessGroupId is not null
        && user.BusinessGroupId is not null
        && effectiveBusinessGroupId != user.BusinessGroupId;
    // At least one of group, CNPJ or store must survive the fallbacks, otherwise the batch has no
    // target.
    if (effectiveBusinessGroupId is null && string.IsNullOrWhiteSpace(effectiveCnpj) && effectiveStoreId is null)
    {
        return Results.BadRequest(new { message = "Informe grupo empresarial, CNPJ ou loja alvo para criar lote de importacao CSV." });
    }

    try
    {
        await using var stream = file.OpenReadStream();
        // The actor records both origin and target groups plus the staff flag, and
        // InvalidOperationException from creation becomes 400.
        var batch = await service.CreateCsvPreviewAsync(
            stream,
            kind,
            file.FileName,
            new ImportBatchActor
            {
                AccessMode = user.IsStaff ? "staff" : "common",
                OneUserId = user.OneUserId,
                OneUserEmail = user.Email,
                BusinessGroupId = effectiveBusinessGroupId,
                OriginBusinessGroupId = user.BusinessGroupId,
                TargetBusinessGroupId = effectiveBusinessGroupId,
                StaffCrossTenantAccess = staffCrossTenantAccess,
                Cnpj = effectiveCnpj,
                StoreId = effectiveStoreId,
                BranchId = branchId,
                GestoresUserId = user.GestoresUserId,
                GestoresLogin = user.GestoresLogin
            },
            ct);
        return Results.Ok(batch);
    }
    catch (InvalidOperationException exception)
    {
        return Results.BadRequest(new { message = exception.Message });
    }
}).DisableAntiforgery();

// Query-string filter values bind through AsParameters; the token is read again with
// RequireBearerToken, since resolving access already proved it is present.
app.MapGet("/api/migration/catalog", async (
    HttpContext context,
    [AsParameters] MigrationCatalogFilter filter,
    CoreWriteAuthorizationService authorization,
    MigrationCatalogService service,
    CancellationToken ct) =>
{
    var access = await ResolveAccessAsync(context, authorization, "core:migration:catalog", ct);
    if (!access.Allowed)
    {
        return access.Result!;
    }

    return Results.Ok(await service.GetCatalogAsync(RequestAuth.RequireBearerToken(context.Request), filter, access.Authorization.User, ct));
});

app.MapGet("/api/migration/query-sets/{querySetId}/versions/{version:int}", async (HttpContext context, string querySetId, int version, CoreWriteAuthorizationService authorization, MigrationCatalogService service, CancellationToken ct) =>
{
    if (await RequireCoreAccessAsync(context, authorization, "core:migration:catalog", ct) is { } denied)
    {
        return denied;
    }

    var query = await service.GetQueryAsync(RequestAuth.RequireBearerToken(context.Request), querySetId, version, ct);
    // The query is returned in both cases, with 400 when IsValid is false.
    return query.IsValid ? Results.Ok(query) : Results.BadRequest(query);
});

app.MapPost("/api/migration/sql/validate", async (HttpContext context, SqlValidationRequest request, CoreWriteAuthorizationService authorization, SqlSelectOnlyValidator validator, CancellationToken ct) =>
{
    if (await RequireCoreAccessAsync(context, authorization, "core:migration:catalog", ct) is { } denied)
    {
        return denied;
    }

    // Validation runs on the SQL text alone; the result is 400 when the validator rejects it.
    var result = validator.Validate(request.Sql);
    return result.IsValid ? Results.Ok(result) : Results.BadRequest(result);
});

app.MapPost("/api/remote-engine/jobs", async (HttpContext context, RemoteEngineJobRequest request, CoreWriteAuthorizationService authorization, MigrationCatalogService service, CancellationToken ct) =>
{
    var access = await ResolveAccessAsync(context, authorization, "core:remote-engine:jobs", ct);
    if (!access.Allowed)
    {
        return access.Result!;
    }

    // For non-staff callers the target group and CNPJ in the job must match their One scope before
    // the job is submitted.
    if (RequireTenantScope(access.Authorization.User, request.TargetBusinessGroupId, request.Cnpj) is { } scopeResult)
    {
        return scopeResult;
    }

    try
    {
        var result = await service.SubmitRemoteJobAsync(RequestAuth.RequireBearerToken(context.Request), request, access.Authorization.User, ct);
        return Results.Ok(result);
    }
    catch (InvalidOperationException exception)
    {
        return Results.BadRequest(new { message = exception.Message });
    }
});

app.MapPost("/api/migration/database/preview-jobs", async (HttpContext context, DatabaseImportPreviewJobRequest request, CoreWriteAuthorizationService authorization, DatabaseImportPreviewJobService service, CancellationToken ct) =>
{
    // Requires the connectors execute permission, then the same tenant scope check as remote jobs.
    var access = await ResolveAccessAsync(context, authorization, "core:connectors:execute", ct);
    if (!access.Allowed)
    {
        return access.Result!;
    }

    if (RequireTenantScope(access.Authorization.User, request.TargetBusinessGroupId, request.Cnpj) is { } scopeResult)
    {
        return scopeResult;
    }

    var result = await service.SubmitPreviewJobAsync(RequestAuth.RequireBearerToken(context.Request), request, access.Authorization.User, ct);
    return result.Submitted ? Results.Ok(result) : Results.BadRequest(result);
});

// Callback for a preview job; the bearer here is a job ticket passed to AcceptPreviewResultAsync,
// not checked through CoreWriteAuthorizationService.
app.MapPost("/api/migration/database/preview-jobs/{jobId}/result", async (
    HttpContext context,
    string jobId,
    DatabaseImportPreviewJobCallbackRequest request,
    DatabaseImportPreviewResultService service,
    CancellationToken ct) =>
{
    if (!RequestAuth.TryGetBearerToken(context.Request, out var bearerToken))
    {
        return Results.Json(new { message = "Job ticket nao informado no header Authorization." }, statusCode: StatusCodes.Status401Unauthorized);
    }

    var result = await service.AcceptPreviewResultAsync(bearerToken, jobId, request, ct);
    return result.Accepted ? Results.Ok(result) : Results.BadRequest(result);
});

app.Run();

// Keeps only digits, for example "12.345.678/0001-90" becomes "12345678000190"; null gives an
// empty string.
static string? DigitsOnly(string? value)
    => new(value?.Where(char.IsDigit).ToArray() ?? []);

// Joins validation messages with line breaks, or uses a default text when there are none, and
// returns the validation object alongside.
static object OneAuthErrorResult(CoreAccessValidation validation)
    => new
    {
        message = validation.Messages.Count == 0
            ? "Login One nao autorizado para o CORE."
            : string.Join(Environment.NewLine, validation.Messages),
        validation
    };

// True when access is granted or when the flow is waiting on two-factor or tenant selection, so
// intermediate steps are answered with 200.
static bool IsOneAuthAccepted(OneAuthResult result)
    => result.Validation.Allowed || result.Response.RequiresTwoFactor || result.Validation.RequiresTwoFactor || result.Validation.RequiresTenantSelection;

// Returns null when access is granted, otherwise the denial result, which lets callers use the "is
// { } denied" pattern.
static async Task<IResult?> RequireCoreAccessAsync(
    HttpContext context,
    CoreWriteAuthorizationService authorization,
    string permission,
    CancellationToken ct)
{
    var access = await ResolveAccessAsync(context, authorization, permission, ct);
    return access.Allowed ? null : access.Result;
}

// Resolves core access for the token with the given permission; a missing token gives 401, a
// refusal gives 403 with the authorization object as body.
static async Task<CoreAccessResolution> ResolveCoreWriteAccessAsync(
    HttpContext context,
    CoreWriteAuthorizationService authorization,
    string permission,
    CancellationToken ct)
{
    if (!RequestAuth.TryGetBearerToken(context.Request, out var bearerToken))
    {
        return new CoreAccessResolution(false, new CoreWriteAuthorization(), Results.Json(new { message = "Token One nao informado no header Authorization." }, statusCode: StatusCodes.Status401Unauthorized));
    }

    var writeAccess = await authorization.AuthorizeCoreAccessAsync(bearerToken, permission, ct);
    return writeAccess.Allowed
        ? new CoreAccessResolution(true, writeAccess, null)
        : new CoreAccessResolution(false, writeAccess, Results.Json(writeAccess, statusCode: StatusCodes.Status403Forbidden));
}

// Same shape as ResolveCoreWriteAccessAsync but authorizes through AuthorizeGestoresWriteAsync,
// used by routes that write product or batch data.
static async Task<CoreAccessResolution> ResolveWriteAccessAsync(
    HttpContext context,
    CoreWriteAuthorizationService authorization,
    string permission,
    CancellationToken ct)
{
    if (!RequestAuth.TryGetBearerToken(context.Request, out var bearerToken))
    {
        return new CoreAccessResolution(false, new CoreWriteAuthorization(), Results.Json(new { message = "Token One nao informado no header Authorization." }, statusCode: StatusCodes.Status401Unauthorized));
    }

    var writeAccess = await authorization.AuthorizeGestoresWriteAsync(bearerToken, permission, ct);
    return writeAccess.Allowed
        ? new CoreAccessResolution(true, writeAccess, null)
        : new CoreAccessResolution(false, writeAccess, Results.Json(writeAccess, statusCode: StatusCodes.Status403Forbidden));
}

// Core access followed by the staff requirement; a non-staff user keeps the authorization data but
// gets the staff denial as Result.
static async Task<CoreAccessResolution> ResolveAccessAsync(
    HttpContext context,
    CoreWriteAuthorizationService authorization,
    string permission,
    CancellationToken ct)
{
    var access = await ResolveCoreWriteAccessAsync(context, authorization, permission, ct);
    if (!access.Allowed)
    {
        return access;
    }

    var staffDenied = RequireStaffAccess(access.Authorization.User);
    return staffDenied is null
        ? access
        : new CoreAccessResolution(false, access.Authorization, staffDenied);
}

// Returns null for staff users and a 403 result for everyone else.
static IResult? RequireStaffAccess(CoreWriteUser user)
{
    return user.IsStaff
        ? null
        : Results.Json(new { message = "Area de importacao e migracao disponivel somente para staff autenticado no One com 2FA quando exigido." }, statusCode: StatusCodes.Status403Forbidden);
}

// Turns the service's exceptions into results: UnauthorizedAccessException gives 403,
// InvalidOperationException gives 404, success gives null.
static async Task<IResult?> RequireBatchAccessAsync(string batchId, CoreWriteUser user, ImportBatchService service, CancellationToken ct)
{
    try
    {
        await service.EnsureCanAccessAsync(batchId, user, ct);
        return null;
    }
    catch (UnauthorizedAccessException exception)
    {
        return Results.Json(new { message = exception.Message }, statusCode: StatusCodes.Status403Forbidden);
    }
    catch (InvalidOperationException exception)
    {
        return Results.NotFound(new { message = exception.Message });
    }
}

// Staff bypass the check; others pass only when the service places the branch within their
// authorized CNPJs.
static async Task<IResult?> RequireTenantMatrixBranchAsync(CoreWriteUser user, int branch, ProductRegistrationService service, CancellationToken ct)
{
    if (user.IsStaff)
    {
        return null;
    }

    return await service.IsBranchInUserScopeAsync(branch, user.AuthorizedCnpjs, ct)
        ? null
        : Results.Json(new { message = "Usuario comum nao pode gravar no Gestores para filial/CNPJ fora do escopo autorizado no One." }, statusCode: StatusCodes.Status403Forbidden);
}

// Staff bypass; a common user is denied when both groups are known and differ, or when a non-empty
// CNPJ, compared as digits, is not among the authorized CNPJs; a blank CNPJ passes.
static IResult? RequireTenantScope(CoreWriteUser user, int? targetBusinessGroupId, string? cnpj)
{
    if (user.IsStaff)
    {
        return null;
    }

    if (targetBusinessGroupId is not null && user.BusinessGroupId is not null && targetBusinessGroupId != user.BusinessGroupId)
    {
        return Results.Json(new { message = "Usuario comum nao pode executar importacao fora do proprio grupo empresarial." }, statusCode: StatusCodes.Status403Forbidden);
    }

    var normalizedCnpj = DigitsOnly(cnpj);
    if (!string.IsNullOrWhiteSpace(normalizedCnpj) && !user.AuthorizedCnpjs.Select(DigitsOnly).Contains(normalizedCnpj, StringComparer.OrdinalIgnoreCase))
    {
        return Results.Json(new { message = "Usuario comum nao pode executar importacao para CNPJ fora do escopo autorizado no One." }, statusCode: StatusCodes.Status403Forbidden);
    }

    return null;
}

// A local bridge error is a FileNotFoundException, or an InvalidOperationException whose message
// contains both "conexao" and "Gestores" in any case; routes use this to decide on the remote
// fallback.
static bool IsLocalGestoresBridgeError(Exception ex)
    => ex is FileNotFoundException
        || (ex is InvalidOperationException
            && (ex.Message.Contains("conexao", StringComparison.OrdinalIgnoreCase)
                && ex.Message.Contains("Gestores", StringComparison.OrdinalIgnoreCase)));

// Maps remote failures to user text by message content: engine offline, job left pending
// (including the "nao completou. Status: pending" text produced by
// SubmitToolsRemoteJobAndWaitAsync), or else the raw message after a prefix.
static string BuildRemoteEngineFallbackMessage(Exception ex)
{
    if (ex.Message.Contains("ENGINE_OFFLINE", StringComparison.OrdinalIgnoreCase)
        || ex.Message.Contains("Nenhuma instancia do GarrobexEngine", StringComparison.OrdinalIgnoreCase))
    {
        return "A conexao com a loja ainda nao esta ativa. Verifique se o GarrobexEngine V2 esta iniciado nesta loja e tente novamente em alguns instantes.";
    }

    if (ex.Message.Contains("Job CORE pending", StringComparison.OrdinalIgnoreCase)
        || ex.Message.Contains(" nao completou. Status: pending", StringComparison.OrdinalIgnoreCase))
    {
        return "A conexao com a loja ficou pendente no RemoteEngine. Aguarde o GarrobexEngine V2 reconectar e tente novamente.";
    }

    return $"CORE local do cliente indisponivel via RemoteEngine: {ex.Message}";
}

// Runs the local branch listing through a remote job and reads the "branches" array from the
// result.
static async Task<IReadOnlyList<ProductBranch>> GetToolsBranchesViaRemoteEngineAsync(
    string bearerToken,
    MigrationCatalogService remoteJobs,
    CoreWriteUser user,
    CancellationToken ct)
{
    var result = await SubmitLocalGestoresJobAndWaitAsync(
        bearerToken,
        remoteJobs,
        user,
        "core.gestores.branches.list",
        "/api/local/gestores/branches",
        ct);
    return ReadDeserializePayload<ProductBranch>(result, "branches");
}

// Runs the local brand listing through a remote job and reads the "brands" array from the result.
static async Task<IReadOnlyList<ProductBrand>> GetToolsBrandsViaRemoteEngineAsync(
    string bearerToken,
    MigrationCatalogService remoteJobs,
    CoreWriteUser user,
    CancellationToken ct)
{
    var result = await SubmitLocalGestoresJobAndWaitAsync(
        bearerToken,
        remoteJobs,
        user,
        "core.gestores.brands.list",
        "/api/local/gestores/brands",
        ct);
    return ReadDeserializePayload<ProductBrand>(result, "brands");
}

// Forwards the lookup to the remote /api/products/lookup and returns null when there is no body or
// the body is flagged notFound; other bodies are deserialized with web defaults.
static async Task<ProductCandidate?> GetProductViaRemoteEngineAsync(
    string bearerToken,
    ProductLookupRequest request,
    MigrationCatalogService remoteJobs,
    CoreWriteUser user,
    CancellationToken ct)
{
    var result = await SubmitToolsRemoteJobAndWaitAsync(
        bearerToken,
        remoteJobs,
        user,
        "core.gestores.product.lookup",
        "/api/products/lookup",
        JsonSerializer.SerializeToElement(request),
        request.CnpjEmpresa,
        request.Branch,
        ct);

    if (result.Result is null || IsProductNotFoundResult(result.Result.Value))
    {
        return null;
    }

    return JsonSerializer.Deserialize<ProductCandidate>(result.Result.Value.GetRawText(), new JsonSerializerOptions(JsonSerializerDefaults.Web));
}

// Runs the local lookup after a remote failure, keeping the remote error text in the product
// status; any exception except cancellation is turned into an error message.
static async Task<ProductLookupFallbackResult> TryLocalLookupFallbackAsync(
    ProductLookupRequest request,
    ProductRegistrationService service,
    InvalidOperationException remoteError,
    CancellationToken ct)
{
    try
    {
        var candidate = await service.LookupAsync(request, ct);
        return candidate is null
            ? new ProductLookupFallbackResult(null, null)
            : new ProductLookupFallbackResult(
                candidate with
                {
                    Gestores = candidate.Gestores with
                    {
                        Status = "Dados fiscais recebidos da MixFiscal. Gestores local indisponivel via RemoteEngine: " + remoteError.Message
                    }
                },
                null);
    }
    catch (Exception ex) when (ex is not OperationCanceledException)
    {
        return new ProductLookupFallbackResult(
            null,
            $"Nao foi possivel consultar o produto. {BuildRemoteEngineFallbackMessage(remoteError)}. Fallback local falhou: {DescribeLocalLookupFallbackError(ex)}");
    }
}

// Checks run in order, so a message about API lookup being disabled wins over a token message, and
// unknown errors fall through to the raw text.
static string DescribeLocalLookupFallbackError(Exception ex)
{
    if (ex.Message.Contains("consulta_api_desabilitada", StringComparison.OrdinalIgnoreCase)
        || ex.Message.Contains("Consulta via API", StringComparison.OrdinalIgnoreCase))
    {
        return "token MixFiscal sem consulta via API habilitada.";
    }

    if (ex.Message.Contains("Token MixFiscal", StringComparison.OrdinalIgnoreCase))
    {
        return "token MixFiscal nao configurado.";
    }

    if (IsLocalGestoresBridgeError(ex))
    {
        return "conexao local do Gestores indisponivel.";
    }

    return ex.Message;
}

// Shared not-found body; its notFound flag is what IsProductNotFoundResult looks for when the body
// comes back through a job.
static object NotFoundLookupBody() => new
{
    code = "MIXFISCAL_PRODUCT_NOT_FOUND",
    notFound = true,
    message = "Produto nao encontrado na MixFiscal. Confira o codigo de barras ou preencha o cadastro manualmente."
};

// True only when the X-Core-Remote-Job header equals "true", ignoring case.
static bool IsRemoteJobCallback(HttpContext context)
    => context.Request.Headers.TryGetValue("X-Core-Remote-Job", out var value)
        && string.Equals(value.ToString(), "true", StringComparison.OrdinalIgnoreCase);

// Matches only a JSON object whose notFound property is the literal true.
static bool IsProductNotFoundResult(JsonElement result)
    => result.ValueKind == JsonValueKind.Object
        && result.TryGetProperty("notFound", out var notFound)
        && notFound.ValueKind == JsonValueKind.True;

// All three conditions must hold: "Produto", "MixFiscal" and one of three spellings of the
// not-found phrase, all compared ignoring case.
static bool IsProductNotFoundRemoteMessage(string message)
{
    if (string.IsNullOrWhiteSpace(message))
    {
        return false;
    }

    return message.Contains("Produto", StringComparison.OrdinalIgnoreCase)
        && message.Contains("MixFiscal", StringComparison.OrdinalIgnoreCase)
        && (message.Contains("nao encontrado", StringComparison.OrdinalIgnoreCase)
            || message.Contains("não encontrado", StringComparison.OrdinalIgnoreCase)
            || message.Contains("nÃ£o encontrado", StringComparison.OrdinalIgnoreCase));
}

// Sends an empty JSON object as payload with no target CNPJ or store, so the user's principal CNPJ
// and store are used.
static async Task<RemoteEngineJobResult> SubmitLocalGestoresJobAndWaitAsync(
    string bearerToken,
    MigrationCatalogService remoteJobs,
    CoreWriteUser user,
    string capability,
    string localEndpoint,
    CancellationToken ct)
{
    return await SubmitToolsRemoteJobAndWaitAsync(
        bearerToken,
        remoteJobs,
        user,
        capability,
        localEndpoint,
        JsonSerializer.SerializeToElement(new { }),
        null,
        null,
        ct);
}

// Accepts either an object holding the named array or a bare array, so {"branches":[...]} and
// [...] both work; a missing body or a non-array throws InvalidOperationException.
static IReadOnlyList<T> ReadDeserializePayload<T>(RemoteEngineJobResult result, string propertyName)
{
    if (result.Result is null)
    {
        throw new InvalidOperationException($"Job {result.JobId} concluiu sem retorno.");
    }

    var root = result.Result.Value;
    var payload = root.ValueKind == JsonValueKind.Object && root.TryGetProperty(propertyName, out var nested)
        ? nested
        : root;
    if (payload.ValueKind != JsonValueKind.Array)
    {
        throw new InvalidOperationException($"Job {result.JobId} retornou payload invalido para {propertyName}.");
    }

    return JsonSerializer.Deserialize<IReadOnlyList<T>>(payload.GetRawText(), new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? [];
}

// Submits a lookup-mode job wrapping the endpoint and request, waits up to 14 seconds, and throws
// InvalidOperationException unless the status is "completed" in any case; the idempotency key
// joins user, capability, the user's store and a UTC timestamp to the second.
static async Task<RemoteEngineJobResult> SubmitToolsRemoteJobAndWaitAsync(
    string bearerToken,
    MigrationCatalogService remoteJobs,
    CoreWriteUser user,
    string capability,
    string localEndpoint,
    JsonElement payload,
    string? targetCnpj,
    int? targetStoreId,
    CancellationToken ct)
{
    var result = await remoteJobs.SubmitRemoteJobAndWaitAsync(
        bearerToken,
        new RemoteEngineJobRequest
        {
            JobId = Guid.NewGuid().ToString("N"),
            IdempotencyKey = $"{user.OneUserId}:{capability}:{user.StoreId}:{DateTimeOffset.UtcNow:yyyyMMddHHmmss}",
            Capability = capability,
            Mode = "lookup",
            Cnpj = string.IsNullOrWhiteSpace(targetCnpj) ? PrincipalCnpj(user) : targetCnpj,
            StoreId = targetStoreId ?? user.StoreId,
            Payload = JsonSerializer.SerializeToElement(new Dictionary<string, object?>
            {
                ["endpoint"] = localEndpoint,
                ["request"] = payload
            })
        },
        user,
        TimeSpan.FromSeconds(14),
        ct);

    if (!string.Equals(result.Status, "completed", StringComparison.OrdinalIgnoreCase))
    {
        throw new InvalidOperationException(string.IsNullOrWhiteSpace(result.Message)
            ? $"Job {result.JobId} nao completou. Status: {result.Status}."
            : result.Message);
    }

    return result;
}

// Remote variant of the branch scope check: staff and branch values of 0 or below pass, and
// otherwise the branch must be found remotely and its CNPJ must be among the user's
// digit-normalized CNPJs.
static async Task<IResult?> RequireRemoteTenantMatrixBranchAsync(
    string bearerToken,
    MigrationCatalogService remoteJobs,
    CoreWriteUser user,
    int branch,
    CancellationToken ct)
{
    if (user.IsStaff || branch <= 0)
    {
        return null;
    }

    var authorizedCnpjs = user.AuthorizedCnpjs
        .Select(DigitsOnly)
        .Where(cnpj => !string.IsNullOrWhiteSpace(cnpj))
        .ToHashSet(StringComparer.OrdinalIgnoreCase);
    // With no usable authorized CNPJ nothing can match, so the request is denied before any remote
    // job is sent.
    if (authorizedCnpjs.Count == 0)
    {
        return Results.Json(new { message = "Usuario comum sem CNPJ autorizado no One para validar a filial do Gestores." }, statusCode: StatusCodes.Status403Forbidden);
    }

    IReadOnlyList<ProductBranch> branches;
    try
    {
        branches = await GetToolsBranchesViaRemoteEngineAsync(bearerToken, remoteJobs, user, ct);
    }
    catch (InvalidOperationException remoteError)
    {
        // A failure to list branches remotely is reported as 503 with the translated message, not
        // as a permission denial.
        return Results.Json(new { message = BuildRemoteEngineFallbackMessage(remoteError) }, statusCode: StatusCodes.Status503ServiceUnavailable);
    }

    var targetBranch = branches.FirstOrDefault(item => item.Code == branch);
    if (targetBranch is null)
    {
        return Results.Json(new { message = $"Filial Gestores {branch} nao encontrada no CORE local do cliente." }, statusCode: StatusCodes.Status403Forbidden);
    }

    return authorizedCnpjs.Contains(DigitsOnly(targetBranch.Cnpj))
        ? null
        : Results.Json(new { message = "Usuario comum nao pode gravar no Gestores para filial/CNPJ fora do escopo autorizado no One." }, statusCode: StatusCodes.Status403Forbidden);
}

// Prefers the principal CNPJ, then the first authorized CNPJ, then an empty string.
static string PrincipalCnpj(CoreWriteUser user)
    => !string.IsNullOrWhiteSpace(user.PrincipalCnpj)
        ? user.PrincipalCnpj!
        : user.AuthorizedCnpjs.FirstOrDefault() ?? string.Empty;

// Arms are tried in order, so any status of 500 or above maps to 503 before the specific cases;
// 429 also becomes 503, 401 and 403 are kept, and everything else becomes 400.
static int MapOneStatusCode(int statusCode)
    => statusCode switch
    {
        >= 500 => StatusCodes.Status503ServiceUnavailable,
        401 => StatusCodes.Status401Unauthorized,
        403 => StatusCodes.Status403Forbidden,
        429 => StatusCodes.Status503ServiceUnavailable,
        _ => StatusCodes.Status400BadRequest
    };
