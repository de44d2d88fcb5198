/*
 * Records product catalog sends of request type sped_0200 in a support PostgreSQL database and
 * keeps a per-branch catalog generation for each send. A manual or scheduled entry point inserts a
 * pending row in monitor_send_requests, logs a processing step, and passes the new id to
 * ProcessRequestAsync. Any exception marks the request failed and is rethrown. A branch's
 * generation is opened by BeginCatalogGenerationAsync, filled by AppendCatalogGenerationItemsAsync
 * using the returned id, and closed by CompleteCatalogGenerationAsync. Payloads can be written to
 * JSON files and HTTP response bodies cut to a snippet. Each database helper opens and disposes
 * its own connection.
 */
using System.Net.Http;
using System.Text.Json;
using MivaNia.Api.Models;
using Npgsql;

namespace MivaNia.Api.Services;

public sealed partial class Sped0200SendRequestService : ISped0200SendRequestService
{
    public Sped0200SendRequestService(
        IGestoresBootstrapService gestoresBootstrap,
        ICommunicationEventService communicationEvents,
        IFiscalDocumentSendService fiscalDocumentSendService,
        IMonitorActivityStateService monitorActivities,
        HttpClient httpClient)
    {
        _gestoresBootstrap = gestoresBootstrap;
        _communicationEvents = communicationEvents;
        _fiscalDocumentSendService = fiscalDocumentSendService;
        _monitorActivities = monitorActivities;
        _httpClient = httpClient;
    }

    /// <summary>
    /// The request row is created before any processing so that a later failure still has an id to
    /// mark. TryMarkFailedAsync is called without the caller's cancellation token, and the original
    /// exception is rethrown unchanged after it.
    /// </summary>
    public async Task<Sped0200SendRequestDto> RequestSendNowAsync(
        IntegrationSettingsDto settings,
        CancellationToken cancellationToken)
    {
        var request = await CreateRequestAsync(settings, "manual", "send_now", "Envio de produtos solicitado manualmente pelo monitor.", cancellationToken);
        await LogStepAsync(settings, "processing", "Envio de produtos iniciado", "Pedido manual registrado. Preparando filiais, cenarios e produtos elegiveis.", null, cancellationToken);
        try
        {
            return await ProcessRequestAsync(request.Id, settings, cancellationToken);
        }
        catch (Exception ex)
        {
            await TryMarkFailedAsync(settings.Gestores, request.Id, ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Follows the same create, log, process and mark-failed flow as the manual entry point. Only
    /// the requested_by value, the mode and the log texts differ.
    /// </summary>
    public async Task<Sped0200SendRequestDto> RequestScheduledAsync(
        IntegrationSettingsDto settings,
        CancellationToken cancellationToken)
    {
        var request = await CreateRequestAsync(settings, "automatico", "scheduled", "Envio de produtos iniciado pelo horario programado.", cancellationToken);
        await LogStepAsync(settings, "processing", "Envio automatico iniciado", "Horario programado atingido. Preparando filiais, cenarios e produtos elegiveis.", null, cancellationToken);
        try
        {
            return await ProcessRequestAsync(request.Id, settings, cancellationToken);
        }
        catch (Exception ex)
        {
            await TryMarkFailedAsync(settings.Gestores, request.Id, ex.Message);
            throw;
        }
    }

    /// <summary>
    /// The returning clause reads the inserted row back through ReadRequest, so the caller gets the
    /// database-assigned id and requested_at. Status is always inserted as pending. If no row comes
    /// back, InvalidOperationException is thrown.
    /// </summary>
    private async Task<Sped0200SendRequestDto> CreateRequestAsync(
        IntegrationSettingsDto settings,
        string requestedBy,
        string mode,
        string message,
        CancellationToken cancellationToken)
    {
        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Support(settings.Gestores, _gestoresBootstrap.SupportDatabaseName, 120));
        await connection.OpenAsync(cancellationToken);

        await using var command = new NpgsqlCommand(
            """
            insert into monitor_send_requests (
                request_type,
                status,
                requested_by,
                message,
                payload
            )
            values (
                'sped_0200',
                'pending',
                @requested_by,
                @message,
                @payload
            )
            returning id, requested_at, request_type, status, message, branches_processed, products_sent, products_skipped, coalesce(last_response, '') as last_response;
            """,
            connection);

        command.Parameters.Add("requested_by", NpgsqlTypes.NpgsqlDbType.Text).Value = requestedBy;
        command.Parameters.Add("message", NpgsqlTypes.NpgsqlDbType.Text).Value = message;
        // The jsonb payload is a snapshot of the mode, the three schedule times and the enabled
        // branches only. For the token, it stores just whether an alias is present, never the
        // alias itself.
        command.Parameters.Add("payload", NpgsqlTypes.NpgsqlDbType.Jsonb).Value = System.Text.Json.JsonSerializer.Serialize(new
        {
            mode,
            send0200Time1 = settings.Send0200Time1,
            send0200Time2 = settings.Send0200Time2,
            returnCheckTime = settings.ReturnCheckTime,
            branches = settings.Branches.Where(branch => branch.Enabled).Select(branch => new
            {
                branch.BranchId,
                branch.BranchName,
                cnpj = branch.Cnpj,
                hasMixFiscalToken = !string.IsNullOrWhiteSpace(branch.TokenAlias)
            }).ToArray()
        });

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            throw new InvalidOperationException("Nao foi possivel registrar o envio 0200.");
        }

        return ReadRequest(reader);
    }

    /// <summary>
    /// Writes the payload as JSON under PayloadDirectory, creating the directory if missing, and
    /// returns the full path. The name joins a local timestamp to the second, the request id, the
    /// branch id, the branch name and the suffix. FileMode.Create overwrites a file of the same
    /// name. FileShare.Read lets other readers open the file while it is written.
    /// </summary>
    private static async Task<string> SavePayloadAsync(
        long requestId,
        BranchIntegrationSettingsDto branch,
        string suffix,
        object payload,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(PayloadDirectory);
        // Every character that is not a letter or digit becomes an underscore, e.g. "Loja
        // 1/Centro" becomes "Loja_1_Centro".
        var safeBranchName = new string(branch.BranchName.Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray());
        var fileName = $"{DateTime.Now:yyyyMMdd_HHmmss}_{requestId}_{branch.BranchId}_{safeBranchName}_{suffix}.json";
        var filePath = Path.Combine(PayloadDirectory, fileName);

        await using var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.Read, 128 * 1024, true);
        await JsonSerializer.SerializeAsync(stream, payload, JsonOptions, cancellationToken);
        return filePath;
    }

