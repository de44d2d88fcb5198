/*
 * Loads, normalizes and saves the monitor's integration settings, and builds the summaries shown
 * for product-return application results. RefreshRuntimeSettingsAsync updates the branches in
 * _monitorData and reads the single stored settings row from the support database. It merges that
 * row with the caller's connection settings and rebuilt branch settings, then keeps the result in
 * memory and writes it back. Reads and writes share row id 1 of monitor_integration_settings, and
 * secrets pass through _settingsSecrets in both directions. The static helpers turn per-item
 * application results into progress counts, per-module tallies, grouped review lines and short
 * status texts, and one endpoint reads a fiscal reliability snapshot for enabled branches.
 */
using System.Data;
using System.Text.Json;
using MivaNia.Api.Models;
using MivaNia.Api.Services;
using Microsoft.AspNetCore.Mvc;
using Npgsql;
using NpgsqlTypes;

namespace MivaNia.Api.Controllers;

public sealed partial class MonitorController : ControllerBase
{
    /// <summary>
    /// Produces the settings used for this run. A stored row, when present, replaces the incoming
    /// settings as the base, but Gestores always comes from the caller. Branches are rebuilt from
    /// the bootstrap branches and the base's branch settings with refreshTenant set.
    /// </summary>
    private async Task<IntegrationSettingsDto> RefreshRuntimeSettingsAsync(
        IntegrationSettingsDto settings,
        GestoresBootstrapStatusDto status,
        CancellationToken cancellationToken)
    {
        if (status.Branches.Count > 0)
        {
            // An empty branch list from the bootstrap status leaves the branches already held by
            // _monitorData in place rather than clearing them.
            _monitorData.ReplaceBranches(status.Branches);
        }

        // A null result means no usable row exists, so the caller's settings become the base. A
        // LocalConfigurationException from the read is not caught here, so nothing is saved in
        // that case.
        var persistedSettings = await ReadPersistedSettingsAsync(settings.Gestores, cancellationToken);
        var effectiveSettings = persistedSettings ?? settings;
        // Gestores is taken from the argument even when a stored row exists, so stored connection
        // settings never replace the ones just used to reach the database.
        var normalizedSettings = effectiveSettings with
        {
            Gestores = settings.Gestores,
            Branches = BuildBranchSettings(status.Branches, effectiveSettings.Branches, refreshTenant: true)
        };

        // The in-memory copy is updated before the database write. If the upsert throws, _monitorData
        // already holds the new settings.
        _monitorData.SaveSettings(normalizedSettings);
        await SavePersistedSettingsAsync(normalizedSettings, cancellationToken);
        return normalizedSettings;
    }

    /// <summary>
    /// Returns null when the row is missing or its JSON is blank. Npgsql, JSON and
    /// invalid-operation errors are rethrown as LocalConfigurationException, so callers handle a
    /// single exception type for configuration problems.
    /// </summary>
    private async Task<IntegrationSettingsDto?> ReadPersistedSettingsAsync(GestoresConnectionSettingsDto gestores, CancellationToken cancellationToken)
    {
        try
        {
            await using var connection = new NpgsqlConnection(BuildSupportConnectionString(gestores));
            await connection.OpenAsync(cancellationToken);

            // Settings live in a single row fixed at id 1. The column is cast to text so it can be
            // read as a plain string for deserialization.
            const string sql = """
select settings_json::text
from monitor_integration_settings
where id = 1;
""";

            await using var command = new NpgsqlCommand(sql, connection);
            // A missing row gives null, and a SQL null gives DBNull, whose ToString is empty. Both
            // cases therefore reach the blank check and return null.
            var json = (await command.ExecuteScalarAsync(cancellationToken))?.ToString();
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            // A stored JSON literal null deserializes to null and is treated as a configuration
            // error rather than as "no settings".
            var settings = JsonSerializer.Deserialize<IntegrationSettingsDto>(json, JsonSerializerOptions.Web)
                ?? throw new LocalConfigurationException();

            // Stored settings are normalized only after _settingsSecrets.Unprotect. When
            // _settingsSecrets.HasUnprotectedSecrets reports the raw row, it is rewritten at once through
            // SavePersistedSettingsAsync, which always passes through _settingsSecrets.Protect before writing.
            var effectiveSettings = NormalizeSettings(_settingsSecrets.Unprotect(settings));
            if (_settingsSecrets.HasUnprotectedSecrets(settings))
            {
                // The normalized, unprotected copy is passed here, and SavePersistedSettingsAsync
                // protects it again before it is stored.
                await SavePersistedSettingsAsync(effectiveSettings, cancellationToken);
            }

            return effectiveSettings;
        }
        catch (Exception ex) when (ex is NpgsqlException or JsonException or InvalidOperationException)
        {
            throw new LocalConfigurationException();
        }
    }

