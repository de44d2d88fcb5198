/*
 * Keeps a queue of incoming fiscal notes in a PostgreSQL support database and moves each one
 * through workflow statuses. Notes fetched over HTTP through GetMixFiscalJsonAsync are stored by
 * UpsertDocumentAsync, which keeps one row per access key. ValidateDocumentAsync then rereads that
 * row with its joined CFOP rule, looks up the supplier, any existing entry, the operation and the
 * product links in the database reached through DatabaseConnectionStrings.Gestores, and writes
 * back a status and reason. Every database helper opens and disposes its own connection, so the
 * calls share no connection or transaction, and the only shared state is the queue and rule
 * tables. Smaller helpers record the ESCRITURADA acknowledgement, send errors and manual release,
 * and remove a note from the queue.
 */
using System.Globalization;
using System.Text.Json;
using MivaNia.Api.Models;
using Npgsql;
using NpgsqlTypes;

namespace MivaNia.Api.Services;

/// <summary>
/// The document queue in the support database (monitor_fiscal_entry_documents), the CFOP rules,
/// the MixFiscal reads and the validation that moves a queued note between workflow statuses.
/// </summary>
public sealed partial class FiscalEntryService
{
    /// <summary>
    /// Database name passed to DatabaseConnectionStrings.Support by SupportConnection; every queue
    /// and rule query in this class goes to it.
    /// </summary>
    private const string SupportDatabase = "MonitorFiscal";

    /// <summary>
    /// ReadDocumentQueueItem reads this column list by position, so the order here is part of its
    /// contract. Reason, CFOP, model, series and number are coalesced to '' so GetString never
    /// meets a NULL. The supplier CNPJ and name come out of raw_json's Emitente object, trying
    /// several key spellings in turn and ending with ''.
    /// </summary>
    private const string DocumentColumns = """
        id, branch_id, branch_name, company_cnpj, access_key, mixfiscal_status,
        workflow_status, coalesce(reason, ''), coalesce(main_cfop, ''),
        coalesce(model, ''), coalesce(series, ''), coalesce(number, ''),
        issue_date, total_value, operation_rule_id, gestores_entry_id,
        attempts, manual_released, updated_at,
        coalesce(raw_json->'Emitente'->>'CNPJ_CPF', raw_json->'Emitente'->>'cnpj_cpf', raw_json->'Emitente'->>'CNPJ', raw_json->'Emitente'->>'cnpj', '') as supplier_cnpj,
        coalesce(raw_json->'Emitente'->>'X_NOME', raw_json->'Emitente'->>'xNome', raw_json->'Emitente'->>'RAZAO_SOCIAL', raw_json->'Emitente'->>'razao_social', raw_json->'Emitente'->>'nome', '') as supplier_name
        """;

    /// <summary>
    /// ReadOperationRule reads these columns by position. An empty or NULL tax_rule_mode reads as
    /// 'xml', and a NULL supplier-document list reads as ''.
    /// </summary>
    private const string RuleColumns = """
        id, branch_id, main_cfop, coalesce(entry_cfop, '') as entry_cfop,
        gestores_operation_id, gestores_operation_code, operation_description,
        coalesce(nullif(tax_rule_mode, ''), 'xml') as tax_rule_mode,
        coalesce(product_rule_supplier_documents, '') as product_rule_supplier_documents,
        enabled, updated_at
        """;

    /// <summary>
    /// ReadOperationOption reads these columns by position. A blank description becomes 'Operacao '
    /// plus the code, so code 12 reads as 'Operacao 12'. A blank tipo becomes ''.
    /// </summary>
    private const string OperationColumns = """
        cod_filial::text, id_operacao, cod_operacao,
        coalesce(nullif(trim(desc_operacao), ''), 'Operacao ' || cod_operacao::text) as desc_operacao,
        coalesce(nullif(trim(tipo), ''), '') as tipo
        """;

    /// <summary>
    /// Product that one note item resolved to in FindPurchaseTaxProductSummaryAsync.
    /// UsesProductionComposition is true only when the product row's ci_producao value is '1'.
    /// </summary>
    private sealed record PurchaseTaxProductSummary(string ProductCode, string Description, bool UsesProductionComposition);

