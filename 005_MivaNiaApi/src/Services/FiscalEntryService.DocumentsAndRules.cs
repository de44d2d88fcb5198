/*
 * Stores and reads the fiscal entry monitor's data across two PostgreSQL databases. A support
 * database, opened as "MonitorFiscal", holds the queued entry documents and the CFOP-to-operation
 * rules. The Gestores database holds products, supplier links, operation types and entry notes.
 * The private link helpers run on a connection and transaction the caller passes in, and each one
 * updates first: only when no row matches does it reserve a code through ReserveGestoresCodeAsync
 * and insert. Most public methods open their own connection and map rows through shared readers
 * such as ReadOperationRule, and a rule is validated against Gestores before it is saved.
 */
using System.Data;
using System.Data.Common;
using System.Net.Http.Headers;
using System.Text.Json;
using Dapper;
using MivaNia.Api.Models;
using Npgsql;
using NpgsqlTypes;

namespace MivaNia.Api.Services;

/// <summary>
/// Monitor de notas de entrada gerenciado pelo Mix Fiscal (Gestores.MonitorFiscal).
/// </summary>
public sealed partial class FiscalEntryService : IFiscalEntryService
{
    /// <summary>
    /// Links a supplier's item code to an internal product, with a fraction and fraction type, in
    /// import_produto. The update matches on branch, supplier and supplier code, sets the row
    /// active, clears the exclusion stamps and writes the alteration stamps as 'MONITOR', so a
    /// deleted link comes back to life instead of being duplicated. The caller's transaction covers
    /// the update, the code reservation and the insert.
    /// </summary>
    private static async Task UpsertImportProductLinkAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        int branchId,
        long supplierId,
        string supplierCode,
        long productId,
        decimal fraction,
        string fractionType,
        CancellationToken cancellationToken)
    {
        await using var update = new NpgsqlCommand(
            """
            update import_produto
            set id_produto = @product_id,
                fracao = @fraction,
                tipo_fracao = @fraction_type,
                sit = 'A',
                data_ex = null,
                hora_ex = null,
                use_ex = null,
                data_al = current_date,
                hora_al = localtime(0),
                use_al = 'MONITOR'
            where cod_filial = @branch_id
              and id_pessoa = @supplier_id
              and codfornecedor = @supplier_code;
            """,
            connection,
            transaction);
        update.Parameters.Add("branch_id", NpgsqlDbType.Integer).Value = branchId;
        update.Parameters.Add("supplier_id", NpgsqlDbType.Bigint).Value = supplierId;
        update.Parameters.Add("supplier_code", NpgsqlDbType.Varchar).Value = supplierCode;
        // productId arrives as long but the column parameter is Integer, so a value outside the
        // int range makes Convert.ToInt32 throw OverflowException before any SQL runs.
        update.Parameters.Add("product_id", NpgsqlDbType.Integer).Value = Convert.ToInt32(productId, System.Globalization.CultureInfo.InvariantCulture);
        update.Parameters.Add("fraction", NpgsqlDbType.Numeric).Value = fraction;
        update.Parameters.Add("fraction_type", NpgsqlDbType.Varchar).Value = fractionType;

        // Any affected row counts as a hit. If several rows share the same branch, supplier and
        // code, all of them are updated and nothing is inserted.
        if (await update.ExecuteNonQueryAsync(cancellationToken) > 0)
        {
            return;
        }

        // The code is reserved only on a miss, so updating an existing link never uses up a
        // number.
        var importLinkCode = await ReserveGestoresCodeAsync(connection, transaction, branchId, "import_produto", cancellationToken);
        await using var insert = new NpgsqlCommand(
            """
            insert into import_produto (
                id_imp_prod, cod_imp_prod, cod_filial, id_pessoa, id_produto,
                codfornecedor, sistema, sit, data_in, hora_in, use_in, fracao,
                tipo_fracao
            ) values (
                @id_imp_prod, @cod_imp_prod, @branch_id, @supplier_id, @product_id,
                @supplier_code, 'F', 'A', current_date, localtime(0), 'MONITOR', @fraction,
                @fraction_type
            );
            """,
            connection,
            transaction);
        // The row id puts the branch in front of the reserved code: branch 3 with code 42 gives
        // 300042.
        insert.Parameters.Add("id_imp_prod", NpgsqlDbType.Integer).Value = branchId * 100_000 + importLinkCode;
        insert.Parameters.Add("cod_imp_prod", NpgsqlDbType.Integer).Value = importLinkCode;
        insert.Parameters.Add("branch_id", NpgsqlDbType.Integer).Value = branchId;
        insert.Parameters.Add("supplier_id", NpgsqlDbType.Bigint).Value = supplierId;
        insert.Parameters.Add("product_id", NpgsqlDbType.Integer).Value = Convert.ToInt32(productId, System.Globalization.CultureInfo.InvariantCulture);
        insert.Parameters.Add("supplier_code", NpgsqlDbType.Varchar).Value = supplierCode;
        insert.Parameters.Add("fraction", NpgsqlDbType.Numeric).Value = fraction;
        insert.Parameters.Add("fraction_type", NpgsqlDbType.Varchar).Value = fractionType;
        await insert.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Makes sure a supplier-product row exists in est_fornecedor for a purchase. On an existing
    /// row, the coalesce calls fill only empty columns and never overwrite recorded values. For
    /// nota_fiscal and origem_mxf_fiscal, a blank or whitespace value also counts as empty. Only
    /// when no row matches branch, supplier and product is a new row inserted, dated current_date.
    /// </summary>
    private static async Task EnsureSupplierProductLinkAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        int branchId,
        long supplierId,
        long productId,
        SupplierProductPurchaseContext purchase,
        CancellationToken cancellationToken)
    {
        await using var update = new NpgsqlCommand(
            """
            update est_fornecedor
            set valor_unitario = coalesce(valor_unitario, @unit_value),
                ultima_compra = coalesce(ultima_compra, @last_purchase),
                quantidade = coalesce(quantidade, @quantity),
                nota_fiscal = coalesce(nullif(trim(nota_fiscal), ''), @invoice_number),
                origem_mxf_fiscal = coalesce(nullif(trim(origem_mxf_fiscal), ''), @origin)
            where cod_filial = @branch_id
              and id_pessoa = @supplier_id
              and id_produto = @product_id;
            """,
            connection,
            transaction);
        // The same parameter set serves both commands, because the update and the insert reference
        // the same eight names.
        AddSupplierProductLinkParameters(update, branchId, supplierId, productId, purchase);

        if (await update.ExecuteNonQueryAsync(cancellationToken) > 0)
        {
            return;
        }

        var supplierProductCode = await ReserveGestoresCodeAsync(connection, transaction, branchId, "est_fornecedor", cancellationToken);
        await using var insert = new NpgsqlCommand(
            """
            insert into est_fornecedor (
                id_estfornecedor, id_produto, cod_filial, id_pessoa,
                cod_estfornecedor, valor_unitario, data, ultima_compra,
                quantidade, origem_mxf_fiscal, nota_fiscal
            ) values (
                @id_estfornecedor, @product_id, @branch_id, @supplier_id,
                @cod_estfornecedor, @unit_value, current_date, @last_purchase,
                @quantity, @origin, @invoice_number
            );
            """,
            connection,
            transaction);
        // The id is built as in the import link: branch 7 with code 15 gives 700015.
        insert.Parameters.Add("id_estfornecedor", NpgsqlDbType.Integer).Value = branchId * 100_000 + supplierProductCode;
        insert.Parameters.Add("cod_estfornecedor", NpgsqlDbType.Integer).Value = supplierProductCode;
        AddSupplierProductLinkParameters(insert, branchId, supplierId, productId, purchase);
        await insert.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Adds the eight parameters shared by the est_fornecedor update and insert. It converts
    /// productId to int like the other helpers and copies the purchase values unchanged.
    /// </summary>
    private static void AddSupplierProductLinkParameters(
        NpgsqlCommand command,
        int branchId,
        long supplierId,
        long productId,
        SupplierProductPurchaseContext purchase)
    {
        command.Parameters.Add("product_id", NpgsqlDbType.Integer).Value = Convert.ToInt32(productId, System.Globalization.CultureInfo.InvariantCulture);
        command.Parameters.Add("branch_id", NpgsqlDbType.Integer).Value = branchId;
        command.Parameters.Add("supplier_id", NpgsqlDbType.Bigint).Value = supplierId;
        command.Parameters.Add("unit_value", NpgsqlDbType.Numeric).Value = purchase.UnitValue;
        command.Parameters.Add("last_purchase", NpgsqlDbType.Date).Value = purchase.LastPurchase;
        command.Parameters.Add("quantity", NpgsqlDbType.Numeric).Value = purchase.Quantity;
        command.Parameters.Add("origin", NpgsqlDbType.Varchar).Value = purchase.Origin;
        command.Parameters.Add("invoice_number", NpgsqlDbType.Varchar).Value = purchase.InvoiceNumber;
    }

    /// <summary>
    /// Finds the product linked to a supplier's item code, with its fraction settings. The link
    /// must be active, and the product must be active, not flagged inactive ('S', '1' or 'T') and
    /// not excluded. A null or zero fraction reads as 1, and a blank type reads as 'M'. When
    /// several links match, the one with the lowest id_imp_prod wins. The method returns null when
    /// there is no match.
    /// </summary>
    private static async Task<SupplierFractionLink?> ReadSupplierFractionItemAsync(
        NpgsqlConnection connection,
        int branchId,
        long supplierId,
        string supplierCode,
        CancellationToken cancellationToken)
    {
        await using var command = new NpgsqlCommand(
            """
            select
                ip.id_produto,
                pr.cod_produto,
                coalesce(pr.desc_produto, ''),
                coalesce(nullif(ip.fracao, 0), 1),
                coalesce(nullif(trim(ip.tipo_fracao), ''), 'M')
            from import_produto ip
            join est_produto pr on pr.id_produto = ip.id_produto
            where ip.cod_filial = @branch_id
              and ip.id_pessoa = @supplier_id
              and ip.codfornecedor = @supplier_code
              and coalesce(ip.sit, 'A') = 'A'
              and coalesce(pr.sit, 'A') = 'A'
              and coalesce(pr.inativo, 'N') not in ('S', '1', 'T')
              and pr.data_ex is null
            order by ip.id_imp_prod
            limit 1;
            """,
            connection);
        command.Parameters.Add("branch_id", NpgsqlDbType.Integer).Value = branchId;
        command.Parameters.Add("supplier_id", NpgsqlDbType.Bigint).Value = supplierId;
        command.Parameters.Add("supplier_code", NpgsqlDbType.Varchar).Value = supplierCode;

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // No row means no usable link, which callers receive as null and not as an exception.
        if (!await reader.ReadAsync(cancellationToken))
        {
            return null;
        }

        // The columns are read by position, so this order must follow the select list: product id,
        // product code, description, fraction and fraction type.
        return new SupplierFractionLink(
            reader.GetInt32(0),
            reader.GetInt32(1),
            reader.GetString(2),
            reader.GetDecimal(3),
            reader.GetString(4));
    }

    /// <summary>
    /// Reports whether any entry in the document's Itens array has a COD_ITEM equal to
    /// supplierCode, ignoring case, so "ab12" matches "AB12". When Itens is not an array, the
    /// result is false.
    /// </summary>
    private static bool DocumentContainsSupplierCode(JsonElement document, string supplierCode)
    {
        var items = document.GetPropertyOrDefault("Itens");
        return items.ValueKind == JsonValueKind.Array
            && items.EnumerateArray().Any(item => string.Equals(
                item.GetStringOrDefault("COD_ITEM", ""),
                supplierCode,
                StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Rejects zero or negative fractions and rounds the rest to four decimal places, with halves
    /// rounded away from zero: 2.50005 becomes 2.5001.
    /// </summary>
    private static decimal NormalizeSupplierFraction(decimal fraction)
    {
        if (fraction <= 0)
        {
            throw new InvalidOperationException("Informe uma fracao maior que zero.");
        }

        return decimal.Round(fraction, 4, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Trims and upper-cases the type so that " d " becomes "D". A null or blank input falls back
    /// to "M". Any value other than M (multiply) or D (divide) throws.
    /// </summary>
    private static string NormalizeSupplierFractionType(string? fractionType)
    {
        var normalized = FirstNotBlank(fractionType, "M").Trim().ToUpperInvariant();
        return normalized is "M" or "D"
            ? normalized
            : throw new InvalidOperationException("Tipo de fracao invalido. Use M para multiplicar ou D para dividir.");
    }

    /// <summary>
    /// Lists queued entry documents from the support database, newest update first. The supplier
    /// CNPJ and name come from the raw_json Emitente object; several key spellings are tried in
    /// order, the first non-null one is used, and '' is the fallback.
    /// </summary>
    public async Task<IReadOnlyList<FiscalEntryDocumentDto>> GetDocumentsAsync(
        GestoresConnectionSettingsDto settings,
        string? status,
        int limit,
        CancellationToken cancellationToken)
    {
        const string sql = """
            select id, branch_id, branch_name, company_cnpj, access_key, mixfiscal_status,
                   workflow_status, coalesce(reason, ''), coalesce(main_cfop, ''),
                   coalesce(model, ''), coalesce(series, ''), coalesce(number, ''),
                   issue_date, total_value, operation_rule_id, gestores_entry_id,
                   attempts, manual_released, updated_at,
                   coalesce(raw_json->'Emitente'->>'CNPJ_CPF', raw_json->'Emitente'->>'cnpj_cpf', raw_json->'Emitente'->>'CNPJ', raw_json->'Emitente'->>'cnpj', '') as supplier_cnpj,
                   coalesce(raw_json->'Emitente'->>'X_NOME', raw_json->'Emitente'->>'xNome', raw_json->'Emitente'->>'RAZAO_SOCIAL', raw_json->'Emitente'->>'razao_social', raw_json->'Emitente'->>'nome', '') as supplier_name
            from monitor_fiscal_entry_documents
            where (@status is null or workflow_status = @status)
            order by updated_at desc
            limit @limit;
            """;

        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Support(settings, "MonitorFiscal", 120));
        await connection.OpenAsync(cancellationToken);
        await using var command = new NpgsqlCommand(sql, connection);
        // A null or blank status is sent as DBNull, so the "@status is null" branch turns off the
        // workflow filter and every status is returned.
        command.Parameters.Add("status", NpgsqlDbType.Varchar).Value = string.IsNullOrWhiteSpace(status) ? DBNull.Value : status;
        // The row limit is clamped to 1..500, so 0 becomes 1 and 2000 becomes 500.
        command.Parameters.Add("limit", NpgsqlDbType.Integer).Value = Math.Clamp(limit, 1, 500);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var documents = new List<FiscalEntryDocumentDto>();
        while (await reader.ReadAsync(cancellationToken))
        {
            documents.Add(ReadDocumentQueueItem(reader));
        }

        return documents;
    }

    /// <summary>
    /// Counts today's entry notes in Gestores that the monitor created (use_in 'MONITOR'), leaving
    /// out rows with sit 'E'. A null sit counts as not excluded.
    /// </summary>
    public async Task<FiscalEntrySummaryDto> GetSummaryAsync(
        GestoresConnectionSettingsDto settings,
        CancellationToken cancellationToken)
    {
        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Gestores(settings));
        await connection.OpenAsync(cancellationToken);
        await using var command = new NpgsqlCommand(
            """
            select count(*)
            from mv_nota_entrada
            where coalesce(sit, 'A') <> 'E'
              and coalesce(use_in, '') = 'MONITOR'
              and data_in = current_date;
            """,
            connection);
        // count(*) comes back as bigint, and Convert.ToInt32 turns it into the int the summary
        // holds. A null scalar becomes 0.
        var importedToday = Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken) ?? 0);
        return new FiscalEntrySummaryDto(importedToday);
    }

    /// <summary>
    /// Lists CFOP-to-operation rules from the support database, optionally for a single branch,
    /// ordered by branch and then CFOP. A null or empty tax_rule_mode reads as 'xml'.
    /// </summary>
    public async Task<IReadOnlyList<FiscalEntryOperationRuleDto>> GetOperationRulesAsync(
        GestoresConnectionSettingsDto settings,
        string? branchId,
        CancellationToken cancellationToken)
    {
        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Support(settings, "MonitorFiscal", 120));
        await connection.OpenAsync(cancellationToken);
        await using var command = new NpgsqlCommand(
            """
            select id, branch_id, main_cfop, coalesce(entry_cfop, '') as entry_cfop,
                   gestores_operation_id, gestores_operation_code,
                   operation_description,
                   coalesce(nullif(tax_rule_mode, ''), 'xml') as tax_rule_mode,
                   coalesce(product_rule_supplier_documents, '') as product_rule_supplier_documents,
                   enabled, updated_at
            from monitor_fiscal_entry_operation_rules
            where (@branch_id is null or branch_id = @branch_id)
            order by branch_id, main_cfop;
            """,
            connection);
        // Unlike the operation options query, this branch filter is not trimmed, so " 3" does not
        // match a rule stored as "3".
        command.Parameters.Add("branch_id", NpgsqlDbType.Varchar).Value = string.IsNullOrWhiteSpace(branchId) ? DBNull.Value : branchId;

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var rules = new List<FiscalEntryOperationRuleDto>();
        while (await reader.ReadAsync(cancellationToken))
        {
            rules.Add(ReadOperationRule(reader));
        }

        return rules;
    }

    /// <summary>
    /// Lists active Gestores operation types, where a blank sit counts as active. The branch is
    /// compared as text against the trimmed input. A blank description becomes "Operacao " plus the
    /// code, for example "Operacao 12". At most 1000 rows are returned.
    /// </summary>
    public async Task<IReadOnlyList<FiscalEntryOperationOptionDto>> GetOperationOptionsAsync(
        GestoresConnectionSettingsDto settings,
        string? branchId,
        CancellationToken cancellationToken)
    {
        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Gestores(settings));
        await connection.OpenAsync(cancellationToken);
        await using var command = new NpgsqlCommand(
            """
            select cod_filial::text,
                   id_operacao,
                   cod_operacao,
                   coalesce(nullif(trim(desc_operacao), ''), 'Operacao ' || cod_operacao::text) as desc_operacao,
                   coalesce(nullif(trim(tipo), ''), '') as tipo
            from fis_tipo_operacao
            where coalesce(nullif(trim(sit), ''), 'A') = 'A'
              and (@branch_id is null or cod_filial::text = @branch_id)
            order by cod_filial, cod_operacao, desc_operacao
            limit 1000;
            """,
            connection);
        command.Parameters.Add("branch_id", NpgsqlDbType.Varchar).Value = string.IsNullOrWhiteSpace(branchId) ? DBNull.Value : branchId.Trim();

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var operations = new List<FiscalEntryOperationOptionDto>();
        while (await reader.ReadAsync(cancellationToken))
        {
            operations.Add(ReadOperationOption(reader));
        }

        return operations;
    }

    /// <summary>
    /// Saves a CFOP-to-operation rule for a branch, keyed by branch and received CFOP. It checks
    /// the required fields, normalizes the tax mode and the supplier document list, and confirms
    /// the operation is active in Gestores. It then inserts the rule, or on a key conflict updates
    /// it in place, and returns the stored row.
    /// </summary>
    public async Task<FiscalEntryOperationRuleDto> UpsertOperationRuleAsync(
        GestoresConnectionSettingsDto settings,
        FiscalEntryOperationRuleUpsertDto rule,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(rule.BranchId))
        {
            throw new InvalidOperationException("Informe a filial da regra.");
        }

        if (string.IsNullOrWhiteSpace(rule.MainCfop))
        {
            throw new InvalidOperationException("Informe o CFOP recebido da regra.");
        }

        if (string.IsNullOrWhiteSpace(rule.EntryCfop))
        {
            throw new InvalidOperationException("Informe o CFOP de entrada que sera gravado no Gestores.");
        }

        // Either the operation id or the operation code is enough; ResolveOperationAsync is given
        // both.
        if (!rule.GestoresOperationId.HasValue && !rule.GestoresOperationCode.HasValue)
        {
            throw new InvalidOperationException("Escolha uma operacao ativa do Gestores.");
        }

        var taxRuleMode = NormalizeTaxRuleMode(rule.TaxRuleMode);
        var productRuleSupplierDocuments = NormalizeSupplierDocumentList(rule.ProductRuleSupplierDocuments);
        // In the product-suppliers tax mode, at least one supplier document is required after
        // normalization. An input that normalizes to blank is rejected here.
        if (taxRuleMode == TaxRuleModeProductSuppliers && string.IsNullOrWhiteSpace(productRuleSupplierDocuments))
        {
            throw new InvalidOperationException("Informe ao menos um CNPJ/CPF de fornecedor para usar a regra tributaria do produto.");
        }

        // The Gestores lookup runs on its own connection before the support write. The two steps
        // do not share a transaction.
        var operation = await ResolveOperationAsync(
            settings,
            rule.BranchId,
            rule.GestoresOperationId,
            rule.GestoresOperationCode,
            cancellationToken);
        if (operation is null)
        {
            throw new InvalidOperationException("A operacao escolhida nao esta ativa para esta filial no Gestores.");
        }

        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Support(settings, "MonitorFiscal", 120));
        await connection.OpenAsync(cancellationToken);
        await using var command = new NpgsqlCommand(
            """
            insert into monitor_fiscal_entry_operation_rules (
                branch_id,
                main_cfop,
                entry_cfop,
                gestores_operation_id,
                gestores_operation_code,
                operation_description,
                tax_rule_mode,
                product_rule_supplier_documents,
                enabled,
                updated_at
            )
            values (
                @branch_id,
                @main_cfop,
                @entry_cfop,
                @gestores_operation_id,
                @gestores_operation_code,
                @operation_description,
                @tax_rule_mode,
                @product_rule_supplier_documents,
                @enabled,
                now()
            )
            on conflict (branch_id, main_cfop) do update
            set entry_cfop = excluded.entry_cfop,
                gestores_operation_id = excluded.gestores_operation_id,
                gestores_operation_code = excluded.gestores_operation_code,
                operation_description = excluded.operation_description,
                tax_rule_mode = excluded.tax_rule_mode,
                product_rule_supplier_documents = excluded.product_rule_supplier_documents,
                enabled = excluded.enabled,
                updated_at = now()
            returning id, branch_id, main_cfop, coalesce(entry_cfop, '') as entry_cfop,
                      gestores_operation_id, gestores_operation_code,
                      operation_description,
                      coalesce(nullif(tax_rule_mode, ''), 'xml') as tax_rule_mode,
                      coalesce(product_rule_supplier_documents, '') as product_rule_supplier_documents,
                      enabled, updated_at;
            """,
            connection);
        // The branch is trimmed before it becomes part of the conflict key, so " 3 " and "3"
        // update the same rule.
        command.Parameters.Add("branch_id", NpgsqlDbType.Varchar).Value = rule.BranchId.Trim();
        command.Parameters.Add("main_cfop", NpgsqlDbType.Varchar).Value = OnlyDigits(rule.MainCfop);
        command.Parameters.Add("entry_cfop", NpgsqlDbType.Varchar).Value = OnlyDigits(rule.EntryCfop);
        // The id, code and description written come from the resolved operation, not from the
        // request, so the saved rule matches what Gestores holds.
        command.Parameters.Add("gestores_operation_id", NpgsqlDbType.Integer).Value = operation.Id;
        command.Parameters.Add("gestores_operation_code", NpgsqlDbType.Integer).Value = operation.Code;
        command.Parameters.Add("operation_description", NpgsqlDbType.Varchar).Value = operation.Description;
        command.Parameters.Add("tax_rule_mode", NpgsqlDbType.Varchar).Value = taxRuleMode;
        command.Parameters.Add("product_rule_supplier_documents", NpgsqlDbType.Varchar).Value = productRuleSupplierDocuments;
        command.Parameters.Add("enabled", NpgsqlDbType.Boolean).Value = rule.Enabled;

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // The returning clause yields a row on both insert and update. This guard only turns an
        // empty result into a readable error.
        if (!await reader.ReadAsync(cancellationToken))
        {
            throw new InvalidOperationException("Nao foi possivel gravar o vinculo CFOP/operacao.");
        }

        return ReadOperationRule(reader);
    }

    /// <summary>
    /// Deletes a rule by id. If no row was removed, it throws, so a missing or already deleted id
    /// is reported to the caller.
    /// </summary>
    public async Task DeleteOperationRuleAsync(
        GestoresConnectionSettingsDto settings,
        long ruleId,
        CancellationToken cancellationToken)
    {
        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Support(settings, "MonitorFiscal", 120));
        await connection.OpenAsync(cancellationToken);
        await using var command = new NpgsqlCommand(
            "delete from monitor_fiscal_entry_operation_rules where id = @id;",
            connection);
        command.Parameters.Add("id", NpgsqlDbType.Bigint).Value = ruleId;
        if (await command.ExecuteNonQueryAsync(cancellationToken) == 0)
        {
            throw new InvalidOperationException("Vinculo CFOP/operacao nao encontrado.");
        }
    }

    /// <summary>
    /// Retrying re-runs ValidateDocumentAsync for the document and returns its result unchanged.
    /// This method uses IntegrationSettingsDto, not the Gestores connection settings.
    /// </summary>
    public async Task<FiscalEntryDocumentDto> RetryAsync(IntegrationSettingsDto settings, long documentId, CancellationToken cancellationToken)
    {
        var document = await ValidateDocumentAsync(settings, documentId, cancellationToken);
        return document;
    }
}
