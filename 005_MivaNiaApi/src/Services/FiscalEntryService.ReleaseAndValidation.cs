/*
 * Releases, removes and validates fiscal entry documents queued in the MonitorFiscal database, and
 * reactivates inactive Gestores products that block a queued note. ReleaseAsync and
 * ActivateInactiveProductsAsync change data first and then return the result of
 * ValidateDocumentAsync, so the caller gets the revalidated document. Product activation reads the
 * stored JSON of the note and looks up matches for each item by supplier code or barcode. It then
 * activates the distinct matches on one shared connection and transaction. The remaining helpers
 * filter and map item CFOPs, look for an existing entry in mv_nota_entrada and turn product
 * problems into blocker messages, opening their own connections.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using MivaNia.Api.Models;
using Npgsql;
using SkiaSharp;

namespace MivaNia.Api.Services;

public sealed partial class FiscalEntryService : IFiscalEntryService
{
    /// <summary>
    /// Sets the manual release flag and refreshes updated_at, then revalidates. The affected row
    /// count is not checked here, unlike in RemoveAsync, so an unknown id simply updates nothing
    /// before validation runs.
    /// </summary>
    public async Task<FiscalEntryDocumentDto> ReleaseAsync(IntegrationSettingsDto settings, long documentId, CancellationToken cancellationToken)
    {
        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Support(settings.Gestores, "MonitorFiscal", 120));
        await connection.OpenAsync(cancellationToken);
        await using var command = new NpgsqlCommand("update monitor_fiscal_entry_documents set manual_released = true, updated_at = now() where id = @id", connection);
        command.Parameters.Add("id", NpgsqlTypes.NpgsqlDbType.Bigint).Value = documentId;
        await command.ExecuteNonQueryAsync(cancellationToken);
        // The update runs without an explicit transaction, so it is already committed when
        // revalidation reads the document.
        return await ValidateDocumentAsync(settings, documentId, cancellationToken);
    }

    /// <summary>
    /// A delete that affects zero rows becomes an InvalidOperationException, so removing a note
    /// that is absent or already removed is reported to the caller rather than ignored.
    /// </summary>
    public async Task RemoveAsync(GestoresConnectionSettingsDto settings, long documentId, CancellationToken cancellationToken)
    {
        if (await DeleteDocumentFromQueueAsync(settings, documentId, cancellationToken) == 0)
        {
            throw new InvalidOperationException("Nota fiscal nao encontrada na fila de escrituracao.");
        }
    }

    public async Task<FiscalEntryProductActivationResultDto> ActivateInactiveProductsAsync(IntegrationSettingsDto settings, long documentId, CancellationToken cancellationToken)
    {
        var stored = await ReadStoredDocumentAsync(settings.Gestores, documentId, cancellationToken);
        var root = stored.RawJson;
        var items = root.GetPropertyOrDefault("Itens");
        // Any "Itens" value other than a JSON array stops the operation before a Gestores
        // connection is opened, so nothing is changed.
        if (items.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidOperationException("A nota fiscal nao trouxe itens para ativar no Gestores.");
        }

        var issuer = root.GetPropertyOrDefault("Emitente");
        var supplierDocument = OnlyDigits(issuer.GetStringOrDefault("CNPJ_CPF", ""));
        // The CNPJ_CPF is reduced to digits first. When nothing remains, no supplier id is
        // resolved and the per-item lookup below cannot match by supplier code, only by barcode.
        var supplierId = string.IsNullOrWhiteSpace(supplierDocument)
            ? null
            : await ResolveSupplierIdAsync(settings.Gestores, supplierDocument, cancellationToken);

        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Gestores(settings.Gestores));
        await connection.OpenAsync(cancellationToken);
        // All activations share this transaction. If any lookup or update throws, the transaction
        // is disposed without commit and none of the activations persist.
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        // Keyed by product id so a product matched by several items, or by both lookups, is
        // activated and reported once. TryAdd keeps the first match seen.
        var products = new Dictionary<long, InactiveEntryProduct>();
        foreach (var item in items.EnumerateArray())
        {
            var supplierCode = item.GetStringOrDefault("COD_ITEM", "");
            var barcode = item.GetStringOrDefault("COD_BARRA", "");
            var inactiveProducts = await FindInactiveProductsForEntryItemAsync(
                connection,
                transaction,
                stored.BranchId,
                supplierId,
                supplierCode,
                barcode,
                cancellationToken);
            foreach (var product in inactiveProducts)
            {
                products.TryAdd(product.ProductId, product);
            }

            var rentabilityProducts = await FindInactiveRentabilityProductsForEntryItemAsync(
                connection,
                transaction,
                stored.BranchId,
                supplierId,
                supplierCode,
                barcode,
                false,
                cancellationToken);
            foreach (var product in rentabilityProducts)
            {
                products.TryAdd(product.ProductId, product);
            }
        }

        var activated = new List<InactiveEntryProduct>();
        // Ordered by product code so the activation order and the returned list are deterministic.
        // The comparison is on the code as a string.
        foreach (var product in products.Values.OrderBy(product => product.ProductCode))
        {
            var rowsAffected = await ActivateGestoresProductAsync(connection, transaction, product.ProductId, cancellationToken);
            // Only updates that changed a row are counted, so the message and the count reflect
            // products actually activated.
            if (rowsAffected > 0)
            {
                activated.Add(product);
            }
        }

        // The commit must happen before revalidation, because the validation helpers open their
        // own connections and would not see uncommitted activations.
        await transaction.CommitAsync(cancellationToken);
        var updatedDocument = await ValidateDocumentAsync(settings, documentId, cancellationToken);
        var activatedProducts = activated.Select(product => product.ProductCode + " - " + product.Description).ToArray();
        var message = activated.Count == 0
            ? "Nenhum produto inativo desta nota foi encontrado para ativar no Gestores."
            : $"{activated.Count} produto(s) ativado(s) no Gestores. A nota foi revalidada.";
        return new FiscalEntryProductActivationResultDto(documentId, activated.Count, activatedProducts, message, updatedDocument);
    }

    /// <summary>
    /// Strips every CFOP to digits, drops empty results, removes duplicates and sorts ordinally.
    /// For example, items with "5.102", "5102" and "6102" yield ["5102", "6102"]. A non-array input
    /// yields an empty list.
    /// </summary>
    private static IReadOnlyList<string> DistinctItemCfops(JsonElement items)
    {
        return items.ValueKind != JsonValueKind.Array
            ? Array.Empty<string>()
            : items
                .EnumerateArray()
                .Select(item => OnlyDigits(item.GetStringOrDefault("CFOP", "")))
                .Where(cfop => !string.IsNullOrWhiteSpace(cfop))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(cfop => cfop, StringComparer.Ordinal)
                .ToArray();
    }

    private static IReadOnlyList<string> CfopsBlockedForFiscalEntry(JsonElement items)
    {
        return DistinctItemCfops(items).Where(IsCfopBlockedForFiscalEntry).ToArray();
    }

    /// <summary>
    /// The pattern applies only to the first character, so any CFOP beginning with 1, 2, 3 or 4 is
    /// blocked. For example, "1102" and "2403" are blocked, while "5102" and "6108" pass. Blank
    /// input is never blocked.
    /// </summary>
    private static bool IsCfopBlockedForFiscalEntry(string cfop)
    {
        return !string.IsNullOrWhiteSpace(cfop) && cfop[0] is '1' or '2' or '3' or '4';
    }

    private static string BuildFiscalEntryCfopBlockedMessage(IReadOnlyList<string> cfops)
    {
        // When no CFOP is given, the "CFOP recebido" sentence is left out and the rest of the
        // message is unchanged.
        var received = cfops.Count == 0 ? string.Empty : " CFOP recebido: " + string.Join(", ", cfops) + ".";
        return "Esta NF-e possui CFOP iniciado por 1, 2, 3 ou 4 e indica documento de entrada/remessa emitido pelo fornecedor." +
               received +
               " Ela nao deve ser enviada para escrituracao pelo MivaNia; remova a nota da fila e trate o documento fora deste lancamento.";
    }

    /// <summary>
    /// Maps each distinct digits-only item CFOP to the digits-only entry CFOP of its operation rule
    /// for the branch. For example, if 5102 has a rule with entry CFOP "1.102", the result holds
    /// 5102 → 1102. Lookups run one CFOP at a time, in sorted order.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, string>> ResolveItemEntryCfopsAsync(
        GestoresConnectionSettingsDto settings,
        string branchId,
        IReadOnlyList<JsonElement> items,
        CancellationToken cancellationToken)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        var missing = new List<string>();
        var cfops = items
            .Select(item => OnlyDigits(item.GetStringOrDefault("CFOP", "")))
            .Where(cfop => !string.IsNullOrWhiteSpace(cfop))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(cfop => cfop, StringComparer.Ordinal);
        foreach (var cfop in cfops)
        {
            var rule = await FindOperationRuleAsync(settings, branchId, cfop, cancellationToken);
            // A missing rule and a rule with a blank entry CFOP are treated alike. Missing CFOPs
            // are collected rather than thrown at once, so a single error lists all of them.
            if (rule is null || string.IsNullOrWhiteSpace(rule.EntryCfop))
            {
                missing.Add(cfop);
                continue;
            }
            result[cfop] = OnlyDigits(rule.EntryCfop);
        }
        // Any missing CFOP fails the whole call, so callers never get a partial mapping.
        if (missing.Count > 0)
        {
            throw new InvalidOperationException("CFOP(s) de item sem vinculo de entrada: " + string.Join(", ", missing) + ". Cadastre o CFOP de entrada antes de lancar.");
        }
        return result;
    }

    /// <summary>
    /// Looks for a Gestores entry that is not in status 'E', where a null status counts as 'A'. It
    /// matches either the digits-only stored key against the access key, or the same supplier,
    /// number, model and series. A key match wins over a number match, and ties go to the highest
    /// id. A blank access key or a blank number switches off its branch, and no match returns null.
    /// </summary>
    private static async Task<long?> FindExistingEntryAsync(GestoresConnectionSettingsDto settings, long supplierId, string accessKey, string number, string model, string series, CancellationToken cancellationToken)
    {
        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Gestores(settings));
        await connection.OpenAsync(cancellationToken);
        await using var command = new NpgsqlCommand(
            """
            select id_nota_ent
            from mv_nota_entrada
            where coalesce(sit, 'A') <> 'E'
              and (
                    (nullif(@access_key, '') is not null and regexp_replace(coalesce(chave, ''), '[^0-9]', '', 'g') = @access_key)
                 or (
                        nullif(@number, '') is not null
                    and id_pessoa = @supplier_id
                    and numero = @number
                    and coalesce(modelo, '') = coalesce(@model, '')
                    and coalesce(serie, '') = coalesce(@series, '')
                    )
              )
            order by
                case
                    when nullif(@access_key, '') is not null
                     and regexp_replace(coalesce(chave, ''), '[^0-9]', '', 'g') = @access_key then 0
                    else 1
                end,
                id_nota_ent desc
            limit 1;
            """,
            connection);
        command.Parameters.Add("supplier_id", NpgsqlTypes.NpgsqlDbType.Bigint).Value = supplierId;
        // The SQL compares this value with the stored key after stripping every non-digit
        // character from it.
        command.Parameters.Add("access_key", NpgsqlTypes.NpgsqlDbType.Text).Value = NormalizeFiscalAccessKey(accessKey);
        command.Parameters.Add("number", NpgsqlTypes.NpgsqlDbType.Text).Value = number;
        // Model and series are compared through coalesce on both sides, so a null column and an
        // empty string count as equal.
        command.Parameters.Add("model", NpgsqlTypes.NpgsqlDbType.Text).Value = model;
        command.Parameters.Add("series", NpgsqlTypes.NpgsqlDbType.Text).Value = series;
        var result = await command.ExecuteScalarAsync(cancellationToken);
        return result is null or DBNull ? null : Convert.ToInt64(result, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Finds an entry by access key only, with the same status rule as FindExistingEntryAsync. A
    /// blank key returns null without opening a connection.
    /// </summary>
    private static async Task<long?> FindExistingEntryByAccessKeyAsync(GestoresConnectionSettingsDto settings, string accessKey, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(accessKey))
        {
            return null;
        }

        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Gestores(settings));
        await connection.OpenAsync(cancellationToken);
        await using var command = new NpgsqlCommand(
            """
            select id_nota_ent
            from mv_nota_entrada
            where nullif(@access_key, '') is not null
              and regexp_replace(coalesce(chave, ''), '[^0-9]', '', 'g') = @access_key
              and coalesce(sit, 'A') <> 'E'
            order by id_nota_ent desc
            limit 1;
            """,
            connection);
        command.Parameters.Add("access_key", NpgsqlTypes.NpgsqlDbType.Text).Value = NormalizeFiscalAccessKey(accessKey);
        var result = await command.ExecuteScalarAsync(cancellationToken);
        return result is null or DBNull ? null : Convert.ToInt64(result, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns one message per problem, and an empty list means every item passed. A non-array
    /// items value gives a single blocker instead of an exception.
    /// </summary>
    private static async Task<IReadOnlyList<string>> ValidateProductsAsync(GestoresConnectionSettingsDto settings, string branchId, long supplierId, JsonElement items, CancellationToken cancellationToken)
    {
        if (items.ValueKind != JsonValueKind.Array)
        {
            return ["JSON da MixFiscal nao trouxe itens da nota."];
        }

        var blockers = new List<string>();
        foreach (var item in items.EnumerateArray())
        {
            var itemNumber = item.GetStringOrDefault("NUM_ITEM", "");
            var supplierCode = item.GetStringOrDefault("COD_ITEM", "");
            var barcode = item.GetStringOrDefault("COD_BARRA", "");
            var description = item.GetStringOrDefault("DESCR_ITEM", "");
            var blocker = await InspectProductLinkAsync(settings, branchId, supplierId, supplierCode, barcode, cancellationToken);
            // Inactive rentability products are checked only when the product link itself has no
            // blocker. An item with a link problem therefore reports that problem alone.
            if (blocker is null)
            {
                var rentabilityProducts = await FindInactiveRentabilityProductsForValidationAsync(
                    settings,
                    branchId,
                    supplierId,
                    supplierCode,
                    barcode,
                    cancellationToken);
                foreach (var product in rentabilityProducts)
                {
                    blockers.Add(FormatProductBlocker(itemNumber, supplierCode, barcode, description, new ProductValidationBlocker(
                        ProductValidationBlockerKind.InactiveRentabilityProduct,
                        product.ProductCode,
                        product.Description)));
                }
                continue;
            }
            blockers.Add(FormatProductBlocker(itemNumber, supplierCode, barcode, description, blocker));
        }
        return blockers;
    }

    /// <summary>
    /// Collects blockers for items that need a flow other than the standard entry. Imported service
    /// items are skipped, and so are items with no matching purchase product. One item can produce
    /// both the production and the marketplace blocker.
    /// </summary>
    private static async Task<IReadOnlyList<string>> ValidateProductSpecialFlowsAsync(
        GestoresConnectionSettingsDto settings,
        string branchId,
        long supplierId,
        IReadOnlyList<JsonElement> items,
        CancellationToken cancellationToken)
    {
        var blockers = new List<string>();
        foreach (var item in items)
        {
            var itemNumber = item.GetStringOrDefault("NUM_ITEM", "");
            var supplierCode = item.GetStringOrDefault("COD_ITEM", "");
            var barcode = item.GetStringOrDefault("COD_BARRA", "");
            var description = item.GetStringOrDefault("DESCR_ITEM", "");
            var itemType = item.GetStringOrDefault("TIPO_ITEM", "");

            if (await IsImportedServiceItemAsync(settings, item, cancellationToken))
            {
                continue;
            }

            var product = await FindPurchaseTaxProductSummaryAsync(settings, branchId, supplierId, supplierCode, barcode, cancellationToken);
            if (product is null)
            {
                continue;
            }

            if (product.UsesProductionComposition)
            {
                blockers.Add(FormatSpecialFlowBlocker(
                    itemNumber,
                    supplierCode,
                    barcode,
                    description,
                    $"produto {FormatProductReference(product.ProductCode, product.Description)} com Gestores.ci_producao = 1 deve possuir ficha tecnica."));
            }

            // This check is reached only when a purchase product was found. Marketplace or
            // consignment items without a matching product are not flagged here.
            if (IsMarketplaceConsignmentItemType(itemType))
            {
                blockers.Add(FormatSpecialFlowBlocker(
                    itemNumber,
                    supplierCode,
                    barcode,
                    description,
                    $"item {itemType} exige fluxo fiscal proprio de marketplace/consignado, nao e lancado por este fluxo padrao."));
            }
        }

        return blockers;
    }

    /// <summary>
    /// Returns the inactive products that could correspond to one note item, within the caller's
    /// transaction. A product counts as inactive if data_ex is set, if its sit is not 'A', or if
    /// its inativo flag is S, 1 or T.
    /// </summary>
    private static async Task<IReadOnlyList<InactiveEntryProduct>> FindInactiveProductsForEntryItemAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string branchId,
        long? supplierId,
        string supplierCode,
        string barcode,
        CancellationToken cancellationToken)
    {
        // Returns early only when neither search path is usable. For example, with no supplier id
        // but barcode "7890000000000", the query still runs and only the barcode branches can
        // match.
        if (!supplierId.HasValue || string.IsNullOrWhiteSpace(supplierCode))
        {
            if (string.IsNullOrWhiteSpace(barcode))
            {
                return [];
            }
        }

        // The first union branch matches by supplier code through import_produto for the branch.
        // The second matches the barcode against three product columns with no branch filter, and
        // the third matches multi-unit barcodes for the branch. Reading sit and inativo through
        // to_jsonb yields null for an absent column, which then defaults to 'A' and 'N'.
        await using var command = new NpgsqlCommand(
            """
            with candidates as (
                select
                    pr.id_produto,
                    pr.cod_produto::text as cod_produto,
                    coalesce(pr.desc_produto, '') as desc_produto,
                    pr.data_ex,
                    coalesce(upper(nullif(trim(to_jsonb(pr)->>'sit'), '')), 'A') as product_sit,
                    coalesce(upper(nullif(trim(to_jsonb(pr)->>'inativo'), '')), 'N') as product_inactive
                from import_produto ip
                join est_produto pr on pr.id_produto = ip.id_produto
                where @supplier_id is not null
                  and @supplier_code <> ''
                  and ip.cod_filial::text = @branch_id
                  and ip.id_pessoa = @supplier_id
                  and ip.codfornecedor = @supplier_code

                union

                select
                    pr.id_produto,
                    pr.cod_produto::text as cod_produto,
                    coalesce(pr.desc_produto, '') as desc_produto,
                    pr.data_ex,
                    coalesce(upper(nullif(trim(to_jsonb(pr)->>'sit'), '')), 'A') as product_sit,
                    coalesce(upper(nullif(trim(to_jsonb(pr)->>'inativo'), '')), 'N') as product_inactive
                from est_produto pr
                where @barcode <> ''
                  and @barcode in (pr.cod_barra, pr.cbarra, pr.eantrib)

                union

                select
                    pr.id_produto,
                    pr.cod_produto::text as cod_produto,
                    coalesce(pr.desc_produto, '') as desc_produto,
                    pr.data_ex,
                    coalesce(upper(nullif(trim(to_jsonb(pr)->>'sit'), '')), 'A') as product_sit,
                    coalesce(upper(nullif(trim(to_jsonb(pr)->>'inativo'), '')), 'N') as product_inactive
                from est_produto_mult_unid mu
                join est_produto pr on pr.id_produto = mu.id_produto
                where @barcode <> ''
                  and mu.cod_filial::text = @branch_id
                  and mu.cod_barra = @barcode
            )
            select distinct id_produto, cod_produto, desc_produto
            from candidates
            where data_ex is not null
               or product_sit <> 'A'
               or product_inactive in ('S', '1', 'T')
            order by cod_produto;
            """,
            connection,
            transaction);
        command.Parameters.Add("branch_id", NpgsqlTypes.NpgsqlDbType.Text).Value = branchId;
        // A null supplier id is sent as DBNull, which makes the "@supplier_id is not null"
        // condition false and disables the supplier-code branch.
        command.Parameters.Add("supplier_id", NpgsqlTypes.NpgsqlDbType.Bigint).Value = supplierId.HasValue ? supplierId.Value : DBNull.Value;
        // Codes are trimmed before binding, so a whitespace-only code equals '' in the SQL and
        // switches its branch off.
        command.Parameters.Add("supplier_code", NpgsqlTypes.NpgsqlDbType.Text).Value = supplierCode.Trim();
        command.Parameters.Add("barcode", NpgsqlTypes.NpgsqlDbType.Text).Value = barcode.Trim();

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var products = new List<InactiveEntryProduct>();
        while (await reader.ReadAsync(cancellationToken))
        {
            products.Add(new InactiveEntryProduct(
                reader.GetInt32(0),
                reader.GetString(1),
                reader.GetString(2)));
        }

        return products;
    }

    /// <summary>
    /// Serves the validation path by opening a separate Gestores connection with no transaction. It
    /// passes true as the mode flag, whereas the activation path passes false.
    /// </summary>
    private static async Task<IReadOnlyList<InactiveEntryProduct>> FindInactiveRentabilityProductsForValidationAsync(
        GestoresConnectionSettingsDto settings,
        string branchId,
        long supplierId,
        string supplierCode,
        string barcode,
        CancellationToken cancellationToken)
    {
        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Gestores(settings));
        await connection.OpenAsync(cancellationToken);
        return await FindInactiveRentabilityProductsForEntryItemAsync(
            connection,
            null,
            branchId,
            supplierId,
            supplierCode,
            barcode,
            true,
            cancellationToken);
    }
}
