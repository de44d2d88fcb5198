/*
 * Runs one stored 0200 catalog send request from start to finish and returns the request row as it
 * was saved. Branches that have credentials are mapped to fiscal branches. For each fiscal branch
 * it sends prerequisites, units, suppliers and scenarios, then product batches, then conversion
 * factors and fiscal documents. The first product batch goes alone in replace mode, and later
 * batches run concurrently in append mode. Progress goes to the monitor activity as work runs,
 * per-batch results collect in one responses list that is saved into the request row at the end,
 * and accepted product codes are upserted as send events.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using MivaNia.Api.Models;
using Npgsql;

namespace MivaNia.Api.Services;

public sealed partial class Sped0200SendRequestService : ISped0200SendRequestService
{
    /// <summary>
    /// Each early exit and the normal end update the request row and then re-read it through
    /// ReadRequestAsync. Batch failures go through ThrowCatalogBatchFailureAsync, and read timeouts
    /// surface as InvalidOperationException.
    /// </summary>
    private async Task<Sped0200SendRequestDto> ProcessRequestAsync(
        long requestId,
        IntegrationSettingsDto settings,
        CancellationToken cancellationToken)
    {
        ReportProgress("Preparando envio 0200", "Lendo filiais, cenarios e produtos elegiveis no Gestores.");
        // Marks the request as processing with zero counters before any remote work, so the
        // monitor shows a live state even if a later step throws.
        await UpdateRequestAsync(settings.Gestores, requestId, "processing", "Montando e enviando catalogo 0200 para a MixFiscal.", 0, 0, 0, null, cancellationToken);
        await LogStepAsync(settings, "processing", "Preparando envio 0200", "Lendo preferencias de produtos bloqueados e filiais fiscais do Gestores.", cancellationToken: cancellationToken);
        var blockedProducts = await ReadBlockedProductsAsync(settings.Gestores, cancellationToken);
        // Only enabled branches can supply credentials. If none are enabled, the request fails at
        // once with a single skipped entry in the responses JSON.
        var credentialBranches = settings.Branches.Where(branch => branch.Enabled).ToArray();
        var responses = new List<object>();

        if (credentialBranches.Length == 0)
        {
            responses.Add(new
            {
                status = "skipped",
                message = "Nenhuma filial esta ligada para fornecer credencial MixFiscal. Ligue pelo menos uma filial nas configuracoes."
            });
            await UpdateRequestAsync(settings.Gestores, requestId, "failed", "Nenhuma filial esta ligada para fornecer credencial MixFiscal. Ligue pelo menos uma filial nas configuracoes.", 0, 0, 0, JsonSerializer.Serialize(responses, JsonOptions), cancellationToken);
            await LogStepAsync(settings, "failed", "Envio 0200 sem credencial ligada", "Nenhuma filial esta ligada para fornecer credencial MixFiscal. Ligue pelo menos uma filial nas configuracoes.", cancellationToken: cancellationToken);
            return await ReadRequestAsync(settings.Gestores, requestId, cancellationToken);
        }

        // Each resolved send branch carries its fiscal branch, the effective token and the
        // credential branch it borrowed that token from. Several fiscal branches may share one
        // credential branch.
        var sendBranches = await ResolveSendBranchesAsync(settings.Gestores, credentialBranches, cancellationToken);
        await LogStepAsync(settings, "processing", "Filiais fiscais carregadas", $"{credentialBranches.Length} filial(is) com credencial; {sendBranches.Count} filial(is) fiscal(is) para cenarios/envio; {blockedProducts.Count} produto(s) marcados como nao enviar.", cancellationToken: cancellationToken);
        var totalBranches = 0;
        var totalSent = 0;
        var totalSkipped = 0;
        // Holds token-fingerprint plus CNPJ keys so the known-CNPJ check and the prerequisites run
        // once per credential and CNPJ pair, not once per fiscal branch.
        var preparedCredentials = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (sendBranches.Count == 0)
        {
            responses.Add(new
            {
                status = "skipped",
                message = "Nenhuma filial fiscal ativa foi encontrada no Gestores para as credenciais configuradas."
            });
            await UpdateRequestAsync(settings.Gestores, requestId, "failed", "Nenhuma filial fiscal ativa foi encontrada no Gestores para as credenciais configuradas.", 0, 0, 0, JsonSerializer.Serialize(responses, JsonOptions), cancellationToken);
            await LogStepAsync(settings, "failed", "Envio 0200 sem filial fiscal", "Nenhuma filial fiscal ativa foi encontrada no Gestores para as credenciais configuradas.", cancellationToken: cancellationToken);
            return await ReadRequestAsync(settings.Gestores, requestId, cancellationToken);
        }

        foreach (var sendBranch in sendBranches)
        {
            var branch = sendBranch.Branch;
            var token = sendBranch.Token;
            // The source CNPJ is cut to digits only, and the effective CNPJ used for the remote
            // service comes from a separate rule. All three values must be non-blank to go on.
            var sourceCnpj = OnlyDigits(branch.Cnpj);
            var mixFiscalCnpj = EffectiveMixFiscalCnpj(branch);
            ReportProgress("Preparando envio 0200", "Preparando a filial " + branch.BranchName + " para o envio a MixFiscal.", 0, totalSent, totalSkipped, branch.BranchName);

            // A branch with no usable token or CNPJ adds one to totalSkipped, the same counter
            // that otherwise sums skipped products, and the loop moves to the next branch.
            if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(sourceCnpj) || string.IsNullOrWhiteSpace(mixFiscalCnpj))
            {
                totalSkipped++;
                responses.Add(new
                {
                    branchId = branch.BranchId,
                    branchName = branch.BranchName,
                    status = "skipped",
                    credentialSourceBranchId = sendBranch.CredentialBranch.BranchId,
                    credentialSourceBranchName = sendBranch.CredentialBranch.BranchName,
                    message = "Filial sem token efetivo, CNPJ de origem ou CNPJ de envio MixFiscal."
                });
                await LogStepAsync(settings, "failed", "Filial ignorada no envio 0200", "Sem token efetivo, CNPJ de origem ou CNPJ para comunicar com a MixFiscal. Credencial base: " + sendBranch.CredentialBranch.BranchName + ".", branch, cancellationToken);
                continue;
            }

            // Two profiles are loaded against the same effective CNPJ: the credential branch's
            // profile feeds the prerequisites, and the fiscal branch's own profile feeds scenario
            // setup.
            var credentialProfile = await LoadBranchSpedProfileAsync(settings.Gestores, sendBranch.CredentialBranch, mixFiscalCnpj, cancellationToken);
            var branchProfile = await LoadBranchSpedProfileAsync(settings.Gestores, branch, mixFiscalCnpj, cancellationToken);
            var preparationKey = TokenFingerprint(token) + "|" + mixFiscalCnpj;
            // HashSet.Add returns false for a key already present. For example, two fiscal
            // branches with the same token and CNPJ run the check and prerequisites only for the
            // first one.
            if (preparedCredentials.Add(preparationKey))
            {
                await EnsureCurrentTokenMatchesKnownMixFiscalCnpjAsync(settings.Gestores, sendBranch.CredentialBranch, mixFiscalCnpj, TokenFingerprint(token), cancellationToken);
                await SendSpedPrerequisitesAsync(settings, sendBranch.CredentialBranch, token, credentialProfile, cancellationToken);
            }
            // Units and supplier participants are sent before scenarios and products, and the
            // supplier count returned here is used only in the branch's closing log.
            var units = await ReadUnitsForBranchAsync(settings.Gestores, branch, cancellationToken);
            await SendUnitsAsync(settings, branch, token, mixFiscalCnpj, units, cancellationToken);
            var participantsSent = await SendSupplierParticipantsAsync(settings, branch, token, mixFiscalCnpj, cancellationToken);
            await LogStepAsync(settings, "processing", "Preparando cenarios MixFiscal", $"Buscando cenarios fiscais da filial {branch.BranchName}. CNPJ origem: {sourceCnpj}; CNPJ MixFiscal: {mixFiscalCnpj}; credencial base: {sendBranch.CredentialBranch.BranchName}.", branch, cancellationToken);
            var scenarios = await EnsureScenariosAsync(settings.Gestores, branch, token, mixFiscalCnpj, branchProfile, cancellationToken);
            await LogStepAsync(settings, "processing", "Cenarios MixFiscal prontos", $"{scenarios.Count} cenario(s) disponivel(is) para vincular aos produtos.", branch, cancellationToken);
            await LogStepAsync(settings, "processing", "Gerando 0200 da filial", "Lendo produtos ativos no Gestores e aplicando bloqueios de envio.", branch, cancellationToken);
            // The catalog generation started here is completed only when at least one product of
            // the branch is accepted. Accepted items are appended to it batch by batch.
            var catalogGenerationId = await BeginCatalogGenerationAsync(settings.Gestores, requestId, branch, mixFiscalCnpj, cancellationToken);
            var branchSent = 0;
            var branchSkipped = 0;
            var offset = 0;
            // afterProductId is the paging cursor that ReadProductsForBranchAsync returns and
            // takes back. offset only counts rows read, for logs, progress and batch start
            // positions.
            long afterProductId = 0;
            var batchNumber = 1;
            const int productAppendConcurrency = 5;
            // Holds append batches that were started but not yet collected. Its size is kept at or
            // below productAppendConcurrency while reading continues.
            var inFlightAppendBatches = new List<Task<CatalogBatchSendResult>>();
            CatalogBatchSendResult? firstAppendFailure = null;
            var initialBatchSent = false;
            // Waits for whichever in-flight batch finishes first and records its response. On
            // failure it keeps only the earliest failure and leaves the counters alone. On success
            // it updates branch and total counters, then logs, upserts send events and appends
            // generation items. It shares the loop's locals through the closure, so its counter
            // changes are seen by the code after it.
            async Task CollectFinishedAppendBatchAsync()
            {
                var completed = await Task.WhenAny(inFlightAppendBatches);
                inFlightAppendBatches.Remove(completed);
                var result = await completed;
                responses.Add(BuildCatalogBatchResponse(branch, sendBranch.CredentialBranch, scenarios, result));
                if (!result.Success)
                {
                    firstAppendFailure ??= result;
                    return;
                }

                branchSent += result.Items.Count;
                totalSent += result.Items.Count;
                ReportCatalogProgress(branch, result, offset, totalSent, totalSkipped);
                await LogCatalogBatchAcceptedAsync(settings, branch, result, cancellationToken);
                await RecordProductSendEventsAsync(settings.Gestores, requestId, branch, string.Join(",", scenarios.Select(item => item.Code)), result.PayloadFile, result.Body, result.Items, cancellationToken);
                await AppendCatalogGenerationItemsAsync(settings.Gestores, catalogGenerationId, result.Items, cancellationToken);
            }
            while (true)
            {
                List<Dictionary<string, object?>> products;
                int skipped;
                int read;
                try
                {
                    (products, skipped, read, afterProductId, _) = await ReadProductsForBranchAsync(
                        settings.Gestores,
                        branch,
                        mixFiscalCnpj,
                        scenarios,
                        blockedProducts,
                        afterProductId,
                        ProductBatchSize,
                        cancellationToken);
                }
                catch (NpgsqlException exception) when (exception.Message.Contains("Exception while reading from stream", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException($"Nao foi possivel ler o lote {batchNumber} do 0200 da filial {branch.BranchName} no Gestores. A consulta excedeu ou perdeu a leitura do PostgreSQL.", exception);
                }

                // A read of zero rows means the cursor has passed the last product. A batch that
                // read rows but kept none is not the end.
                if (read == 0)
                {
                    break;
                }

                offset += read;
                branchSkipped += skipped;
                totalSkipped += skipped;

                // When every row in a batch was blocked or filtered out, the batch number still
                // advances. Payload file numbers can therefore have gaps.
                if (products.Count == 0)
                {
                    batchNumber++;
                    continue;
                }

                // Replace mode applies only while nothing has been accepted for this branch, so in
                // practice only the first batch that carries products uses it.
                var replaceExisting = branchSent == 0;
                await LogStepAsync(settings, "processing", "Enviando lote 0200 para MixFiscal", $"Lote {batchNumber}: {products.Count} produto(s) no payload; offset {offset - read}; modo {(replaceExisting ? "substituir cadastro anterior" : "acrescentar ao envio")}.", branch, cancellationToken);
                // The batch number is padded to three digits in the payload name, so batch 7
                // becomes 0200_lote_007.
                var payloadFile = await SavePayloadAsync(requestId, branch, "0200_lote_" + batchNumber.ToString("000"), products, cancellationToken);
                var batch = new CatalogBatchWork(batchNumber, offset - read, payloadFile, products);
                // The first batch with products is sent and awaited alone, so the replace of the
                // earlier catalog finishes before any append batch is started alongside it.
                if (!initialBatchSent)
                {
                    var result = await SendCatalogBatchAsync(settings, branch, token, batch, replaceExisting, cancellationToken);
                    responses.Add(BuildCatalogBatchResponse(branch, sendBranch.CredentialBranch, scenarios, result));
                    if (!result.Success)
                    {
                        // A failed first batch goes to ThrowCatalogBatchFailureAsync together with
                        // the running totals and the responses collected so far.
                        await ThrowCatalogBatchFailureAsync(result, branch, settings, requestId, totalBranches, totalSent, totalSkipped, responses, cancellationToken);
                    }
                    branchSent += result.Items.Count;
                    totalSent += result.Items.Count;
                    initialBatchSent = true;
                    ReportCatalogProgress(branch, result, offset, totalSent, totalSkipped);
                    await LogCatalogBatchAcceptedAsync(settings, branch, result, cancellationToken);
                    await RecordProductSendEventsAsync(settings.Gestores, requestId, branch, string.Join(",", scenarios.Select(item => item.Code)), result.PayloadFile, result.Body, result.Items, cancellationToken);
                    await AppendCatalogGenerationItemsAsync(settings.Gestores, catalogGenerationId, result.Items, cancellationToken);
                }
                else
                {
                    // Append batches start without being awaited here. Their results are only
                    // counted when CollectFinishedAppendBatchAsync picks them up.
                    inFlightAppendBatches.Add(SendCatalogBatchAsync(settings, branch, token, batch, false, cancellationToken));
                    ReportProgress("Enviando produtos", $"Lote {batchNumber} preparado. Ate {productAppendConcurrency} lotes seguem simultaneamente para a MixFiscal.", offset, totalSent, totalSkipped, branch.BranchName);
                    // Example: batches 2 to 6 are started, the count reaches 5, one finished batch
                    // is collected and 4 remain, and the next batch brings the count back to 5.
                    if (inFlightAppendBatches.Count >= productAppendConcurrency)
                    {
                        await CollectFinishedAppendBatchAsync();
                        // After a failed append, no more batches are read. batchNumber is advanced
                        // here because the break skips the normal increment, which keeps
                        // batchNumber minus one equal to the batches handled.
                        if (firstAppendFailure is not null)
                        {
                            batchNumber++;
                            break;
                        }
                    }
                }
                batchNumber++;
            }

            // Every remaining in-flight batch is awaited and recorded, even after a failure,
            // before the first failure is raised. No send task is left unobserved.
            if (inFlightAppendBatches.Count > 0)
            {
                await LogStepAsync(settings, "processing", "Enviando lotes 0200 em paralelo", $"A carga continua com ate {productAppendConcurrency} lote(s) simultaneo(s). O primeiro lote ja foi aceito com apagarItems=S; os demais usam apagarItems=N.", branch, cancellationToken);
                while (inFlightAppendBatches.Count > 0)
                {
                    await CollectFinishedAppendBatchAsync();
                }

                if (firstAppendFailure is not null)
                {
                    await ThrowCatalogBatchFailureAsync(firstAppendFailure, branch, settings, requestId, totalBranches, totalSent, totalSkipped, responses, cancellationToken);
                }
            }

            // A branch with no accepted products gets a skipped entry and is not counted in
            // totalBranches. Its generation stays incomplete, and conversions and documents are
            // not sent for it.
            if (branchSent == 0)
            {
                responses.Add(new
                {
                    branchId = branch.BranchId,
                    branchName = branch.BranchName,
                    status = "skipped",
                    message = "Nenhum produto ativo liberado para envio."
                });
                await LogStepAsync(settings, "failed", "0200 sem produtos elegiveis", $"{branchSkipped} produto(s) ignorado(s). Nenhum produto ativo liberado para envio.", branch, cancellationToken);
                continue;
            }

            // Conversion factors and fiscal documents are sent only after the product catalog of
            // the branch was accepted. Document progress reuses the product counters as they stood
            // at that point.
            await CompleteCatalogGenerationAsync(settings.Gestores, catalogGenerationId, cancellationToken);
            totalBranches++;
            var conversionsSent = await SendConversionFactorsAsync(settings, requestId, branch, token, sourceCnpj, mixFiscalCnpj, cancellationToken);
            var documentsSent = await _fiscalDocumentSendService.SendForBranchAsync(
                settings,
                requestId,
                branch,
                cancellationToken,
                progress => ReportFiscalDocumentProgress(progress, offset, totalSent, totalSkipped));
            await LogStepAsync(settings, "success", "0200 enviado para MixFiscal", $"{branchSent} produto(s) em {batchNumber - 1} lote(s), {participantsSent} fornecedor(es) 0150, {conversionsSent} conversao(oes) 0220 e {documentsSent} documento(s) C100/C170 enviados.", branch, cancellationToken);
        }

        // The request counts as sent if any branch sent at least one product, even when other
        // branches were skipped. Otherwise it is marked failed.
        var finalMessage = totalSent == 0
            ? "Nenhum produto elegivel para envio 0200."
            : $"Envio 0200 concluido: {totalSent} produtos enviados em {totalBranches} filial(is).";
        var finalStatus = totalSent == 0 ? "failed" : "sent";
        await UpdateRequestAsync(settings.Gestores, requestId, finalStatus, finalMessage, totalBranches, totalSent, totalSkipped, JsonSerializer.Serialize(responses, JsonOptions), cancellationToken);
        await LogStepAsync(settings, finalStatus == "sent" ? "success" : "failed", finalStatus == "sent" ? "Envio 0200 finalizado" : "Envio 0200 sem produtos", finalMessage, cancellationToken: cancellationToken);
        return await ReadRequestAsync(settings.Gestores, requestId, cancellationToken);
    }

    /// <summary>
    /// Publishes an accepted batch to the monitor, with the rows read so far as the products-read
    /// value.
    /// </summary>
    private void ReportCatalogProgress(BranchIntegrationSettingsDto branch, CatalogBatchSendResult result, int productsRead, int totalSent, int totalSkipped)
    {
        ReportProgress("Enviando produtos", $"Lote {result.BatchNumber} aceito pela MixFiscal: {result.Items.Count} produto(s). {totalSent} produto(s) aceitos nesta rotina.", productsRead, totalSent, totalSkipped, branch.BranchName);
    }

    /// <summary>
    /// Forwards a fiscal document progress update to the monitor, keeping the product counters
    /// fixed from the branch step.
    /// </summary>
    private void ReportFiscalDocumentProgress(FiscalDocumentSendProgress progress, int productsRead, int totalSent, int totalSkipped)
    {
        ReportProgress(progress.Title, progress.Message, productsRead, totalSent, totalSkipped, progress.BranchName);
    }

    /// <summary>
    /// Every update goes to the same monitor activity key with running status, and the other
    /// positional arguments are fixed null, zero or empty values. Calls that leave out the counters
    /// reset them to zero on the monitor.
    /// </summary>
    private void ReportProgress(string title, string message, int productsRead = 0, int productsSent = 0, int productsSkipped = 0, string? branchName = null)
    {
        _monitorActivities.Update(
            "mixfiscal-sped0200",
            "running",
            title,
            message,
            null,
            null,
            productsRead,
            productsSent,
            productsSkipped,
            null,
            null,
            0,
            string.Empty,
            string.Empty,
            branchName ?? string.Empty,
            null);
    }

    /// <summary>
    /// Upserts one waiting row per distinct product code of an accepted batch. scenarioCode is the
    /// comma-joined list of the branch's scenario codes.
    /// </summary>
    private async Task RecordProductSendEventsAsync(
        GestoresConnectionSettingsDto settings,
        long requestId,
        BranchIntegrationSettingsDto branch,
        string scenarioCode,
        string payloadFile,
        string responseBody,
        IReadOnlyList<Dictionary<string, object?>> items,
        CancellationToken cancellationToken)
    {
        // Codes come from the cod_item entries, trimmed and deduplicated case-insensitively. For
        // example, " A1", "a1" and "B2" become "A1" and "B2", keeping the first spelling. Without
        // this, one statement could hit the same conflict row twice, which PostgreSQL rejects for
        // ON CONFLICT DO UPDATE.
        var productCodes = items
            .Select(item => item.TryGetValue("cod_item", out var value) ? value?.ToString() : null)
            .Where(code => !string.IsNullOrWhiteSpace(code))
            .Select(code => code!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // When no item carries a usable code, nothing is written and no connection is opened.
        if (productCodes.Length == 0)
        {
            return;
        }

        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Support(
            settings,
            _gestoresBootstrap.SupportDatabaseName,
            120));
        await connection.OpenAsync(cancellationToken);

        // Each chunk of up to 500 codes becomes one multi-row insert with 7 shared parameters plus
        // one per code, so a single statement holds at most 507 parameters.
        foreach (var chunk in productCodes.Chunk(500))
        {
            var valuesSql = new List<string>(chunk.Length);
            await using var command = new NpgsqlCommand { Connection = connection };
            command.Parameters.Add("request_id", NpgsqlTypes.NpgsqlDbType.Bigint).Value = requestId;
            command.Parameters.Add("branch_id", NpgsqlTypes.NpgsqlDbType.Text).Value = branch.BranchId;
            command.Parameters.Add("branch_name", NpgsqlTypes.NpgsqlDbType.Text).Value = branch.BranchName;
            command.Parameters.Add("status", NpgsqlTypes.NpgsqlDbType.Text).Value = "waiting_mixfiscal";
            command.Parameters.Add("scenario_code", NpgsqlTypes.NpgsqlDbType.Text).Value = scenarioCode;
            command.Parameters.Add("payload_file", NpgsqlTypes.NpgsqlDbType.Text).Value = payloadFile;
            // Only the first part of the response body is stored, as cut by Shorten to 1000.
            command.Parameters.Add("response_body", NpgsqlTypes.NpgsqlDbType.Text).Value = Shorten(responseBody, 1000);

            for (var index = 0; index < chunk.Length; index++)
            {
                var parameterName = "product_code_" + index;
                // Every values row reuses the shared parameters and differs only in its numbered
                // product code parameter.
                valuesSql.Add("(@request_id, @branch_id, @branch_name, @" + parameterName + ", @status, @scenario_code, @payload_file, @response_body, now())");
                command.Parameters.Add(parameterName, NpgsqlTypes.NpgsqlDbType.Text).Value = chunk[index];
            }

            // The conflict target keeps one row per branch and product code. A new send overwrites
            // the earlier row, sets the status back to waiting, clears received_at and resets
            // created_at to now.
            command.CommandText = "insert into monitor_product_send_events (\r\n    request_id,\r\n    branch_id,\r\n    branch_name,\r\n    product_code,\r\n    status,\r\n    scenario_code,\r\n    payload_file,\r\n    response_body,\r\n    sent_at\r\n)\r\nvalues " + string.Join(", ", valuesSql) + "\r\non conflict (branch_id, product_code) do update\r\nset request_id = excluded.request_id,\r\n    branch_name = excluded.branch_name,\r\n    status = excluded.status,\r\n    scenario_code = excluded.scenario_code,\r\n    payload_file = excluded.payload_file,\r\n    response_body = excluded.response_body,\r\n    sent_at = excluded.sent_at,\r\n    received_at = null,\r\n    created_at = now();";
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
    }
}