    /// <summary>
    /// Returns the first value that is not null, empty or whitespace, trimmed, so argument order
    /// sets the priority. For example, (null, "  ", " 35 ") gives "35", and all-blank input gives
    /// "".
    /// </summary>
    private static string FirstNotBlank(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;

    /// <summary>
    /// Branches outside production use their test token when one is set.
    /// </summary>
    private static string EffectiveToken(BranchIntegrationSettingsDto branch) =>
        !string.Equals(branch.Environment, "producao", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(branch.TestToken)
            ? branch.TestToken.Trim()
            : (branch.TokenAlias ?? string.Empty).Trim();

    /// <summary>
    /// Returns an unopened connection that the caller owns and must dispose. The 120 is passed
    /// through unchanged to DatabaseConnectionStrings.Support.
    /// </summary>
    private static NpgsqlConnection SupportConnection(GestoresConnectionSettingsDto settings) =>
        new(DatabaseConnectionStrings.Support(settings, SupportDatabase, 120));

    /// <summary>
    /// Maps a row selected with DocumentColumns. The DTO expects supplier CNPJ and name right after
    /// company_cnpj, so ordinals 19 and 20 are read before access_key at ordinal 4. Issue date,
    /// total, rule id and entry id become null when their column is NULL.
    /// </summary>
    private static FiscalEntryDocumentDto ReadDocumentQueueItem(NpgsqlDataReader reader) => new(
        reader.GetInt64(0),
        reader.GetString(1),
        reader.GetString(2),
        reader.GetString(3),
        reader.GetString(19),
        reader.GetString(20),
        reader.GetString(4),
        reader.GetString(5),
        reader.GetString(6),
        reader.GetString(7),
        reader.GetString(8),
        reader.GetString(9),
        reader.GetString(10),
        reader.GetString(11),
        reader.IsDBNull(12) ? null : reader.GetFieldValue<DateOnly>(12),
        reader.IsDBNull(13) ? null : reader.GetDecimal(13),
        reader.IsDBNull(14) ? null : reader.GetInt64(14),
        reader.IsDBNull(15) ? null : reader.GetInt64(15),
        reader.GetInt32(16),
        reader.GetBoolean(17),
        reader.GetFieldValue<DateTimeOffset>(18));

    /// <summary>
    /// Maps a row selected with RuleColumns. Only the operation id and operation code are read as
    /// nullable.
    /// </summary>
    private static FiscalEntryOperationRuleDto ReadOperationRule(NpgsqlDataReader reader) => new(
        reader.GetInt64(0),
        reader.GetString(1),
        reader.GetString(2),
        reader.GetString(3),
        reader.IsDBNull(4) ? null : reader.GetInt32(4),
        reader.IsDBNull(5) ? null : reader.GetInt32(5),
        reader.GetString(6),
        reader.GetString(7),
        reader.GetString(8),
        reader.GetBoolean(9),
        reader.GetFieldValue<DateTimeOffset>(10));

    /// <summary>
    /// Maps a row selected with OperationColumns. cod_filial is cast to text in the SQL so it can
    /// be read as a string.
    /// </summary>
    private static FiscalEntryOperationOptionDto ReadOperationOption(NpgsqlDataReader reader) => new(
        reader.GetString(0),
        reader.GetInt32(1),
        reader.GetInt32(2),
        reader.GetString(3),
        reader.GetString(4));

    /// <summary>
    /// Reads one queue row in DTO form. ValidateDocumentAsync calls this after writing the status,
    /// so the DTO it returns reflects what was stored. A missing id throws
    /// InvalidOperationException instead of returning null.
    /// </summary>
    private static async Task<FiscalEntryDocumentDto> ReadDocumentAsync(GestoresConnectionSettingsDto settings, long documentId, CancellationToken cancellationToken)
    {
        await using var connection = SupportConnection(settings);
        await connection.OpenAsync(cancellationToken);
        await using var command = new NpgsqlCommand($"select {DocumentColumns} from monitor_fiscal_entry_documents where id = @id;", connection);
        command.Parameters.Add("id", NpgsqlDbType.Bigint).Value = documentId;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken)
            ? ReadDocumentQueueItem(reader)
            : throw new InvalidOperationException("Nota fiscal nao encontrada na fila de escrituracao.");
    }

    private static async Task<StoredFiscalEntryDocument> ReadStoredDocumentAsync(GestoresConnectionSettingsDto settings, long documentId, CancellationToken cancellationToken)
    {
        return (await ReadStoredDocumentsAsync(settings, "d.id = @id", documentId, cancellationToken)).FirstOrDefault()
            ?? throw new InvalidOperationException("Nota fiscal nao encontrada na fila de escrituracao.");
    }

    /// <summary>
    /// Launched or already registered notes whose ESCRITURADA status MixFiscal has not accepted yet.
    /// </summary>
    private static Task<IReadOnlyList<StoredFiscalEntryDocument>> ReadLaunchedDocumentsPendingMixFiscalStatusAsync(GestoresConnectionSettingsDto settings, CancellationToken cancellationToken) =>
        ReadStoredDocumentsAsync(settings, $"d.workflow_status in ('{LaunchedStatus}', '{AlreadyRegisteredStatus}') and d.mixfiscal_status_sent_at is null", null, cancellationToken);

    private static async Task<IReadOnlyList<StoredFiscalEntryDocument>> ReadStoredDocumentsAsync(
        GestoresConnectionSettingsDto settings,
        string filter,
        long? documentId,
        CancellationToken cancellationToken)
    {
        await using var connection = SupportConnection(settings);
        await connection.OpenAsync(cancellationToken);
        await using var command = new NpgsqlCommand($"""
            select d.id, d.branch_id, d.company_cnpj, d.access_key, d.raw_json::text, d.manual_released,
                   r.id, r.branch_id, r.main_cfop, coalesce(r.entry_cfop, ''), r.gestores_operation_id,
                   r.gestores_operation_code, r.operation_description, coalesce(nullif(r.tax_rule_mode, ''), 'xml'),
                   coalesce(r.product_rule_supplier_documents, ''), r.enabled, r.updated_at
            from monitor_fiscal_entry_documents d
            left join monitor_fiscal_entry_operation_rules r on r.id = d.operation_rule_id
            where {filter}
            order by d.id;
            """, connection);
        // DBNull is bound when no id is given, as in the pending-status read, which filters on
        // status columns only.
        command.Parameters.Add("id", NpgsqlDbType.Bigint).Value = documentId.HasValue ? documentId.Value : DBNull.Value;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var documents = new List<StoredFiscalEntryDocument>();
        while (await reader.ReadAsync(cancellationToken))
        {
            // The left join gives NULL rule columns for notes without operation_rule_id, so a NULL
            // at ordinal 6 leaves rule null. Otherwise the rule columns mirror RuleColumns,
            // including the 'xml' default for tax_rule_mode.
            FiscalEntryOperationRuleDto? rule = reader.IsDBNull(6) ? null : new FiscalEntryOperationRuleDto(
                reader.GetInt64(6), reader.GetString(7), reader.GetString(8), reader.GetString(9),
                reader.IsDBNull(10) ? null : reader.GetInt32(10), reader.IsDBNull(11) ? null : reader.GetInt32(11),
                reader.GetString(12), reader.GetString(13), reader.GetString(14), reader.GetBoolean(15),
                reader.GetFieldValue<DateTimeOffset>(16));
            // raw_json is read as text and parsed into a JsonElement, which ValidateDocumentAsync
            // walks for header and item fields.
            documents.Add(new StoredFiscalEntryDocument(
                reader.GetInt64(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                JsonSerializer.Deserialize<JsonElement>(reader.GetString(4)),
                reader.GetBoolean(5),
                rule!));
        }

        return documents;
    }

    /// <summary>
    /// One row per access key: a note received again keeps its id, manual release and status history,
    /// takes the new payload and counts one more attempt.
    /// </summary>
    private static async Task<long> UpsertDocumentAsync(
        IntegrationSettingsDto settings,
        BranchIntegrationSettingsDto branch,
        FiscalEntryKeyDto key,
        JsonElement document,
        CancellationToken cancellationToken)
    {
        // The DocumentoFiscal object provides CHV_NFE, COD_MOD, SER, NUM_DOC, DT_DOC and VL_DOC
        // for the columns below. Items and CFOP come from the top-level Itens array instead.
        var fiscalDocument = document.GetPropertyOrDefault("DocumentoFiscal");
        await using var connection = SupportConnection(settings.Gestores);
        await connection.OpenAsync(cancellationToken);
        // On a repeat access key, only the columns listed in the update are replaced.
        // workflow_status, reason, operation_rule_id, gestores_entry_id and manual_released keep
        // their stored values. attempts goes up by one and updated_at is refreshed. The returning
        // clause yields the row id for both insert and update.
        await using var command = new NpgsqlCommand("""
            insert into monitor_fiscal_entry_documents (
                branch_id, branch_name, company_cnpj, access_key, mixfiscal_status, main_cfop,
                model, series, number, issue_date, total_value, raw_json)
            values (
                @branch_id, @branch_name, @company_cnpj, @access_key, @mixfiscal_status, @main_cfop,
                @model, @series, @number, @issue_date, @total_value, @raw_json::jsonb)
            on conflict (access_key) do update
            set branch_id = excluded.branch_id,
                branch_name = excluded.branch_name,
                company_cnpj = excluded.company_cnpj,
                mixfiscal_status = excluded.mixfiscal_status,
                main_cfop = excluded.main_cfop,
                model = excluded.model,
                series = excluded.series,
                number = excluded.number,
                issue_date = excluded.issue_date,
                total_value = excluded.total_value,
                raw_json = excluded.raw_json,
                attempts = monitor_fiscal_entry_documents.attempts + 1,
                updated_at = now()
            returning id;
            """, connection);
        command.Parameters.Add("branch_id", NpgsqlDbType.Text).Value = branch.BranchId;
        command.Parameters.Add("branch_name", NpgsqlDbType.Text).Value = branch.BranchName ?? string.Empty;
        // Only the digits of the company CNPJ are stored.
        command.Parameters.Add("company_cnpj", NpgsqlDbType.Text).Value = OnlyDigits(key.CompanyCnpj);
        // The key from the classified list takes priority over CHV_NFE in the payload. The
        // normalized result is the conflict target, so it decides which row gets updated.
        command.Parameters.Add("access_key", NpgsqlDbType.Text).Value = NormalizeFiscalAccessKey(FirstNotBlank(key.AccessKey, fiscalDocument.GetStringOrDefault("CHV_NFE", "")));
        command.Parameters.Add("mixfiscal_status", NpgsqlDbType.Text).Value = key.Status ?? string.Empty;
        // main_cfop is taken from the Itens array through FirstItemText. ValidateDocumentAsync
        // makes the same call, so it later writes the same value.
        command.Parameters.Add("main_cfop", NpgsqlDbType.Text).Value = FirstItemText(document.GetPropertyOrDefault("Itens"), "CFOP");
        command.Parameters.Add("model", NpgsqlDbType.Text).Value = fiscalDocument.GetStringOrDefault("COD_MOD", "");
        command.Parameters.Add("series", NpgsqlDbType.Text).Value = fiscalDocument.GetStringOrDefault("SER", "");
        command.Parameters.Add("number", NpgsqlDbType.Text).Value = fiscalDocument.GetStringOrDefault("NUM_DOC", "");
        // When ParseMixDate returns null, issue_date is stored as NULL rather than failing the
        // insert.
        command.Parameters.Add("issue_date", NpgsqlDbType.Date).Value = ParseMixDate(fiscalDocument.GetStringOrDefault("DT_DOC", "")) is { } issueDate ? issueDate : DBNull.Value;
        // A missing or non-numeric VL_DOC, as GetDecimalOrNull reports it, is stored as a NULL
        // total.
        command.Parameters.Add("total_value", NpgsqlDbType.Numeric).Value = fiscalDocument.GetDecimalOrNull("VL_DOC") is { } total ? total : DBNull.Value;
        // The payload is bound as text and converted to jsonb in SQL through @raw_json::jsonb.
        command.Parameters.Add("raw_json", NpgsqlDbType.Text).Value = document.GetRawText();
        // ExecuteScalarAsync returns the id produced by the returning clause, which is converted
        // to long.
        return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Overwrites status, reason, main CFOP and both link ids in a single statement. Passing null
    /// for the rule or entry id clears the stored value instead of keeping it, so a caller must
    /// pass every value it wants to keep.
    /// </summary>
    private static async Task UpdateDocumentStatusAsync(
        GestoresConnectionSettingsDto settings,
        long documentId,
        string status,
        string reason,
        string mainCfop,
        CancellationToken cancellationToken,
        long? operationRuleId = null,
        long? gestoresEntryId = null)
    {
        await ExecuteOnDocumentAsync(settings, documentId, """
            update monitor_fiscal_entry_documents
            set workflow_status = @status, reason = @reason, main_cfop = @main_cfop,
                operation_rule_id = @operation_rule_id, gestores_entry_id = @gestores_entry_id, updated_at = now()
            where id = @id;
            """, cancellationToken, command =>
        {
            command.Parameters.Add("status", NpgsqlDbType.Text).Value = status;
            command.Parameters.Add("reason", NpgsqlDbType.Text).Value = reason;
            command.Parameters.Add("main_cfop", NpgsqlDbType.Text).Value = mainCfop;
            // DBNull writes SQL NULL when no operation rule was found.
            command.Parameters.Add("operation_rule_id", NpgsqlDbType.Bigint).Value = operationRuleId.HasValue ? operationRuleId.Value : DBNull.Value;
            command.Parameters.Add("gestores_entry_id", NpgsqlDbType.Bigint).Value = gestoresEntryId.HasValue ? gestoresEntryId.Value : DBNull.Value;
        });
    }

    /// <summary>
    /// Returns the affected row count, which is 0 when the id is no longer in the queue.
    /// </summary>
    private static Task<int> DeleteDocumentFromQueueAsync(GestoresConnectionSettingsDto settings, long documentId, CancellationToken cancellationToken) =>
        ExecuteOnDocumentAsync(settings, documentId, "delete from monitor_fiscal_entry_documents where id = @id;", cancellationToken);

    /// <summary>
    /// UpsertDocumentAsync does not touch manual_released, so a release set here survives the note
    /// being downloaded again.
    /// </summary>
    private static Task<int> MarkManualReleasedAsync(GestoresConnectionSettingsDto settings, long documentId, CancellationToken cancellationToken) =>
        ExecuteOnDocumentAsync(settings, documentId, "update monitor_fiscal_entry_documents set manual_released = true, updated_at = now() where id = @id;", cancellationToken);

    /// <summary>
    /// Sets mixfiscal_status to WrittenStatus, stamps mixfiscal_status_sent_at and clears the last
    /// error. The stamp drops the row from ReadLaunchedDocumentsPendingMixFiscalStatusAsync.
    /// WrittenStatus is placed into the SQL text rather than bound as a parameter.
    /// </summary>
    private static Task<int> MarkMixFiscalStatusSentAsync(GestoresConnectionSettingsDto settings, long documentId, CancellationToken cancellationToken) =>
        ExecuteOnDocumentAsync(settings, documentId, $"update monitor_fiscal_entry_documents set mixfiscal_status = '{WrittenStatus}', mixfiscal_status_sent_at = now(), mixfiscal_status_last_error = null, updated_at = now() where id = @id;", cancellationToken);

    /// <summary>
    /// Records only the error text. mixfiscal_status_sent_at stays null, so the note still counts
    /// as pending and the next pass picks it up.
    /// </summary>
    private static Task<int> MarkMixFiscalStatusErrorAsync(GestoresConnectionSettingsDto settings, long documentId, string message, CancellationToken cancellationToken) =>
        ExecuteOnDocumentAsync(settings, documentId, "update monitor_fiscal_entry_documents set mixfiscal_status_last_error = @message, updated_at = now() where id = @id;", cancellationToken,
            command => command.Parameters.Add("message", NpgsqlDbType.Text).Value = message);

    private static async Task<int> ExecuteOnDocumentAsync(
        GestoresConnectionSettingsDto settings,
        long documentId,
        string sql,
        CancellationToken cancellationToken,
        Action<NpgsqlCommand>? addParameters = null)
    {
        await using var connection = SupportConnection(settings);
        await connection.OpenAsync(cancellationToken);
        await using var command = new NpgsqlCommand(sql, connection);
        command.Parameters.Add("id", NpgsqlDbType.Bigint).Value = documentId;
        // Parameters added by the caller sit beside @id; a statement that names no other parameter
        // passes no callback.
        addParameters?.Invoke(command);
        return await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Once MixFiscal took the ESCRITURADA status the note leaves the queue; otherwise it stays for
    /// the next sync to resend.
    /// </summary>
    private static bool ShouldRemoveFiscalEntryAfterWrittenStatus(FiscalEntryWrittenStatusNotificationResult result) =>
        result == FiscalEntryWrittenStatusNotificationResult.Sent;

    /// <summary>
    /// Finds the enabled rule for the branch and the main CFOP. Returns null when none exists,
    /// which ValidateDocumentAsync turns into WaitingOperationStatus.
    /// </summary>
    private static async Task<FiscalEntryOperationRuleDto?> FindOperationRuleAsync(
        GestoresConnectionSettingsDto settings,
        string branchId,
        string cfop,
        CancellationToken cancellationToken)
    {
        await using var connection = SupportConnection(settings);
        await connection.OpenAsync(cancellationToken);
        await using var command = new NpgsqlCommand($"""
            select {RuleColumns}
            from monitor_fiscal_entry_operation_rules
            where branch_id = @branch_id and main_cfop = @main_cfop and enabled
            limit 1;
            """, connection);
        command.Parameters.Add("branch_id", NpgsqlDbType.Varchar).Value = branchId;
        // The CFOP is passed through OnlyDigits before it is compared with main_cfop.
        command.Parameters.Add("main_cfop", NpgsqlDbType.Varchar).Value = OnlyDigits(cfop);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken) ? ReadOperationRule(reader) : null;
    }

    /// <summary>
    /// The id wins when both are given; the code alone picks the branch's operation with that code.
    /// </summary>
    private static async Task<FiscalEntryOperationOptionDto?> ResolveOperationAsync(
        GestoresConnectionSettingsDto settings,
        string branchId,
        int? operationId,
        int? operationCode,
        CancellationToken cancellationToken)
    {
        // Reads fis_tipo_operacao through the Gestores connection string, not the support
        // database. Only rows whose sit is NULL, blank or 'A' count as available.
        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Gestores(settings));
        await connection.OpenAsync(cancellationToken);
        // The id filter applies when @id_operacao is bound; otherwise the code filter applies. If
        // both are null, cod_operacao = NULL never matches, so the method returns null.
        await using var command = new NpgsqlCommand($"""
            select {OperationColumns}
            from fis_tipo_operacao
            where coalesce(nullif(trim(sit), ''), 'A') = 'A'
              and cod_filial::text = @branch_id
              and ((@id_operacao is not null and id_operacao = @id_operacao)
                or (@id_operacao is null and cod_operacao = @cod_operacao))
            limit 1;
            """, connection);
        // The branch id is trimmed and compared with cod_filial cast to text.
        command.Parameters.Add("branch_id", NpgsqlDbType.Varchar).Value = branchId.Trim();
        command.Parameters.Add("id_operacao", NpgsqlDbType.Integer).Value = operationId.HasValue ? operationId.Value : DBNull.Value;
        command.Parameters.Add("cod_operacao", NpgsqlDbType.Integer).Value = operationCode.HasValue ? operationCode.Value : DBNull.Value;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken) ? ReadOperationOption(reader) : null;
    }

    /// <summary>
    /// The supplier is the active person whose CNPJ/CPF has the same digits.
    /// </summary>
    private static async Task<long?> ResolveSupplierIdAsync(GestoresConnectionSettingsDto settings, string document, CancellationToken cancellationToken)
    {
        // Both sides are compared as digits only: the SQL strips non-digits from cnpj_cpf with
        // regexp_replace, and the parameter goes through OnlyDigits. A NULL sit counts as active.
        // When several people match, the lowest id_pessoa wins. No match returns null.
        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Gestores(settings));
        await connection.OpenAsync(cancellationToken);
        await using var command = new NpgsqlCommand("""
            select id_pessoa
            from cad_pessoa
            where regexp_replace(coalesce(cnpj_cpf, ''), '[^0-9]', '', 'g') = @document
              and coalesce(sit, 'A') = 'A'
            order by id_pessoa
            limit 1;
            """, connection);
        command.Parameters.Add("document", NpgsqlDbType.Text).Value = OnlyDigits(document);
        var value = await command.ExecuteScalarAsync(cancellationToken);
        return value is null or DBNull ? null : Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The product the item maps to, by the supplier's code or else by a barcode that names one product.
    /// </summary>
    private static async Task<PurchaseTaxProductSummary?> FindPurchaseTaxProductSummaryAsync(
        GestoresConnectionSettingsDto settings,
        string branchId,
        long supplierId,
        string supplierCode,
        string barcode,
        CancellationToken cancellationToken)
    {
        // Builds candidates from two sources and keeps the best one. Source 0 is the supplier's
        // own code link in import_produto for this branch and supplier. Source 1 is any product
        // without data_ex whose cod_barra, cbarra or eantrib equals the barcode. Sorting by
        // source, then by rank, prefers the code link and then the lowest id.
        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Gestores(settings));
        await connection.OpenAsync(cancellationToken);
        // to_jsonb(pr)->>'ci_producao' reads that field by name from the row's JSON and falls back
        // to '0' when the key is absent. This avoids naming the column directly.
        await using var command = new NpgsqlCommand("""
            select cod_produto, desc_produto, producao
            from (
                select pr.cod_produto::text as cod_produto, coalesce(pr.desc_produto, '') as desc_produto,
                       coalesce(to_jsonb(pr)->>'ci_producao', '0') = '1' as producao, 0 as source, ip.id_imp_prod as rank
                from import_produto ip
                join est_produto pr on pr.id_produto = ip.id_produto
                where @supplier_code <> ''
                  and ip.cod_filial::text = @branch_id
                  and ip.id_pessoa = @supplier_id
                  and ip.codfornecedor = @supplier_code
                  and coalesce(ip.sit, 'A') = 'A'
                union all
                select pr.cod_produto::text, coalesce(pr.desc_produto, ''),
                       coalesce(to_jsonb(pr)->>'ci_producao', '0') = '1', 1, pr.id_produto
                from est_produto pr
                where @barcode <> ''
                  and @barcode in (pr.cod_barra, pr.cbarra, pr.eantrib)
                  and pr.data_ex is null
            ) candidates
            order by source, rank
            limit 1;
            """, connection);
        command.Parameters.Add("branch_id", NpgsqlDbType.Text).Value = branchId;
        command.Parameters.Add("supplier_id", NpgsqlDbType.Bigint).Value = supplierId;
        // Both values are trimmed, so the SQL <> '' guards treat whitespace-only input as empty
        // and switch off that half of the union.
        command.Parameters.Add("supplier_code", NpgsqlDbType.Text).Value = supplierCode.Trim();
        command.Parameters.Add("barcode", NpgsqlDbType.Text).Value = barcode.Trim();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // No row from either source returns null.
        return await reader.ReadAsync(cancellationToken)
            ? new PurchaseTaxProductSummary(reader.GetString(0), reader.GetString(1), reader.GetBoolean(2))
            : null;
    }