    /// <summary>
    /// Returns at most 8000 characters of the body, with "..." appended when the body is longer.
    /// </summary>
    private static async Task<string> ReadResponseBodySnippetAsync(HttpContent content, CancellationToken cancellationToken)
    {
        await using var stream = await content.ReadAsStreamAsync(cancellationToken);
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8, true, 8192, false);
        // One character more than the limit is read, only to detect whether the body exceeds 8000
        // characters. A 10000-character body stops at read = 8001 and returns 8000 characters plus
        // "...". A body of exactly 8000 characters is returned without the suffix.
        var buffer = new char[8001];
        var read = 0;

        // ReadAsync may return fewer characters than requested, so reading loops until the buffer
        // is full or the stream ends.
        while (read < buffer.Length)
        {
            var count = await reader.ReadAsync(buffer.AsMemory(read, buffer.Length - read), cancellationToken);
            if (count == 0)
            {
                break;
            }

            read += count;
        }

        var text = new string(buffer, 0, Math.Min(read, 8000));
        return read > 8000 ? text + "..." : text;
    }

    /// <summary>
    /// In one transaction, marks every open generation of this branch (building, pending, partial,
    /// trusted or rejected) as superseded, then inserts a new building generation and returns its
    /// id. Committing both together means that once the new row exists, no older generation of the
    /// branch is still open.
    /// </summary>
    private async Task<long> BeginCatalogGenerationAsync(
        GestoresConnectionSettingsDto settings,
        long requestId,
        BranchIntegrationSettingsDto branch,
        string branchCnpj,
        CancellationToken cancellationToken)
    {
        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Support(settings, _gestoresBootstrap.SupportDatabaseName, 120));
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        await using var command = new NpgsqlCommand(
            """
            update monitor_catalog_generations
            set status = 'superseded',
                message = 'Substituida por um novo envio completo do catalogo 0200.',
                updated_at = now()
            where branch_id = @branch_id
              and status in ('building', 'pending', 'partial', 'trusted', 'rejected');

            insert into monitor_catalog_generations (
                request_id, branch_id, branch_name, branch_cnpj, status, message
            ) values (
                @request_id, @branch_id, @branch_name, @branch_cnpj, 'building',
                'Catalogo 0200 em montagem e envio.'
            )
            returning id;
            """,
            connection,
            transaction);

        command.Parameters.Add("request_id", NpgsqlTypes.NpgsqlDbType.Bigint).Value = requestId;
        command.Parameters.Add("branch_id", NpgsqlTypes.NpgsqlDbType.Text).Value = branch.BranchId;
        command.Parameters.Add("branch_name", NpgsqlTypes.NpgsqlDbType.Text).Value = branch.BranchName;
        // The CNPJ is stored as digits only.
        command.Parameters.Add("branch_cnpj", NpgsqlTypes.NpgsqlDbType.Text).Value = OnlyDigits(branchCnpj);

        var result = await command.ExecuteScalarAsync(cancellationToken);
        // A null scalar becomes 0, which AppendCatalogGenerationItemsAsync treats as nothing to
        // append.
        var generationId = (long)(result ?? 0L);
        await transaction.CommitAsync(cancellationToken);
        return generationId;
    }

    private async Task AppendCatalogGenerationItemsAsync(
        GestoresConnectionSettingsDto settings,
        long generationId,
        IReadOnlyList<Dictionary<string, object?>> items,
        CancellationToken cancellationToken)
    {
        // Returns without any database work when there is no valid generation id or no items.
        if (generationId <= 0 || items.Count == 0)
        {
            return;
        }

        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Support(settings, _gestoresBootstrap.SupportDatabaseName, 120));
        await connection.OpenAsync(cancellationToken);

        // Each batch of ProductBatchSize items becomes one multi-row insert on a fresh command.
        // Parameter names are numbered by position within the batch, so they restart at 0 for each
        // batch without clashing.
        foreach (var batch in items.Chunk(ProductBatchSize))
        {
            var values = new List<string>(batch.Length);
            await using var command = new NpgsqlCommand { Connection = connection };
            command.Parameters.Add("generation_id", NpgsqlTypes.NpgsqlDbType.Bigint).Value = generationId;

            for (var index = 0; index < batch.Length; index++)
            {
                var item = batch[index];
                var productCode = item.TryGetValue("cod_item", out var codeValue)
                    ? codeValue?.ToString()?.Trim() ?? ""
                    : "";
                // Items without a non-blank cod_item are skipped. The index still advances, so
                // parameter numbers may have gaps but stay unique.
                if (string.IsNullOrWhiteSpace(productCode))
                {
                    continue;
                }

                // A missing cod_barra gives an empty barcode. A present value passes through
                // CatalogManifest.NormalizeBarcode.
                var barcode = item.TryGetValue("cod_barra", out var barcodeValue)
                    ? CatalogManifest.NormalizeBarcode(barcodeValue?.ToString())
                    : "";
                var codeParameter = $"code_{index}";
                var barcodeParameter = $"barcode_{index}";
                values.Add($"(@generation_id, @{codeParameter}, @{barcodeParameter})");
                command.Parameters.Add(codeParameter, NpgsqlTypes.NpgsqlDbType.Text).Value = productCode;
                command.Parameters.Add(barcodeParameter, NpgsqlTypes.NpgsqlDbType.Text).Value = barcode;
            }

            // A batch in which every item was skipped issues no statement.
            if (values.Count == 0)
            {
                continue;
            }

            // The conflict key is the generation and product code. A code appended again in a
            // later batch keeps only the latest barcode rather than adding a row.
            command.CommandText =
                "insert into monitor_catalog_generation_items (generation_id, product_code, barcode)" + Environment.NewLine +
                "values " + string.Join(", ", values) + Environment.NewLine +
                "on conflict (generation_id, product_code) do update" + Environment.NewLine +
                "set barcode = excluded.barcode;";
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Reads back every stored identity of the generation, fails if there are none, then moves the
    /// generation to pending with its item count and a manifest hash from
    /// CatalogManifest.ComputeHash. Because the count comes from the table, it counts distinct
    /// product codes. For example, three appended items where two share code "A" give item_count 2.
    /// </summary>
    private async Task CompleteCatalogGenerationAsync(
        GestoresConnectionSettingsDto settings,
        long generationId,
        CancellationToken cancellationToken)
    {
        // Ordinal comparison keeps product codes case-sensitive and culture-independent when the
        // manifest hash is computed.
        var identities = new Dictionary<string, string>(StringComparer.Ordinal);
        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Support(settings, _gestoresBootstrap.SupportDatabaseName, 120));
        await connection.OpenAsync(cancellationToken);

        await using (var read = new NpgsqlCommand(
            "select product_code, barcode from monitor_catalog_generation_items where generation_id = @id order by product_code;",
            connection))
        {
            read.Parameters.Add("id", NpgsqlTypes.NpgsqlDbType.Bigint).Value = generationId;
            await using var reader = await read.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                identities[reader.GetString(0)] = reader.GetString(1);
            }
        }

        if (identities.Count == 0)
        {
            // Throwing here leaves the generation in building status.
            throw new InvalidOperationException("A geracao do catalogo 0200 terminou sem identidades de produtos.");
        }

        await using var update = new NpgsqlCommand(
            """
            update monitor_catalog_generations
            set status = 'pending',
                item_count = @item_count,
                manifest_hash = @manifest_hash,
                message = 'Envio aceito pela MixFiscal; aguardando reconciliacao integral do catalogo remoto.',
                sent_at = now(),
                updated_at = now()
            where id = @id;
            """,
            connection);
        // Status becomes pending, not a final state. The stored message marks the send as accepted
        // and awaiting full reconciliation with the remote catalog.
        update.Parameters.Add("id", NpgsqlTypes.NpgsqlDbType.Bigint).Value = generationId;
        update.Parameters.Add("item_count", NpgsqlTypes.NpgsqlDbType.Integer).Value = identities.Count;
        update.Parameters.Add("manifest_hash", NpgsqlTypes.NpgsqlDbType.Text).Value = CatalogManifest.ComputeHash(identities);
        await update.ExecuteNonQueryAsync(cancellationToken);
    }
}