    /// <summary>
    /// Upserts on id 1, inserting the row the first time and afterwards overwriting settings_json
    /// and updated_at, so only one settings row is kept. Each call opens its own connection using
    /// settings.Gestores.
    /// </summary>
    private async Task SavePersistedSettingsAsync(IntegrationSettingsDto settings, CancellationToken cancellationToken)
    {
        await using var connection = new NpgsqlConnection(BuildSupportConnectionString(settings.Gestores));
        await connection.OpenAsync(cancellationToken);

        const string sql = """
insert into monitor_integration_settings (
    id,
    settings_json,
    updated_at
)
values (
    1,
    @settings_json,
    now()
)
on conflict (id) do update
set settings_json = excluded.settings_json,
    updated_at = now();
""";

        await using var command = new NpgsqlCommand(sql, connection);
        // The parameter is typed as Jsonb, so the serialized string is stored as jsonb rather than
        // as text. Secrets are protected only in the serialized form.
        command.Parameters.Add("settings_json", NpgsqlDbType.Jsonb).Value = JsonSerializer.Serialize(
            _settingsSecrets.Protect(settings),
            JsonSerializerOptions.Web);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Fills every missing part with defaults. Null sections get fixed default objects, and a blank
    /// ReturnCheckTime becomes "01:00". Null or empty ICMS rule lists fall back to
    /// IntegrationSettingsDefaults, and null Branches becomes an empty array with each branch's
    /// origin, output code and tax regime normalized. Pricing normalizes the URL of the resolved
    /// section, which is the default's URL when Pricing was null. FiscalEntry passes the original,
    /// possibly null, URL to NormalizeOrDefault.
    /// </summary>
    private static IntegrationSettingsDto NormalizeSettings(IntegrationSettingsDto settings)
    {
        var pricing = settings.Pricing ?? new PricingApiSettingsDto(false, "https://integracao.mixfiscal.com.br/v1", 20, 5, false, false, false);
        var fiscalEntry = settings.FiscalEntry ?? new FiscalEntrySettingsDto(false, false, "https://integracao.mixfiscal.com.br/v1", 100, 30);
        var fiscalDocuments = settings.FiscalDocuments ?? new FiscalDocumentSettingsDto(true, false, 100);
        var productReturns = settings.ProductReturns ?? new ProductReturnSettingsDto(false);

        return settings with
        {
            ReturnCheckTime = string.IsNullOrWhiteSpace(settings.ReturnCheckTime) ? "01:00" : settings.ReturnCheckTime.Trim(),
            Branches = (settings.Branches ?? Array.Empty<BranchIntegrationSettingsDto>())
                .Select(branch => branch with
                {
                    DefaultEntryOrigin = FiscalScenarioConfiguration.NormalizeEntryOrigin(branch.DefaultEntryOrigin),
                    DefaultOutputCode = FiscalScenarioConfiguration.NormalizeOutputCode(branch.DefaultOutputCode),
                    RegimeTributario = FiscalScenarioConfiguration.NormalizeTaxRegime(branch.RegimeTributario)
                })
                .ToArray(),
            IcmsCfopRules = settings.IcmsCfopRules is null || settings.IcmsCfopRules.Count == 0
                ? IntegrationSettingsDefaults.IcmsCfopRules
                : settings.IcmsCfopRules,
            IcmsCstCsosnMappings = settings.IcmsCstCsosnMappings is null || settings.IcmsCstCsosnMappings.Count == 0
                ? IntegrationSettingsDefaults.IcmsCstCsosnMappings
                : settings.IcmsCstCsosnMappings,
            Pricing = pricing with
            {
                BaseUrl = MixFiscalEndpointPolicy.NormalizeOrDefault(pricing.BaseUrl)
            },
            FiscalEntry = fiscalEntry with
            {
                BaseUrl = MixFiscalEndpointPolicy.NormalizeOrDefault(settings.FiscalEntry?.BaseUrl)
            },
            FiscalDocuments = fiscalDocuments,
            ProductReturns = productReturns
        };
    }

    /// <summary>
    /// Trims and lower-cases the period before matching. "today" gives local midnight with the
    /// local offset, and "7d", "30d" and "90d" subtract days from the current time. Null or any
    /// other value gives null.
    /// </summary>
    private static DateTimeOffset? ResolveActivitySince(string? activityPeriod)
    {
        return (activityPeriod?.Trim().ToLowerInvariant()) switch
        {
            "today" => new DateTimeOffset(DateTime.Now.Date),
            "7d" => DateTimeOffset.Now.AddDays(-7),
            "30d" => DateTimeOffset.Now.AddDays(-30),
            "90d" => DateTimeOffset.Now.AddDays(-90),
            _ => null
        };
    }

    /// <summary>
    /// Keeps only the characters char.IsDigit accepts, so "12.345-678" becomes "12345678". Null or
    /// whitespace input gives an empty string.
    /// </summary>
    private static string OnlyDigits(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : new string(value.Where(char.IsDigit).ToArray());
    }

    /// <summary>
    /// Reading and writing the settings row both connect through this, with the given Gestores
    /// settings and the bootstrap's support database name.
    /// </summary>
    private string BuildSupportConnectionString(GestoresConnectionSettingsDto settings) =>
        DatabaseConnectionStrings.Support(settings, _gestoresBootstrap.SupportDatabaseName, 120);

    /// <summary>
    /// A null, blank or "all" branchId selects every enabled branch, and any other value selects
    /// only the enabled branch with that id. A disabled or unknown id yields 400. Npgsql and
    /// timeout failures are logged by type name only and answered with 503 and the text from
    /// FiscalIntegrationMessages.Safe.
    /// </summary>
    [HttpGet("products/reliability")]
    public async Task<ActionResult<FiscalReliabilitySnapshotDto>> GetFiscalReliability(
        [FromQuery] string? branchId,
        CancellationToken token)
    {
        // Uses the in-memory settings from the last SaveSettings, not the database row.
        var settings = _monitorData.GetSettings();
        var tenantIds = settings.Branches
            .Where(branch => branch.Enabled
                && (string.IsNullOrWhiteSpace(branchId)
                    || branchId == "all"
                    || branch.BranchId == branchId))
            .Select(branch => branch.BranchId)
            .ToArray();

        if (tenantIds.Length == 0)
        {
            return BadRequest("Selecione uma filial habilitada para conferir os retornos fiscais.");
        }

        try
        {
            var snapshot = await FiscalReliabilitySnapshot.ReadAsync(
                settings,
                _gestoresBootstrap.SupportDatabaseName,
                tenantIds,
                token);
            return Ok(snapshot);
        }
        catch (Exception ex) when (ex is NpgsqlException or TimeoutException)
        {
            _logger.LogWarning("Conferência fiscal indisponível: {ErrorType}", ex.GetType().Name);
            return StatusCode(503, FiscalIntegrationMessages.Safe(ex));
        }
    }

    /// <summary>
    /// Clamps at zero so a start time later than now gives 0 rather than a negative value. A start
    /// 1.5 s ago gives 1500, and fractions are truncated by the cast.
    /// </summary>
    private static int ElapsedMs(DateTimeOffset startedAt)
    {
        return (int)Math.Max(0, (DateTimeOffset.UtcNow - startedAt).TotalMilliseconds);
    }

    /// <summary>
    /// Finds the first "HTTP " case-insensitively and parses the next three characters. "HTTP 404
    /// Not Found" gives 404. "HTTP 200" gives null because only 400–599 is accepted. "HTTP 4" gives
    /// null because the length check stops Substring from running past the end.
    /// </summary>
    private static int? ExtractHttpStatusCode(string message)
    {
        const string marker = "HTTP ";
        var index = message.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (index < 0 || message.Length < index + marker.Length + 3)
        {
            return null;
        }

        var raw = message.Substring(index + marker.Length, 3);
        return int.TryParse(raw, out var status) && status is >= 400 and <= 599
            ? status
            : null;
    }

    /// <summary>
    /// Cancellation, which includes timeouts surfaced as TaskCanceledException, gets a fixed
    /// explanatory message. Any other exception passes its own message through unchanged.
    /// </summary>
    private static string FormatExternalCommunicationError(Exception ex)
    {
        if (ex is TaskCanceledException)
        {
            return
                "A MixFiscal demorou para responder ao envio. " +
                "O monitor agora aguarda mais tempo, mas se acontecer de novo tente enviar uma filial por vez ou repita o envio mais tarde.";
        }

        return ex.Message;
    }

    /// <summary>
    /// All three conditions must hold: status "failed" (case-insensitive), an "icms" module, and a
    /// message naming the missing CST or CSOSN.
    /// </summary>
    private static bool IsMissingIcmsCstFailure(ProductReturnApplicationItemDto item)
    {
        return string.Equals(item.Status, "failed", StringComparison.OrdinalIgnoreCase)
            && item.Modules.Contains("icms", StringComparer.OrdinalIgnoreCase)
            && item.Message.Contains("sem CST ou CSOSN", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sums ItemsCount over every endpoint of every branch. For example, branches with endpoints of
    /// 3 and 4 items and of 5 items give 12.
    /// </summary>
    private static int CountReturnedItems(MixFiscalReturnCheckDto result)
    {
        return result.Branches.Sum(branch => branch.Endpoints.Sum(endpoint => endpoint.ItemsCount));
    }

    /// <summary>
    /// Builds final progress for a finished run. Total and analyzed are both ProductsRead, so the
    /// run reads as complete. The current index is 0 with an empty description, so
    /// BuildReturnProgressMessage leaves out the "processing product" line.
    /// </summary>
    private static ProductReturnApplicationProgressDto ProgressFromResult(ProductReturnApplicationResultDto result)
    {
        return new ProductReturnApplicationProgressDto(
            result.ProductsRead,
            result.ProductsRead,
            result.ProductsApplied,
            result.ProductsSkipped,
            result.ProductsFailed,
            result.ProductsChanged,
            BuildModuleProgressFromItems(result.Items),
            0,
            string.Empty,
            string.Empty,
            string.Empty);
    }

    /// <summary>
    /// Builds the message from lines joined by single spaces. The current-product line is inserted
    /// at index 1, between the totals line and the status summary. Module and failure lines are
    /// added only when they have content.
    /// </summary>
    private static string BuildReturnProgressMessage(int returnedItems, ProductReturnApplicationProgressDto progress)
    {
        var lines = new List<string>
        {
            $"A MixFiscal enviou {returnedItems} informacoes de retorno para {progress.ProductsTotal} produto(s).",
            $"{progress.ProductsAnalyzed} produto(s) analisado(s): {BuildApplicationStatusSummary(progress.ProductsApplied, progress.ProductsChanged, progress.ProductsFailed)}."
        };

        if (progress.CurrentProductIndex > 0 && !string.IsNullOrWhiteSpace(progress.CurrentProductDescription))
        {
            lines.Insert(1, $"Processando produto {progress.CurrentProductIndex}/{progress.ProductsTotal}: {progress.CurrentProductDescription.Trim()}.");
        }

        if (progress.Modules.Count > 0)
        {
            var modulesSummary = string.Join(", ", progress.Modules.Select(module => $"{module.Label}: {module.ProductsAnalyzed}/{module.ProductsTotal}"));
            lines.Add($"Assuntos analisados: {modulesSummary}.");
        }

        if (progress.ProductsFailed > 0)
        {
            lines.Add("Esses produtos nao foram alterados automaticamente e aguardam avaliacao do analista no Gestores.");
        }

        return string.Join(" ", lines);
    }

    /// <summary>
    /// ProductsApplied includes the changed products, so unchanged is applied minus changed,
    /// clamped at zero. For example, applied 10, changed 3 and failed 2 give three parts: 3
    /// updated, 7 already correct and 2 awaiting review. If every count is zero, the "no change
    /// needed" text is returned.
    /// </summary>
    private static string BuildApplicationStatusSummary(int productsApplied, int productsChanged, int productsFailed)
    {
        var itemsProcessed = new List<string>();

        if (productsChanged > 0)
        {
            itemsProcessed.Add($"{productsChanged} atualizado(s) no Gestores");
        }

        var productsUnchanged = Math.Max(0, productsApplied - productsChanged);
        if (productsUnchanged > 0)
        {
            itemsProcessed.Add($"{productsUnchanged} ja estavam corretos");
        }

        if (productsFailed > 0)
        {
            itemsProcessed.Add($"{productsFailed} aguardam avaliacao no Gestores, sem alteracao automatica");
        }

        return itemsProcessed.Count == 0
            ? "nenhuma alteracao necessaria"
            : string.Join(", ", itemsProcessed);
    }

    /// <summary>
    /// Creates one entry per distinct module, compared case-insensitively, with Distinct keeping
    /// the first spelling seen. Entries are ordered by ModuleOrder and then by label. Total and
    /// analyzed both count the items carrying the module. Applied and failed compare Status
    /// exactly. The last count takes applied items with at least one applied field.
    /// </summary>
    private static IReadOnlyList<ProductReturnApplicationModuleProgressDto> BuildModuleProgressFromItems(
        IReadOnlyList<ProductReturnApplicationItemDto> items)
    {
        return items
            .SelectMany(item => item.Modules)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(ModuleOrder)
            .ThenBy(ModuleLabel, StringComparer.OrdinalIgnoreCase)
            .Select(module => new ProductReturnApplicationModuleProgressDto(
                module,
                ModuleLabel(module),
                items.Count(item => item.Modules.Contains(module, StringComparer.OrdinalIgnoreCase)),
                items.Count(item => item.Modules.Contains(module, StringComparer.OrdinalIgnoreCase)),
                items.Count(item => item.Status == "applied" && item.Modules.Contains(module, StringComparer.OrdinalIgnoreCase)),
                items.Count(item => item.Status == "failed" && item.Modules.Contains(module, StringComparer.OrdinalIgnoreCase)),
                items.Count(item => item.Status == "applied"
                    && item.AppliedFields.Count > 0
                    && item.Modules.Contains(module, StringComparer.OrdinalIgnoreCase))))
            .ToArray();
    }

    /// <summary>
    /// Considers only failed or skipped items that have a message. Items are grouped by normalized
    /// message, largest group first with alphabetical ties, and only 8 groups are kept. Each group
    /// shows up to 10 distinct product codes, sorted. Items outside those groups are summed into a
    /// final line.
    /// </summary>
    private static IReadOnlyList<string> BuildReturnApplicationIssueLines(
        IReadOnlyList<ProductReturnApplicationItemDto> items)
    {
        var problematic = items
            .Where(item => item.Status.Equals("failed", StringComparison.OrdinalIgnoreCase)
                || item.Status.Equals("skipped", StringComparison.OrdinalIgnoreCase))
            .Where(item => !string.IsNullOrWhiteSpace(item.Message))
            .ToArray();

        if (problematic.Length == 0)
        {
            return Array.Empty<string>();
        }

        var grouped = problematic
            .GroupBy(item => NormalizeApplicationIssueMessage(item.Message), StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(group => group.Count())
            .ThenBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .Take(8)
            .ToArray();

        var lines = new List<string>
        {
            "O que ficou para revisar:"
        };

        foreach (var group in grouped)
        {
            var codes = group
                .Select(item => item.ProductCode)
                .Where(code => !string.IsNullOrWhiteSpace(code))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(code => code, StringComparer.OrdinalIgnoreCase)
                .Take(10)
                .ToArray();

            var productList = codes.Length == 0
                ? string.Empty
                : " Exemplos: " + string.Join(", ", codes) + ".";

            lines.Add($"- {group.Count()} produto(s): {group.Key}.{productList}");
        }

        // For example, 30 problematic items where the top 8 groups hold 25 produce a closing line
        // for the other 5.
        var remaining = problematic.Length - grouped.Sum(group => group.Count());
        if (remaining > 0)
        {
            lines.Add($"- Mais {remaining} produto(s) com outros motivos de revisao.");
        }

        return lines;
    }

    /// <summary>
    /// Turns CR and LF into spaces and collapses repeated spaces. A busy-connection error and text
    /// that looks like SQL or mentions Npgsql are replaced by fixed user-facing messages, so raw
    /// queries never reach the summary. Other text over 240 characters keeps its first 237
    /// characters plus "...", giving exactly 240.
    /// </summary>
    private static string NormalizeApplicationIssueMessage(string message)
    {
        var normalized = message.Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal)
            .Trim();

        // A single Replace can leave doubles behind; four spaces become two. The loop repeats
        // until none remain, so three spaces become two and then one.
        while (normalized.Contains("  ", StringComparison.Ordinal))
        {
            normalized = normalized.Replace("  ", " ", StringComparison.Ordinal);
        }

        if (normalized.Contains("command is already in progress", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("A command is already in progress", StringComparison.OrdinalIgnoreCase))
        {
            return "O monitor ja estava processando outra etapa no Gestores. Aguarde a rotina terminar e execute a consulta novamente.";
        }

        if (normalized.Contains("select ", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains(" from ", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("Npgsql", StringComparison.OrdinalIgnoreCase))
        {
            return "Nao foi possivel tratar automaticamente neste ciclo por uma falha tecnica temporaria. Tente novamente; se repetir, acione o suporte com o horario deste evento.";
        }

        return normalized.Length <= 240
            ? normalized
            : $"{normalized[..237]}...";
    }
}