    /// <summary>
    /// SPED item type 09 is a service: it carries no stock, so the product checks skip it.
    /// </summary>
    private static Task<bool> IsImportedServiceItemAsync(GestoresConnectionSettingsDto settings, JsonElement item, CancellationToken cancellationToken) =>
        Task.FromResult(OnlyDigits(item.GetStringOrDefault("TIPO_ITEM", "")) == "09");

    /// <summary>
    /// Case-insensitive substring test: " Marketplace " and "consignado" both match, while null or
    /// empty input does not.
    /// </summary>
    private static bool IsMarketplaceConsignmentItemType(string? itemType)
    {
        var normalized = (itemType ?? string.Empty).Trim().ToUpperInvariant();
        return normalized.Contains("MARKETPLACE", StringComparison.Ordinal) || normalized.Contains("CONSIGN", StringComparison.Ordinal);
    }

    /// <summary>
    /// For example, ("123", "Arroz") gives "123 - Arroz".
    /// </summary>
    private static string FormatProductReference(string productCode, string description) => $"{productCode} - {description}";

    /// <summary>
    /// Builds one blocker sentence. A blank item number gives the label "Item". The text in
    /// parentheses is the first non-blank of description, supplier code and barcode. For example,
    /// ("3", "A1", "", "", "sem regra") gives "Item 3 (A1): sem regra".
    /// </summary>
    private static string FormatSpecialFlowBlocker(string itemNumber, string supplierCode, string barcode, string description, string detail)
    {
        var itemLabel = string.IsNullOrWhiteSpace(itemNumber) ? "Item" : $"Item {itemNumber}";
        return $"{itemLabel} ({FirstNotBlank(description, supplierCode, barcode)}): {detail}";
    }

