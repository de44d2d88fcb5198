/*
 * Reads and writes product return records in PostgreSQL through Npgsql.
 * PersistIncomingRecordsAsync removes sensitive fields from each returned item and stamps it with
 * branch-context markers and a content hash. In one transaction it supersedes older unapplied rows
 * and then upserts the new ones, returning copies that carry the database ids.
 * SourceContextMatches later compares those markers with the branch's current settings. MarkAsync
 * and TryMarkAsync move rows through application states with exponential retry scheduling, and
 * EnrichPendingRecordDescriptionsAsync fills in product descriptions from the catalog table.
 */
using MivaNia.Api.Models;
using Npgsql;
using NpgsqlTypes;

namespace MivaNia.Api.Services;

public sealed partial class ProductReturnApplicationService : IProductReturnApplicationService
{
    private async Task<IReadOnlyList<ReturnRecord>> EnrichPendingRecordDescriptionsAsync(
        GestoresConnectionSettingsDto settings,
        IReadOnlyList<ReturnRecord> records,
        CancellationToken cancellationToken)
    {
        // An empty input skips opening a connection and returns the same list instance.
        if (records.Count == 0) return records;
        try
        {
            // Only non-blank descriptions are stored here, so a record without a match keeps its
            // current ProductDescription.
            var descriptions = new Dictionary<(string BranchId, string ProductCode), string>();
            // This connects to the database named in settings.Database, not the support database
            // that the other methods here write to.
            await using var connection = new NpgsqlConnection(BuildConnectionString(settings, settings.Database));
            await connection.OpenAsync(cancellationToken);
            // Duplicate (branch, product) pairs are removed so each pair is queried once, even if
            // many records share it.
            var wanted = records
                .Select(record => (record.BranchId, record.ProductCode))
                .Distinct()
                .ToArray();
            // Each chunk becomes one command with two parameters per pair, so a full chunk of 150
            // binds 300 parameters.
            foreach (var chunk in wanted.Chunk(150))
            {
                var tuples = new List<string>(chunk.Length);
                await using var command = new NpgsqlCommand { Connection = connection };
                command.CommandTimeout = PendingReadCommandTimeoutSeconds;
                for (var index = 0; index < chunk.Length; index++)
                {
                    // Parameter names use the position inside the chunk, so the same names come
                    // back in every chunk but never collide within one command.
                    var branchParameter = $"branch_id_{index}";
                    var productParameter = $"product_code_{index}";
                    tuples.Add($"(@{branchParameter}, @{productParameter})");
                    command.Parameters.Add(branchParameter, NpgsqlDbType.Text).Value = chunk[index].BranchId;
                    command.Parameters.Add(productParameter, NpgsqlDbType.Text).Value = chunk[index].ProductCode;
                }
                // The VALUES list turns the bound pairs into rows. The left lateral join keeps
                // every wanted pair, even one with no catalog match, and takes the lowest
                // id_produto when several rows match. Both catalog keys are cast to text so they
                // compare with the string keys.
                command.CommandText = "with wanted(branch_id, product_code) as (\r\n" +
                    "    values " + string.Join(", ", tuples) + "\r\n" +
                    ")\r\n" +
                    "select\r\n" +
                    "    wanted.branch_id,\r\n" +
                    "    wanted.product_code,\r\n" +
                    "    coalesce(nullif(trim(product.desc_produto), ''), '')\r\n" +
                    "from wanted\r\n" +
                    "left join lateral (\r\n" +
                    "    select desc_produto\r\n" +
                    "    from est_produto\r\n" +
                    "    where cod_filial::text = wanted.branch_id\r\n" +
                    "      and cod_produto::text = wanted.product_code\r\n" +
                    "    order by id_produto\r\n" +
                    "    limit 1\r\n" +
                    ") product on true;";
                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    // The SQL coalesces a missing or blank description to an empty string, so
                    // column 2 is never null and GetString does not fail.
                    var description = reader.GetString(2);
                    if (!string.IsNullOrWhiteSpace(description))
                    {
                        descriptions[(reader.GetString(0), reader.GetString(1))] = description;
                    }
                }
            }
            // Matched records are copied with a new description. Unmatched records pass through
            // unchanged, and the order of the input is kept.
            return records.Select(record => descriptions.TryGetValue((record.BranchId, record.ProductCode), out var value)
                ? record with { ProductDescription = value }
                : record).ToArray();
        }
        catch (PostgresException exception) when (exception.SqlState == "42P01")
        {
            return records;
        }
        catch (Exception exception) when (exception is NpgsqlException or TimeoutException)
        {
            // Connection failures and timeouts are logged and do not fail the caller, because
            // descriptions only add to the records.
            _logger.LogWarning(
                exception,
                "Nao foi possivel enriquecer descricoes de {Count} retorno(s) MixFiscal pendente(s). A aplicacao continuara usando o codigo do produto.",
                records.Count);
            return records;
        }
    }

    internal async Task<IReadOnlyList<MixFiscalNormalizedReturnRecord>> PersistIncomingRecordsAsync(
        IntegrationSettingsDto settings,
        IReadOnlyList<MixFiscalNormalizedReturnRecord> records,
        CancellationToken token)
    {
        // The early return applies only when every record already has an id. If even one lacks an
        // id, the whole list is validated and upserted again.
        if (records.Count == 0 || records.All(static record => record.PersistedId > 0)) return records;
        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Support(settings.Gestores, _gestoresBootstrap.SupportDatabaseName, 120));
        await connection.OpenAsync(token);
        await using var transaction = await connection.BeginTransactionAsync(token);
        var stored = new List<MixFiscalNormalizedReturnRecord>();
        var prepared = new List<(MixFiscalNormalizedReturnRecord Record, string ExpectedEan, string SanitizedJson, NpgsqlBatchCommand Command)>();
        foreach (var record in records)
        {
            // The branch must be enabled and match exactly one configured entry. No match throws
            // the identity error, and more than one match makes SingleOrDefault throw.
            var branch = settings.Branches.SingleOrDefault(b => b.Enabled && b.BranchId == record.BranchId)
                ?? throw FiscalIntegrationMessages.Identity();
            // The CNPJ reported in the record must match the configured branch CNPJ once both are
            // normalized by the same routine.
            if (CatalogManifest.NormalizeBarcode(record.BranchCnpj) != CatalogManifest.NormalizeBarcode(branch.Cnpj))
            {
                throw FiscalIntegrationMessages.Identity();
            }
            var raw = System.Text.Json.Nodes.JsonNode.Parse(record.RawItem.GetRawText())
                as System.Text.Json.Nodes.JsonObject ?? throw FiscalIntegrationMessages.InvalidResponse();
            // Private fields are removed before the markers are added. Any "__" key from the
            // provider has already been dropped, so the marker values below always come from the
            // settings.
            RemovePrivateProviderFields(raw);
            // An EAN already on the record takes precedence. Otherwise it is read from the raw
            // item, and conflicting EANs there throw.
            var ean = record.ExpectedEan ?? ReadIdentityEan(record.RawItem);
            raw["__expected_ean"] = CatalogManifest.NormalizeBarcode(ean);
            raw["__branch_cnpj"] = new string(branch.Cnpj.Where(char.IsDigit).ToArray());
            raw["__source_uf"] = branch.Uf.Trim().ToUpperInvariant();
            raw["__source_output"] = FiscalScenarioConfiguration.NormalizeOutputCode(branch.DefaultOutputCode);
            raw["__credential_hash"] = CredentialHash(branch.TokenAlias);
            raw["__fiscal_context_hash"] = FiscalContextHash(branch);
            var sanitized = raw.ToJsonString();
            // The hash covers the sanitized JSON, including the context markers, plus the field
            // name and returned value. A change to any of these, or to the branch's fiscal
            // settings, produces a new row instead of matching an existing one.
            var hash = System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(sanitized + "|" + record.FieldName + "|" + record.ReturnedValue)));
            // The CTE supersedes unapplied rows for the same branch, product, scenario, module and
            // field that have a different hash. The insert then adds the new row. If the same hash
            // already exists, the conflict clause resets that row to pending with a zero attempt
            // count, and both paths return the row id.
            var insert = new NpgsqlBatchCommand("""
with retired as (update monitor_mixfiscal_product_returns
set application_status = 'superseded', application_message = 'Substituído por uma consulta mais recente.'
where branch_id = @branch and product_code = @product and coalesce(scenario_code, '') = @scenario
  and module = @module and field_name = @field and raw_item_hash <> @hash
  and application_status in ('pending','retry','failed','skipped') returning id)
insert into monitor_mixfiscal_product_returns
  (branch_id,branch_name,branch_cnpj,scenario_code,module,endpoint_name,product_code,field_name,status,
   previous_value,returned_value,raw_item,raw_item_hash,application_status,received_at)
values (@branch,@name,@cnpj,@scenario,@module,@endpoint,@product,@field,@status,
        @previous,@value,@raw,@hash,'pending',now())
on conflict (branch_id,scenario_code,module,product_code,field_name,raw_item_hash) do update
set received_at = now(), application_status = 'pending', application_message = null,
    attempt_count = 0, next_attempt_at = null, error_source = null, error_code = null
returning id;
""");
            insert.Parameters.AddWithValue("branch", record.BranchId);
            insert.Parameters.AddWithValue("name", record.BranchName);
            insert.Parameters.AddWithValue("cnpj", record.BranchCnpj);
            // A null scenario is stored as an empty string, which matches the
            // coalesce(scenario_code, '') comparisons in both supersede statements.
            insert.Parameters.AddWithValue("scenario", record.ScenarioCode ?? "");
            insert.Parameters.AddWithValue("module", record.Module);
            insert.Parameters.AddWithValue("endpoint", record.EndpointName);
            insert.Parameters.AddWithValue("product", record.ProductCode);
            insert.Parameters.AddWithValue("field", record.FieldName);
            insert.Parameters.AddWithValue("status", record.Status);
            insert.Parameters.AddWithValue("hash", hash);
            insert.Parameters.Add("previous", NpgsqlDbType.Text).Value = (object?)record.PreviousValue ?? DBNull.Value;
            insert.Parameters.Add("value", NpgsqlDbType.Text).Value = (object?)record.ReturnedValue ?? DBNull.Value;
            insert.Parameters.Add("raw", NpgsqlDbType.Jsonb).Value = sanitized;
            prepared.Add((record, ean, sanitized, insert));
        }
        // This runs before any insert. For each branch/product/scenario/module group, it
        // supersedes unapplied rows whose hash is not among this call's hashes for that group,
        // whatever their field.
        await using (var retireBatch = new NpgsqlBatch(connection, transaction))
        {
            foreach (var group in prepared.GroupBy(static p => (p.Record.BranchId, p.Record.ProductCode, p.Record.ScenarioCode, p.Record.Module)))
            {
                var command = new NpgsqlBatchCommand(
                    "update monitor_mixfiscal_product_returns set application_status='superseded',\r\n" +
                    "    application_message='Substituído por uma resposta mais recente deste produto e cenário.'\r\n" +
                    "where branch_id=@branch and product_code=@product and coalesce(scenario_code,'')=@scenario and module=@module\r\n" +
                    "  and raw_item_hash<>all(@hashes) and application_status in ('pending','retry','failed','skipped');");
                command.Parameters.AddWithValue("branch", group.Key.BranchId);
                command.Parameters.AddWithValue("product", group.Key.ProductCode);
                command.Parameters.AddWithValue("scenario", group.Key.ScenarioCode ?? "");
                command.Parameters.AddWithValue("module", group.Key.Module);
                // The group's hashes are read back from the prepared insert commands, so both
                // statements use the same values.
                command.Parameters.Add("hashes", NpgsqlDbType.Array | NpgsqlDbType.Text).Value =
                    group.Select(static p => (string)p.Command.Parameters["hash"].Value!).ToArray();
                retireBatch.BatchCommands.Add(command);
            }
            await retireBatch.ExecuteNonQueryAsync(token);
        }
        // The inserts run in batches of 200. Each statement yields its own result set with one id
        // row, so the reader moves result by result and collects one id per statement.
        foreach (var chunk in prepared.Chunk(200))
        {
            await using var batch = new NpgsqlBatch(connection, transaction);
            foreach (var item in chunk) batch.BatchCommands.Add(item.Command);
            var ids = new List<long>();
            await using (var reader = await batch.ExecuteReaderAsync(token))
            {
                do
                {
                    if (await reader.ReadAsync(token)) ids.Add(reader.GetInt64(0));
                } while (await reader.NextResultAsync(token));
            }
            // A missing id means a statement returned no row. The throw happens before commit, so
            // the transaction is disposed uncommitted and none of this call's supersede or insert
            // work is kept.
            if (ids.Count != chunk.Length)
            {
                throw new FiscalIntegrationFailure(
                    "gestores",
                    "inbox_not_confirmed",
                    "Não foi possível confirmar a persistência completa deste retorno. Nenhuma correção desta página foi iniciada.",
                    true);
            }
            // Ids are paired with records by position, which relies on result sets arriving in the
            // same order as the batch commands.
            for (var index = 0; index < chunk.Length; index++)
            {
                // The returned copy carries the sanitized JSON with markers. Clone is needed
                // because the parsed document is disposed at the end of each iteration.
                using var document = System.Text.Json.JsonDocument.Parse(chunk[index].SanitizedJson);
                stored.Add(chunk[index].Record with
                {
                    PersistedId = ids[index],
                    ExpectedEan = chunk[index].ExpectedEan,
                    RawItem = document.RootElement.Clone()
                });
            }
        }
        await transaction.CommitAsync(token);
        return stored;
    }

    /// <summary>
    /// Trims the value, hashes its UTF-8 bytes with SHA-256 and returns uppercase hex.
    /// SourceContextMatches calls the same method, so stored and current values are computed alike.
    /// </summary>
    internal static string CredentialHash(string value) =>
        System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(value.Trim())));

    /// <summary>
    /// The anonymous type fixes the property order, so equal settings always serialize to the same
    /// JSON and give the same hash. The test token is hashed before it is included, and a null
    /// token hashes as an empty string.
    /// </summary>
    internal static string FiscalContextHash(BranchIntegrationSettingsDto branch) =>
        CredentialHash(System.Text.Json.JsonSerializer.Serialize(new
        {
            Regime = branch.RegimeTributario?.Trim().ToUpperInvariant(),
            Profile = branch.Perfil?.Trim().ToUpperInvariant(),
            Activity = branch.TipoAtividade?.Trim().ToUpperInvariant(),
            Origin = FiscalScenarioConfiguration.NormalizeEntryOrigin(branch.DefaultEntryOrigin),
            Environment = branch.Environment?.Trim().ToUpperInvariant(),
            TestCnpj = branch.TestCnpj,
            TestToken = CredentialHash(branch.TestToken ?? "")
        }));

    /// <summary>
    /// Walks objects and arrays recursively and removes matching keys in place. Keys are compared
    /// after removing "_" and "-" and lowercasing, so "Api-Key" becomes "apikey" and "ACCESS_TOKEN"
    /// becomes "accesstoken", and both are removed.
    /// </summary>
    private static void RemovePrivateProviderFields(System.Text.Json.Nodes.JsonNode node)
    {
        if (node is System.Text.Json.Nodes.JsonObject obj)
        {
            // The keys are copied to an array first, because removing from the object while
            // enumerating it would fail.
            foreach (var key in obj.Select(static p => p.Key).ToArray())
            {
                var normalized = key.Replace("_", "").Replace("-", "").ToLowerInvariant();
                if (key.StartsWith("__", StringComparison.Ordinal) ||
                    normalized.Contains("token", StringComparison.Ordinal) ||
                    normalized.Contains("password", StringComparison.Ordinal) ||
                    normalized.Contains("senha", StringComparison.Ordinal) ||
                    normalized.Contains("secret", StringComparison.Ordinal) ||
                    normalized.Contains("authorization", StringComparison.Ordinal) ||
                    normalized.Contains("apikey", StringComparison.Ordinal) ||
                    normalized.Contains("imagem", StringComparison.Ordinal) ||
                    normalized.Contains("image", StringComparison.Ordinal) ||
                    normalized.Contains("foto", StringComparison.Ordinal)) obj.Remove(key);
                else if (obj[key] is { } child) RemovePrivateProviderFields(child);
            }
            // Scalar values are left untouched. Only object keys are removed, and array elements
            // are visited recursively.
            return;
        }
        if (node is System.Text.Json.Nodes.JsonArray array)
        {
            foreach (var child in array) if (child is not null) RemovePrivateProviderFields(child);
        }
    }

    /// <summary>
    /// Checks only the item's top-level properties whose names are in the list, ignoring case.
    /// Null, object and array values are skipped. The rest are normalized and empty results are
    /// dropped. Properties that normalize to the same value count once, two different values throw
    /// the identity error, and no candidate returns an empty string.
    /// </summary>
    internal static string ReadIdentityEan(System.Text.Json.JsonElement raw)
    {
        var names = new[] { "__expected_ean", "prod_ean", "ean", "codigo_de_barras", "codigoBarras", "cod_barra", "codBarras", "barcode", "gtin" };
        var values = raw.EnumerateObject()
            .Where(p => names.Contains(p.Name, StringComparer.OrdinalIgnoreCase) &&
                        p.Value.ValueKind is not System.Text.Json.JsonValueKind.Null and not System.Text.Json.JsonValueKind.Object and not System.Text.Json.JsonValueKind.Array)
            .Select(p => CatalogManifest.NormalizeBarcode(p.Value.ToString()))
            .Where(v => v.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (values.Length > 1) throw FiscalIntegrationMessages.Identity();
        return values.FirstOrDefault() ?? "";
    }

    /// <summary>
    /// Parses the record's stored JSON text. Because persistence adds __expected_ean, which is
    /// first in the name list, a stored item normally yields that value, unless a different EAN
    /// appears under another listed name.
    /// </summary>
    private static string ExpectedEan(ReturnRecord record)
    {
        using var document = System.Text.Json.JsonDocument.Parse(record.RawItem);
        return ReadIdentityEan(document.RootElement);
    }

    /// <summary>
    /// Rebuilds each marker from the branch's current settings and compares it with the value
    /// stored when the row was persisted. A change to the CNPJ, UF, output code, token alias or
    /// fiscal context, or a disabled or missing branch, gives false. A missing marker reads as an
    /// empty string and so does not match.
    /// </summary>
    private static bool SourceContextMatches(ReturnRecord record, BranchIntegrationSettingsDto? branch)
    {
        if (branch is null || !branch.Enabled) return false;
        using var document = System.Text.Json.JsonDocument.Parse(record.RawItem);
        string Read(string key) => document.RootElement.TryGetProperty(key, out var v) ? v.ToString() : "";
        return Read("__branch_cnpj") == new string(branch.Cnpj.Where(char.IsDigit).ToArray()) &&
               Read("__source_uf") == branch.Uf.Trim().ToUpperInvariant() &&
               Read("__source_output") == FiscalScenarioConfiguration.NormalizeOutputCode(branch.DefaultOutputCode) &&
               Read("__credential_hash") == CredentialHash(branch.TokenAlias) &&
               Read("__fiscal_context_hash") == FiscalContextHash(branch);
    }

    private async Task MarkAsync(
        GestoresConnectionSettingsDto settings,
        IReadOnlyList<ReturnRecord> records,
        string status,
        string message,
        CancellationToken cancellationToken,
        FiscalIntegrationFailure? failure = null)
    {
        // Records without a positive id were never persisted, so they are skipped, and the method
        // does nothing when none remain.
        if (records.Count == 0) return;
        var persistedIds = records
            .Select(static record => record.Id)
            .Where(static id => id > 0)
            .ToArray();
        if (persistedIds.Length == 0) return;

        await using var connection = new NpgsqlConnection(BuildConnectionString(settings, _gestoresBootstrap.SupportDatabaseName));
        await connection.OpenAsync(cancellationToken);
        // In an UPDATE, every right-hand expression sees the row's old attempt_count. A retry at
        // seven or more earlier attempts becomes failed with the limit note appended. Retry delays
        // double per attempt and are capped at 2^6: a count of 0 waits 1 minute, 3 waits 8
        // minutes, and 6 or more waits 64 minutes. Other statuses clear next_attempt_at.
        await using var command = new NpgsqlCommand("""
update monitor_mixfiscal_product_returns
set application_status = case when @status = 'retry' and attempt_count >= 7 then 'failed' else @status end,
    application_message = @message || case when @status = 'retry' and attempt_count >= 7 then ' O limite de retomadas foi atingido. Confira a conexão e consulte novamente o item.' else '' end,
    applied_at = case when @status = 'applied' then now() else applied_at end,
    attempt_count = attempt_count + case when @status = 'retry' then 1 else 0 end,
    next_attempt_at = case when @status = 'retry' then now() + interval '1 minute' * power(2, least(attempt_count, 6)) else null end,
    error_source = @error_source, error_code = @error_code
where id = any(@ids);
""", connection);
        command.Parameters.AddWithValue("status", status);
        command.Parameters.AddWithValue("message", message);
        // With no failure passed in, error_source and error_code are set to null, which clears any
        // earlier error on the row.
        command.Parameters.Add("error_source", NpgsqlDbType.Text).Value = (object?)failure?.FailureSource ?? DBNull.Value;
        command.Parameters.Add("error_code", NpgsqlDbType.Text).Value = (object?)failure?.Code ?? DBNull.Value;
        command.Parameters.Add("ids", NpgsqlDbType.Array | NpgsqlDbType.Bigint).Value = persistedIds;
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    private async Task TryMarkAsync(
        GestoresConnectionSettingsDto settings,
        IReadOnlyList<ReturnRecord> records,
        string status,
        string message,
        CancellationToken cancellationToken,
        FiscalIntegrationFailure? failure = null)
    {
        // Up to three tries, waiting 350 ms after the first failure and 700 ms after the second.
        // Only Npgsql and timeout errors are retried, and other exceptions propagate.
        const int maxAttempts = 3;
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                await MarkAsync(settings, records, status, message, cancellationToken, failure);
                return;
            }
            catch (Exception exception) when (exception is NpgsqlException or TimeoutException)
            {
                if (attempt < maxAttempts)
                {
                    // Cancellation during the wait ends the retries by throwing, rather than by
                    // logging.
                    await Task.Delay(TimeSpan.FromMilliseconds(350 * attempt), cancellationToken);
                    continue;
                }

                // After the last failed try the error is logged and not rethrown, so a status
                // update that cannot be saved never fails the caller. The log names only the first
                // record's product and branch.
                var first = records.FirstOrDefault();
                _logger.LogWarning("Nao foi possivel atualizar status {Status} do retorno MixFiscal no monitor apos {Attempts} tentativa(s). Produto {ProductCode}, filial {BranchId}. Erro: {Error}",
                    status, maxAttempts, first?.ProductCode, first?.BranchId, exception.Message);
            }
        }
    }
}
