/*
 * Holds shared MonitorController helpers: merging Gestores branches with saved integration
 * settings, reading per-branch diagnostics and the MixFiscal lock from the support database,
 * parsing failed CFOP messages, and formatting the texts logged as communication events. Two
 * workflows also live here. One is a manual C100/C170 send that takes the pricing lease, records a
 * monitor_send_requests row and drives the pricing activity. The other is a background product
 * lookup batch that queries MixFiscal one product at a time, applies the returns and publishes its
 * progress in ProductLookupJobs. Each support database access opens a new Npgsql connection built
 * by BuildSupportConnectionString.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using MivaNia.Api.Models;
using MivaNia.Api.Services;
using Microsoft.AspNetCore.Mvc;
using Npgsql;

namespace MivaNia.Api.Controllers;

/// <summary>
/// Members the other pieces call and none defines.
/// </summary>
public sealed partial class MonitorController
{
    private static bool IsGestoresConfigured(GestoresConnectionSettingsDto settings) =>
        GestoresConnectionXmlSettings.IsConfigured(settings);

    /// <summary>
    /// Branch identity and address come from Gestores; token, environment, test CNPJ/token, regime,
    /// entry origin and output code from the saved entry with the same BranchId. forceEnabled turns
    /// every branch on; provisionSendConfigurations turns on a branch that has no saved entry yet.
    /// Otherwise (preserveConfigEnabled, refreshTenant) the saved switch is kept.
    /// </summary>
    private static IReadOnlyList<BranchIntegrationSettingsDto> BuildBranchSettings(
        IReadOnlyList<BranchMonitorDto> branches,
        IReadOnlyList<BranchIntegrationSettingsDto> savedBranches,
        bool provisionSendConfigurations = false,
        bool forceEnabled = false,
        bool refreshTenant = false,
        bool preserveConfigEnabled = false) =>
        branches.Select(branch =>
        {
            // The first saved entry with the same BranchId wins. Enabled resolves like this:
            // forceEnabled turns it on; otherwise the saved value is used; with no saved entry,
            // provisionSendConfigurations decides. So a saved false stays false even when
            // provisioning is on.
            var saved = savedBranches.FirstOrDefault(item => item.BranchId == branch.Id);
            return new BranchIntegrationSettingsDto(
                branch.Id, branch.Name, branch.Cnpj, branch.Uf,
                saved?.TokenAlias ?? string.Empty,
                forceEnabled || (saved?.Enabled ?? provisionSendConfigurations),
                saved?.Environment ?? "producao",
                saved?.TestCnpj ?? string.Empty,
                saved?.TestToken ?? string.Empty,
                branch.SquareMeters, branch.CodMunicipio,
                FiscalScenarioConfiguration.ResolveTaxRegime(saved?.RegimeTributario, branch.RegimeTributario),
                branch.Perfil, branch.TipoAtividade, branch.InscricaoEstadual, branch.Logradouro, branch.Numero, branch.Bairro,
                FiscalScenarioConfiguration.NormalizeEntryOrigin(saved?.DefaultEntryOrigin),
                FiscalScenarioConfiguration.NormalizeOutputCode(saved?.DefaultOutputCode));
        }).ToArray();

    /// <summary>
    /// Settings worth keeping: some branch switched on or holding a token.
    /// </summary>
    private static bool HasSharedSettings(IntegrationSettingsDto settings) =>
        settings.Branches.Any(branch => branch.Enabled || !string.IsNullOrWhiteSpace(branch.TokenAlias));

    /// <summary>
    /// Returns null for a blank id, for "all", or for an id that matches no known branch, so
    /// callers supply their own fallback.
    /// </summary>
    private string? BranchName(string? branchId) =>
        string.IsNullOrWhiteSpace(branchId) || branchId == "all"
            ? null
            : _monitorData.GetBranches().FirstOrDefault(branch => branch.Id == branchId)?.Name;

    private static int ModuleOrder(string module) => ProductReturnApplicationService.ModuleOrder(module);

    private static string ModuleLabel(string module) => ProductReturnApplicationService.ModuleLabel(module);

    private async Task<IReadOnlyList<BranchDiagnosticDto>> ReadBranchDiagnosticsAsync(
        IntegrationSettingsDto settings,
        CancellationToken cancellationToken)
    {
        // unnest(@ids) yields one row per configured branch id. The sped0200 and pricing
        // timestamps are not filtered by branch, so every branch receives the same two values.
        await using var connection = new NpgsqlConnection(BuildSupportConnectionString(settings.Gestores));
        await connection.OpenAsync(cancellationToken);
        await using var command = new NpgsqlCommand(
            """
            select b.id,
                (select max(finished_at) from monitor_send_requests where request_type = 'sped0200' and status = 'sent'),
                (select max(finished_at) from monitor_send_requests where request_type = 'pricing_products' and status = 'sent'),
                (select max(updated_at) from monitor_fiscal_entry_documents where branch_id = b.id),
                (select max(checked_at) from monitor_mixfiscal_return_checks where branch_id = b.id),
                (select count(*)::int from monitor_fiscal_documents where branch_id = b.id and manifestation_status = 'pending'),
                (select count(*)::int from monitor_mixfiscal_product_returns where branch_id = b.id and application_status = 'failed')
            from unnest(@ids) as b(id);
            """,
            connection);
        command.Parameters.AddWithValue("ids", settings.Branches.Select(branch => branch.BranchId).ToArray());
        // Keyed by branch id, so the lookup below finds every branch that was sent in the ids
        // array.
        var rows = new Dictionary<string, (DateTimeOffset?, DateTimeOffset?, DateTimeOffset?, DateTimeOffset?, int, int)>();
        await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
        {
            while (await reader.ReadAsync(cancellationToken))
            {
                // Null columns become null; other columns are read as DateTimeOffset values.
                DateTimeOffset? At(int i) => reader.IsDBNull(i) ? null : reader.GetFieldValue<DateTimeOffset>(i);
                rows[reader.GetString(0)] = (At(1), At(2), At(3), At(4), reader.GetInt32(5), reader.GetInt32(6));
            }
        }

        return settings.Branches.Select(branch =>
        {
            var (sped, pricing, entry, returns, pending, failed) = rows[branch.BranchId];
            var issues = new List<string>();
            if (!branch.Enabled) issues.Add("Integracao desligada para a filial.");
            if (string.IsNullOrWhiteSpace(branch.TokenAlias)) issues.Add("Token MixFiscal nao configurado.");
            if (sped is null) issues.Add("Produtos ainda nao enviados a MixFiscal (0200).");
            if (failed > 0) issues.Add($"{failed} retorno(s) da MixFiscal nao aplicados no Gestores.");
            // A disabled branch is reported as disabled whatever else is found. Otherwise no
            // issues means healthy, and any issue means attention, with the first issue as the
            // summary. For example, an enabled branch with a token, a recorded 0200 send and
            // failed=2 is attention with "2 retorno(s) da MixFiscal nao aplicados no Gestores."
            // Pending manifestations are returned but never raise an issue.
            var status = !branch.Enabled ? "disabled" : issues.Count == 0 ? "healthy" : "attention";
            return new BranchDiagnosticDto(branch.BranchId, branch.BranchName, branch.Cnpj, status,
                issues.Count == 0 ? "Filial sem pendencias." : issues[0], issues,
                sped, pricing, entry, returns, pending, failed);
        }).ToArray();
    }

    /// <summary>
    /// Used per branch when diagnostics cannot be read. It repeats the message as the single issue
    /// and reports null dates and zero counts.
    /// </summary>
    private static BranchDiagnosticDto BuildUnavailableDiagnostic(BranchIntegrationSettingsDto branch) =>
        new(branch.BranchId, branch.BranchName, branch.Cnpj, "unavailable",
            "Banco de apoio indisponivel para o diagnostico.",
            ["Banco de apoio indisponivel para o diagnostico."],
            null, null, null, null, 0, 0);

    /// <summary>
    /// The lease every MixFiscal exchange of the pieces takes ("mixfiscal:catalog-sync").
    /// </summary>
    private async Task<MixFiscalLockStatusDto> ReadMixFiscalLockStatusAsync(
        GestoresConnectionSettingsDto gestores,
        CancellationToken cancellationToken)
    {
        // Column 0 is true only while locked_until is in the future. A missing row or an expired
        // lock is reported as no communication running. A live lock must have non-null
        // acquired_at, locked_until and heartbeat_at, because those are read without a null check.
        await using var connection = new NpgsqlConnection(BuildSupportConnectionString(gestores));
        await connection.OpenAsync(cancellationToken);
        await using var command = new NpgsqlCommand(
            """
            select locked_until > now(), owner_name, owner_process_id, acquired_at, locked_until, heartbeat_at
            from monitor_operation_locks
            where lock_key = @key;
            """,
            connection);
        command.Parameters.AddWithValue("key", "mixfiscal:catalog-sync");
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken) || !reader.GetBoolean(0))
        {
            return new MixFiscalLockStatusDto(false, string.Empty, null, null, null, null, "Nenhuma comunicacao MixFiscal em andamento.");
        }

        var owner = reader.IsDBNull(1) ? null : reader.GetString(1);
        return new MixFiscalLockStatusDto(
            true,
            owner,
            reader.IsDBNull(2) ? null : reader.GetInt32(2),
            reader.GetFieldValue<DateTimeOffset>(3),
            reader.GetFieldValue<DateTimeOffset>(4),
            reader.GetFieldValue<DateTimeOffset>(5),
            $"Comunicacao MixFiscal em andamento em {owner ?? "outro processo"}.");
    }

    /// <summary>
    /// Captures key=value pairs. A key starts with a word character and may contain spaces. A value
    /// runs until a comma, a period or whitespace. "Contexto: tipo=V, CST=060." yields tipo=V and
    /// CST=060.
    /// </summary>
    private static readonly Regex PendingCfopContext = new(@"(\w[\w ]*?)=([^,.\s]+)", RegexOptions.CultureInvariant);

    /// <summary>
    /// Reads the operation (tipo) and CST from the "Contexto: tipo=V, ..., CST=060." part of the
    /// failure message; the reason is the message without that context.
    /// </summary>
    private static IEnumerable<PendingCfopCandidate> ExpandPendingCfopRow(PendingCfopRow row)
    {
        // The marker search ignores case. Without the marker the context is empty, no values are
        // parsed, and the whole message becomes the reason.
        var index = row.ApplicationMessage.IndexOf("Contexto:", StringComparison.OrdinalIgnoreCase);
        var context = index < 0 ? string.Empty : row.ApplicationMessage[index..];
        var values = PendingCfopContext.Matches(context)
            .GroupBy(match => match.Groups[1].Value.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Select(match => match.Groups[2].Value).ToArray(), StringComparer.OrdinalIgnoreCase);
        var reason = (index < 0 ? row.ApplicationMessage : row.ApplicationMessage[..index]).Trim();
        // A message that carries no CST gives an empty CST list.
        var csts = values.GetValueOrDefault("CST") ?? [];
        // With no tipo, a single candidate with an empty operation is still yielded. A message
        // such as "tipo=V, tipo=E" yields two candidates that share the same CSTs and reason.
        foreach (var operation in values.GetValueOrDefault("tipo") ?? [string.Empty])
        {
            yield return PendingCfopCandidate.FromRow(row, operation, csts, reason);
        }
    }

    /// <summary>
    /// Covered when a rule of the same operation has a CFOP and lists every CST of the item
    /// ("60" and "060" are the same CST).
    /// </summary>
    private static bool IsPendingCfopCovered(IReadOnlyList<IcmsCfopRuleDto> rules, PendingCfopCandidate item) =>
        rules.Any(rule => string.Equals(rule.Tipo, item.Operation, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(rule.CfopEstadual)
            && item.Csts.All(cst => rule.Csts.Any(ruleCst => OnlyDigits(ruleCst).PadLeft(3, '0') == OnlyDigits(cst).PadLeft(3, '0'))));

    /// <summary>
    /// Trim removes the leading space when Message is empty, so the text then starts with the
    /// branch count.
    /// </summary>
    private static string BuildSped0200CommunicationDetail(Sped0200SendRequestDto result) =>
        $"{result.Message} {result.BranchesProcessed} filial(is), {result.ProductsSent} produto(s) enviado(s), {result.ProductsSkipped} ignorado(s).".Trim();

    private static string BuildPricingCommunicationDetail(Sped0200SendRequestDto result) =>
        $"{result.Message} {result.BranchesProcessed} filial(is), {result.ProductsSent} item(ns) enviado(s), {result.ProductsSkipped} ignorado(s).".Trim();

    /// <summary>
    /// Lines are joined with the platform newline. The MixFiscal count line appears only when that
    /// count is known, and the issue lines follow the summary line.
    /// </summary>
    private static string BuildReturnApplicationCommunicationDetail(int? returnedItems, ProductReturnApplicationResultDto result)
    {
        var lines = new List<string>();
        if (returnedItems is not null)
        {
            lines.Add($"A MixFiscal enviou {returnedItems} informacoes de retorno.");
        }

        lines.Add($"{result.ProductsRead} produto(s) analisado(s): {BuildApplicationStatusSummary(result.ProductsApplied, result.ProductsChanged, result.ProductsFailed)}.");
        lines.AddRange(BuildReturnApplicationIssueLines(result.Items));
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// The numbers are copied straight from the deduplication result, in the order found, applied,
    /// moved, excluded.
    /// </summary>
    private static string BuildFiscalDeduplicationCommunicationDetail(FiscalDeduplicationResultDto result) =>
        $"{result.GroupsFound} grupo(s) de tributacoes duplicadas encontrados, {result.GroupsApplied} saneado(s), " +
        $"{result.ProductsMoved} produto(s) movido(s) e {result.RulesExcluded} regra(s) excluida(s).";

    /// <summary>
    /// Products that failed because the ICMS return carried no CST or CSOSN get their own event, so
    /// the analyst sees them apart from the processing summary.
    /// </summary>
    private async Task LogMissingIcmsCstAlertAsync(
        GestoresConnectionSettingsDto gestores,
        ProductReturnApplicationResultDto result,
        CancellationToken cancellationToken,
        int? durationMs = null)
    {
        // Codes are deduplicated case-insensitively, so one product that failed in several
        // branches counts once.
        var codes = result.Items.Where(IsMissingIcmsCstFailure)
            .Select(item => item.ProductCode)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // No event is logged when no item failed for a missing ICMS CST or CSOSN.
        if (codes.Length == 0)
        {
            return;
        }

        // The message gives the full count of products but lists at most ten codes as examples.
        await _communicationEvents.LogAsync(gestores, new CommunicationEventCreateDto(
            "Alerta fiscal",
            "Monitor -> Gestores",
            "attention",
            "Produtos sem CST ou CSOSN de ICMS",
            $"{codes.Length} produto(s) retornaram sem CST ou CSOSN de ICMS e nao foram alterados. Exemplos: {string.Join(", ", codes.Take(10))}.",
            DurationMs: durationMs), cancellationToken);
    }

    /// <summary>
    /// Snapshots the 0200 and returns activities as progress entries, stamped with the current UTC
    /// time; an activity with no status is reported as idle.
    /// </summary>
    private MixFiscalOperationsTelemetryDto BuildOperationsTelemetry()
    {
        // Takes a single activity snapshot per call to Get, so each progress entry reflects one
        // moment of that activity.
        MixFiscalOperationProgressDto Progress(string key)
        {
            var activity = _monitorActivities.Get(key);
            return new MixFiscalOperationProgressDto(activity.Status ?? "idle", activity.IsBusy, activity.StartedAt, activity.UpdatedAt);
        }

        return new MixFiscalOperationsTelemetryDto(
            "mixfiscal-operations-v1",
            "installation",
            DateTimeOffset.UtcNow,
            Progress(MixFiscalSped0200ActivityKey),
            Progress(MixFiscalReturnsActivityKey));
    }

    /// <summary>
    /// Sends C100/C170 of every enabled branch (whole load or a period) under the same lease and
    /// activity as the other fiscal document sends, recorded in monitor_send_requests.
    /// </summary>
    private async Task<ActionResult<FiscalDocumentSendResultDto>> SendFiscalDocumentsManualAsync(
        IntegrationSettingsDto settings,
        string mode,
        string title,
        string successMessage,
        FiscalDocumentPeriodSendRequestDto? period,
        CancellationToken cancellationToken)
    {
        // Durations in the logged events are measured from this moment, which includes any time
        // spent waiting for the lease.
        var startedAt = DateTimeOffset.UtcNow;
        // Waits until the pricing lease is free; the using releases it on every exit from the
        // method.
        using var lease = await _mixFiscalCommunicationCoordinator.WaitAsync("mixfiscal:pricing", cancellationToken);
        _monitorActivities.Begin(PricingActivityKey, title, "Enviando C100/C170 pela MixFiscal.");
        long? requestId = null;
        try
        {
            var status = await _gestoresBootstrap.ValidateAndEnsureAsync(settings.Gestores, cancellationToken);
            if (!status.GestoresConnected || !status.SupportDatabaseReady)
            {
                _monitorActivities.Finish(PricingActivityKey, "failed", status.Message);
                return BadRequest(status);
            }

            // The request row is created only after validation passes, so a rejected configuration
            // leaves no monitor_send_requests row.
            requestId = await WriteSendRequestAsync(settings.Gestores, null, "fiscal_documents_" + mode, "processing", null, 0, cancellationToken);
            // Without a period the full load is sent; with one, only documents between StartDate
            // and EndDate are sent.
            var sent = period is null
                ? await _fiscalDocumentSendService.SendFullLoadForAllEnabledBranchesAsync(settings, requestId.Value, cancellationToken)
                : await _fiscalDocumentSendService.SendPeriodForAllEnabledBranchesAsync(settings, requestId.Value, period.StartDate, period.EndDate, cancellationToken);
            // The branch count recorded and reported is the number of branches enabled in the
            // settings, not the number that actually had documents.
            var branches = settings.Branches.Count(branch => branch.Enabled);
            // CancellationToken.None lets the completion be recorded even if the caller cancelled
            // after the send finished.
            await WriteSendRequestAsync(settings.Gestores, requestId, null, "sent", successMessage, branches, CancellationToken.None);
            var result = new FiscalDocumentSendResultDto(mode, "sent", successMessage, sent, branches);
            await _communicationEvents.LogAsync(settings.Gestores, new CommunicationEventCreateDto(
                "MixFiscal Documentos Fiscais", "Monitor -> MixFiscal", "success", title,
                $"{successMessage} {sent} documento(s) de {branches} filial(is).", DurationMs: ElapsedMs(startedAt)), CancellationToken.None);
            _monitorActivities.Finish(PricingActivityKey, "success", $"{successMessage} {sent} documento(s).");
            return Ok(result);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or NpgsqlException or HttpRequestException or TaskCanceledException)
        {
            // Only the caught kinds are turned into a failure here. The activity is finished
            // first, and the request row is marked failed only if it was already created.
            var detail = FormatExternalCommunicationError(ex);
            _monitorActivities.Finish(PricingActivityKey, "failed", detail);
            if (requestId is not null)
            {
                await WriteSendRequestAsync(settings.Gestores, requestId, null, "failed", detail, 0, CancellationToken.None);
            }

            await _communicationEvents.LogAsync(settings.Gestores, new CommunicationEventCreateDto(
                "MixFiscal Documentos Fiscais", "Monitor -> MixFiscal", "failed", title, detail, DurationMs: ElapsedMs(startedAt)), CancellationToken.None);
            // The response status is an HTTP status code found in the error message, or 503 when
            // none is found.
            return StatusCode(ExtractHttpStatusCode(ex.Message) ?? StatusCodes.Status503ServiceUnavailable, detail);
        }
    }

    /// <summary>
    /// Without an id a request row is inserted (and its id returned); with one the row is finished.
    /// </summary>
    private async Task<long> WriteSendRequestAsync(
        GestoresConnectionSettingsDto gestores,
        long? id,
        string? requestType,
        string status,
        string? message,
        int branchesProcessed,
        CancellationToken cancellationToken)
    {
        // Both statements receive the same five parameters, and each uses only its own. The id is
        // bound as 0 on insert. If the update finds no row, the scalar is null and Convert.ToInt64
        // turns it into 0.
        await using var connection = new NpgsqlConnection(BuildSupportConnectionString(gestores));
        await connection.OpenAsync(cancellationToken);
        await using var command = new NpgsqlCommand(id is null
            ? "insert into monitor_send_requests (request_type, status, requested_by, started_at) values (@type, @status, 'manual', now()) returning id;"
            : "update monitor_send_requests set status = @status, message = @message, branches_processed = @branches, finished_at = now(), updated_at = now() where id = @id returning id;",
            connection);
        command.Parameters.AddWithValue("type", (object?)requestType ?? DBNull.Value);
        command.Parameters.AddWithValue("status", status);
        command.Parameters.AddWithValue("message", (object?)message ?? DBNull.Value);
        command.Parameters.AddWithValue("branches", branchesProcessed);
        command.Parameters.AddWithValue("id", id ?? 0L);
        return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Looks each selected product up at MixFiscal by its current barcode and applies what comes
    /// back, one product at a time; the job record and the activity follow the progress. The lease
    /// is released when the batch ends.
    /// </summary>
    private async Task RunProductLookupBatchAsync(
        ProductLookupBatchDto job,
        IntegrationSettingsDto settings,
        IReadOnlyList<ProductLookupKeyDto> items,
        IDisposable lease,
        CancellationToken cancellationToken)
    {
        // The batch owns the lease from here on, and disposing it at the end of the method
        // releases it.
        using var ownedLease = lease;
        // The linked token is cancelled when the caller cancels or when the coordinator reports
        // that ownership of the lease was lost, which stops the calls still running.
        using var ownership = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            MixFiscalCommunicationCoordinator.OwnershipLostToken(lease));
        var results = new List<ProductLookupItemDto>();
        try
        {
            foreach (var item in items)
            {
                // An unknown branch id is shown as the id itself.
                var branchName = BranchName(item.BranchId) ?? item.BranchId;
                job = job with { CurrentProductCode = item.ProductCode, CurrentBranch = branchName };
                // The job is published before each product so that a poller sees which product is
                // current; the record is immutable, so each update stores a new copy.
                ProductLookupJobs[job.Id] = job;
                _monitorActivities.Update(ProductLookupActivityKey, "running", message: $"Consultando produto {item.ProductCode} ({branchName}).",
                    productsTotal: items.Count, productsAnalyzed: results.Count, currentProductCode: item.ProductCode, currentBranchName: branchName);
                ProductLookupItemDto result;
                try
                {
                    // Fetches up to 50 Gestores products matching the code in that branch, then
                    // keeps only the one whose code and branch match exactly.
                    var products = await _productMonitor.GetProductsAsync(settings.Gestores, _monitorData.GetBranches(), item.BranchId, null, item.ProductCode,
                        null, null, null, null, null, null, null, true, false, 0, 50, ownership.Token);
                    var product = products.Products.FirstOrDefault(candidate => candidate.Code == item.ProductCode && candidate.BranchId == item.BranchId);
                    if (product is null)
                    {
                        result = new ProductLookupItemDto(item.BranchId, item.ProductCode, "skipped", "Produto nao encontrado no Gestores.");
                    }
                    else
                    {
                        var lookup = await _mixFiscalReturnChecks.LookupProductAsync(settings, product, ownership.Token);
                        var applied = await _productReturnApplications.ApplyAsync(settings, _monitorData.GetBranches(), lookup.Records, ownership.Token);
                        // The outcome is checked in a fixed order. Any failed application marks
                        // the product failed, using the first failure message. Otherwise no
                        // MixFiscal records means skipped. Otherwise the product is changed when
                        // ProductsChanged is above 0, and unchanged when it is not.
                        result = applied.ProductsFailed > 0
                            ? new ProductLookupItemDto(item.BranchId, item.ProductCode, "failed", applied.Items.FirstOrDefault(i => i.Status == "failed")?.Message ?? "Falha ao aplicar o retorno.")
                            : lookup.Records.Count == 0
                                ? new ProductLookupItemDto(item.BranchId, item.ProductCode, "skipped", "A MixFiscal nao retornou dados para o produto.")
                                : new ProductLookupItemDto(item.BranchId, item.ProductCode, applied.ProductsChanged > 0 ? "changed" : "unchanged",
                                    BuildApplicationStatusSummary(applied.ProductsApplied, applied.ProductsChanged, applied.ProductsFailed));
                    }
                }
                catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or NpgsqlException or HttpRequestException)
                {
                    // These kinds fail only the current product, and the loop moves on to the
                    // next. Any other exception, including cancellation, leaves the loop and
                    // reaches the outer catch.
                    result = new ProductLookupItemDto(item.BranchId, item.ProductCode, "failed", FiscalIntegrationMessages.Safe(ex));
                }

                results.Add(result);
                // The counts are recomputed from every result so far, so Processed always equals
                // the number of items.
                job = job with
                {
                    Processed = results.Count,
                    Changed = results.Count(r => r.Status == "changed"),
                    Failed = results.Count(r => r.Status == "failed"),
                    Skipped = results.Count(r => r.Status == "skipped"),
                    Items = results.ToArray(),
                };
                ProductLookupJobs[job.Id] = job;
            }

            // Any failed product makes the whole batch attention; the current product and branch
            // fields are cleared.
            job = job with { Status = job.Failed > 0 ? "attention" : "success", CurrentProductCode = null, CurrentBranch = null };
            _monitorActivities.Finish(ProductLookupActivityKey, job.Status, $"{job.Processed} produto(s) consultado(s): {job.Changed} alterado(s), {job.Failed} com falha, {job.Skipped} ignorado(s).");
        }
        catch (Exception ex)
        {
            // An interrupted batch keeps the results gathered so far. Its counts stay at the
            // values of the last completed product.
            job = job with { Status = "failed", Items = results.ToArray() };
            _logger.LogWarning(ex, "Consulta dos produtos selecionados interrompida.");
            _monitorActivities.Finish(ProductLookupActivityKey, "failed", "Consulta interrompida antes de concluir. Confira os produtos antes de repetir.");
        }
        finally
        {
            // The final job state is always stored, whether the batch finished or was interrupted.
            ProductLookupJobs[job.Id] = job;
        }
    }
}