    /// <summary>
    /// Checks a stored note and records where it stands: already in Gestores, rejected, waiting for a
    /// CFOP/operation rule, a product link or a product ICMS rule, or ready to launch.
    /// </summary>
    private async Task<FiscalEntryDocumentDto> ValidateDocumentAsync(IntegrationSettingsDto settings, long documentId, CancellationToken cancellationToken)
    {
        var gestores = settings.Gestores;
        // Throws InvalidOperationException when the id is not queued, before any lookup is made.
        var stored = await ReadStoredDocumentAsync(gestores, documentId, cancellationToken);
        var raw = stored.RawJson;
        var fiscalDocument = raw.GetPropertyOrDefault("DocumentoFiscal");
        var items = raw.GetPropertyOrDefault("Itens");
        // If Itens is not an array, the note gets an empty item list, which ResolveWorkflowAsync
        // rejects.
        var itemArray = items.ValueKind == JsonValueKind.Array ? items.EnumerateArray().ToArray() : Array.Empty<JsonElement>();
        var mainCfop = FirstItemText(items, "CFOP");
        // The supplier document comes from Emitente.CNPJ_CPF. A blank value skips
        // ResolveSupplierIdAsync and leaves supplierId null.
        var supplierCnpj = OnlyDigits(raw.GetPropertyOrDefault("Emitente").GetStringOrDefault("CNPJ_CPF", ""));
        var supplierId = string.IsNullOrWhiteSpace(supplierCnpj) ? null : await ResolveSupplierIdAsync(gestores, supplierCnpj, cancellationToken);
        // Here CHV_NFE from the payload takes priority over the stored key, the opposite of the
        // order UpsertDocumentAsync uses.
        var accessKey = NormalizeFiscalAccessKey(FirstNotBlank(fiscalDocument.GetStringOrDefault("CHV_NFE", ""), stored.AccessKey));
        // Without a supplier, only the access key can locate an existing entry. With a supplier,
        // the number, model and series are also passed to FindExistingEntryAsync.
        var existingEntryId = supplierId is null
            ? await FindExistingEntryByAccessKeyAsync(gestores, accessKey, cancellationToken)
            : await FindExistingEntryAsync(
                gestores,
                supplierId.Value,
                accessKey,
                fiscalDocument.GetStringOrDefault("NUM_DOC", ""),
                fiscalDocument.GetStringOrDefault("COD_MOD", ""),
                fiscalDocument.GetStringOrDefault("SER", ""),
                cancellationToken);
        // A blank main CFOP skips the rule lookup and leaves rule null.
        var rule = string.IsNullOrWhiteSpace(mainCfop) ? null : await FindOperationRuleAsync(gestores, stored.BranchId, mainCfop, cancellationToken);
        var blockedCfops = CfopsBlockedForFiscalEntry(items);

        // The status is computed first, then written together with the rule id and any existing
        // entry id, then reread. The rule id is stored even when the note is rejected for a later
        // reason.
        var (status, reason) = await ResolveWorkflowAsync();
        await UpdateDocumentStatusAsync(gestores, documentId, status, reason, mainCfop, cancellationToken, rule?.Id, existingEntryId);
        // Rereading returns the row as stored, including attempts, manual release and the new
        // updated_at.
        return await ReadDocumentAsync(gestores, documentId, cancellationToken);

        // The checks run in a fixed order and the first one that fails decides the status. An
        // existing entry is checked first, so a note already in Gestores is never rejected here
        // for CFOP, item or supplier reasons. The operation link must exist before entry CFOPs,
        // seg_tabela rows, products, item support and tax rules are checked.
        async Task<(string Status, string Reason)> ResolveWorkflowAsync()
        {
            if (existingEntryId is not null)
            {
                return (AlreadyRegisteredStatus, $"Nota fiscal ja existe no Gestores. ID da entrada: {existingEntryId}.");
            }

            // Blocked CFOPs are checked before items and supplier, so their message is reported
            // even when other data is also missing.
            if (blockedCfops.Count > 0)
            {
                return (RejectedStatus, BuildFiscalEntryCfopBlockedMessage(blockedCfops));
            }

            if (itemArray.Length == 0)
            {
                return (RejectedStatus, "JSON da MixFiscal nao trouxe itens da nota.");
            }

            if (supplierId is null)
            {
                return (RejectedStatus, "Fornecedor do emitente nao encontrado no Gestores.");
            }

            // A missing rule and a rule without GestoresOperationId both lead to the same waiting
            // status.
            if (rule?.GestoresOperationId is null)
            {
                return (WaitingOperationStatus, $"CFOP {mainCfop} sem vinculo com operacao do Gestores na filial {stored.BranchId}. Cadastre o vinculo CFOP/operacao e revalide.");
            }

            // An InvalidOperationException from ResolveItemEntryCfopsAsync becomes
            // WaitingOperationStatus, with its message as the reason. Other exception types escape
            // ValidateDocumentAsync, and then no status is written.
            IReadOnlyDictionary<string, string> itemEntryCfops;
            try
            {
                itemEntryCfops = await ResolveItemEntryCfopsAsync(gestores, stored.BranchId, itemArray, cancellationToken);
            }
            catch (InvalidOperationException ex)
            {
                return (WaitingOperationStatus, ex.Message);
            }

            // Any missing seg_tabela rows reject the note, and the reason lists them separated by
            // commas.
            var missingSequences = await MissingSegTabelaRowsAsync(gestores, stored.BranchId, cancellationToken);
            if (missingSequences.Count > 0)
            {
                return (RejectedStatus, $"Falta linha de seg_tabela na filial {stored.BranchId} para: {string.Join(", ", missingSequences)}.");
            }

            // Product blockers are joined with spaces into a single reason, and the note waits for
            // product links.
            var productBlockers = await ValidateProductsAsync(gestores, stored.BranchId, supplierId.Value, items, cancellationToken);
            if (productBlockers.Count > 0)
            {
                return (WaitingProductStatus, string.Join(" ", productBlockers));
            }

            // Unsupported items are checked only after every product link is resolved.
            var unsupported = await ValidateSupportedItemsAsync(itemArray, gestores, stored.BranchId, supplierId.Value, cancellationToken);
            if (unsupported.Count > 0)
            {
                return (RejectedStatus, string.Join(" ", unsupported));
            }

            // Tax-rule checks run only when ShouldUseProductTaxRule accepts this rule and
            // supplier. They reuse the entry CFOPs resolved per item above.
            if (ShouldUseProductTaxRule(rule, supplierCnpj))
            {
                var taxBlockers = await ValidateProductPurchaseTaxRulesAsync(gestores, stored.BranchId, supplierId.Value, itemArray, itemEntryCfops, cancellationToken);
                if (taxBlockers.Count > 0)
                {
                    return (WaitingTaxRuleStatus, string.Join(" ", taxBlockers));
                }
            }

            // Reached only when every earlier check passed.
            return (ReadyStatus, "Nota fiscal pronta para lancamento no Gestores.");
        }
    }

    /// <summary>
    /// Fetches one page of classified keys from the remote API.
    /// </summary>
    private async Task<IReadOnlyList<FiscalEntryKeyDto>> ReadClassifiedKeysAsync(
        FiscalEntrySettingsDto settings,
        string token,
        int page,
        int limit,
        CancellationToken cancellationToken)
    {
        var body = await GetMixFiscalJsonAsync(FiscalEntryMixFiscalUris.ClassifiedKeys(settings, page, limit), token, cancellationToken);
        // The body may be a bare array or an object with a data array. Anything else gives an
        // empty list below.
        var rows = body.ValueKind == JsonValueKind.Array ? body : body.GetPropertyOrDefault("data");
        return rows.ValueKind != JsonValueKind.Array
            ? Array.Empty<FiscalEntryKeyDto>()
            : rows.EnumerateArray()
                .Select(row => new FiscalEntryKeyDto(
                    row.GetStringOrDefault("cnpj_empresa", ""),
                    row.GetStringOrDefault("chave_acesso", ""),
                    FirstNotBlank(row.GetStringOrDefault("status", ""), ClassifiedStatus)))
                .ToArray();
    }

    /// <summary>
    /// Fetches one note's JSON from the remote API by its normalized access key. This overload
    /// takes FiscalEntrySettingsDto and returns the payload, while the database overload above
    /// returns the queue row.
    /// </summary>
    private Task<JsonElement> ReadDocumentAsync(FiscalEntrySettingsDto settings, string token, string accessKey, CancellationToken cancellationToken) =>
        GetMixFiscalJsonAsync(FiscalEntryMixFiscalUris.Document(settings, NormalizeFiscalAccessKey(accessKey)), token, cancellationToken);

    private async Task<JsonElement> GetMixFiscalJsonAsync(Uri uri, string token, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        // The token goes in the X-API-Key header, trimmed and added without header validation.
        request.Headers.TryAddWithoutValidation("X-API-Key", token.Trim());
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        // A non-success status throws HttpRequestException carrying the status code and the body
        // cut through Shorten with an 800 limit. The body is read first so it can go into that
        // message.
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"MixFiscal recusou {uri.AbsolutePath}: {Shorten(body, 800)}", null, response.StatusCode);
        }

        // A successful body is parsed as JSON; text that is not valid JSON makes JsonSerializer
        // throw JsonException.
        return JsonSerializer.Deserialize<JsonElement>(body);
    }

    /// <summary>
    /// Logs an outgoing call as a "processing" communication event tagged with the branch. When a
    /// payload is given, it is appended after Shorten with a 4000 limit.
    /// </summary>
    private Task LogMixFiscalRequestAsync(
        GestoresConnectionSettingsDto settings,
        BranchIntegrationSettingsDto branch,
        string title,
        HttpMethod method,
        Uri uri,
        string? payload,
        CancellationToken cancellationToken) =>
        _communicationEvents.LogAsync(
            settings,
            new CommunicationEventCreateDto(
                "MixFiscal Escrituracao",
                "Monitor -> MixFiscal",
                "processing",
                title,
                payload is null ? $"{method} {uri}" : $"{method} {uri} {Shorten(payload, 4000)}",
                branch.BranchId,
                branch.BranchName),
            cancellationToken);

    /// <summary>
    /// Logs a manual launch step towards Gestores, under the same event source, with the caller's
    /// status, title and message.
    /// </summary>
    private Task LogManualLaunchAsync(
        IntegrationSettingsDto settings,
        BranchIntegrationSettingsDto branch,
        string status,
        string title,
        string message,
        CancellationToken cancellationToken) =>
        _communicationEvents.LogAsync(
            settings.Gestores,
            new CommunicationEventCreateDto("MixFiscal Escrituracao", "Monitor -> Gestores", status, title, message, branch.BranchId, branch.BranchName),
            cancellationToken);
}
