/*
 * Reports to MixFiscal that launched fiscal entries are written, and lets users fix product-link
 * blockers on a stored entry. NotifyPendingWrittenStatusesAsync reads the pending documents and
 * passes each one to NotifyFiscalEntryWrittenAsync. That method finds the branch token, posts the
 * status through SendFiscalEntryStatusAsync, records the outcome on the document and logs a
 * communication event. The product-link methods read the stored document's raw JSON and resolve
 * the supplier from the emitter CNPJ. They then query or update the Gestores PostgreSQL tables,
 * and UpdateSupplierFractionAsync revalidates the document after it writes.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MivaNia.Api.Models;
using Npgsql;
using NpgsqlTypes;

namespace MivaNia.Api.Services;

public sealed partial class FiscalEntryService : IFiscalEntryService
{
    /// <summary>
    /// Returns Sent or Failed instead of throwing for a missing token, an unavailable-status reply,
    /// or HTTP, cancellation and invalid-operation errors. Any other exception propagates without
    /// the document being marked. Each handled path marks the document's MixFiscal status before
    /// logging the event.
    /// </summary>
    private async Task<FiscalEntryWrittenStatusNotificationResult> NotifyFiscalEntryWrittenAsync(
        IntegrationSettingsDto settings,
        StoredFiscalEntryDocument stored,
        CancellationToken cancellationToken)
    {
        // An unknown BranchId leaves branch null, so the token is empty and the missing-token path
        // handles it; branch is therefore non-null past this guard.
        var branch = settings.Branches.FirstOrDefault(item => item.BranchId == stored.BranchId);
        var token = branch is null ? string.Empty : EffectiveToken(branch);
        if (string.IsNullOrWhiteSpace(token))
        {
            const string missingTokenMessage = "Filial sem chave MixFiscal configurada para confirmar a nota como ESCRITURADA.";
            // Stores the message on the document and logs a failed event without a branch name,
            // because the branch may not exist.
            await MarkMixFiscalStatusErrorAsync(settings.Gestores, stored.Id, missingTokenMessage, cancellationToken);
            await _communicationEvents.LogAsync(settings.Gestores, new CommunicationEventCreateDto(
                "MixFiscal Escrituracao",
                "Monitor -> MixFiscal",
                "failed",
                "Status de nota escriturada nao enviado",
                missingTokenMessage,
                stored.BranchId), cancellationToken);
            return FiscalEntryWrittenStatusNotificationResult.Failed;
        }

        try
        {
            // The key carries LaunchedStatus, but SendFiscalEntryStatusAsync reads only its CNPJ
            // and access key; the status actually posted is WrittenStatus.
            await SendFiscalEntryStatusAsync(
                settings.Gestores,
                settings.FiscalEntry,
                branch!,
                token,
                new FiscalEntryKeyDto(stored.CompanyCnpj, stored.AccessKey, LaunchedStatus),
                stored.RawJson,
                WrittenStatus,
                cancellationToken);
            // Reached whenever the send returns without throwing, including when it skipped the
            // request because the CNPJ or access key was blank.
            await MarkMixFiscalStatusSentAsync(settings.Gestores, stored.Id, cancellationToken);
            await _communicationEvents.LogAsync(settings.Gestores, new CommunicationEventCreateDto(
                "MixFiscal Escrituracao",
                "Monitor -> MixFiscal",
                "success",
                "Status de nota escriturada enviado",
                $"Nota {NormalizeFiscalAccessKey(stored.AccessKey)} confirmada como {WrittenStatus} na MixFiscal.",
                stored.BranchId,
                branch!.BranchName), cancellationToken);
            return FiscalEntryWrittenStatusNotificationResult.Sent;
        }
        catch (FiscalEntryStatusUnavailableException exception)
        {
            await MarkMixFiscalStatusErrorAsync(settings.Gestores, stored.Id, exception.Message, cancellationToken);
            await _communicationEvents.LogAsync(settings.Gestores, new CommunicationEventCreateDto(
                "MixFiscal Escrituracao",
                "Monitor -> MixFiscal",
                "failed",
                "Status de nota escriturada indisponivel na MixFiscal",
                exception.Message,
                stored.BranchId,
                branch!.BranchName), cancellationToken);
            return FiscalEntryWrittenStatusNotificationResult.Failed;
        }
        catch (Exception exception) when (
            exception is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            await MarkMixFiscalStatusErrorAsync(settings.Gestores, stored.Id, exception.Message, cancellationToken);
            await _communicationEvents.LogAsync(settings.Gestores, new CommunicationEventCreateDto(
                "MixFiscal Escrituracao",
                "Monitor -> MixFiscal",
                "failed",
                "Status de nota escriturada nao enviado",
                exception.Message,
                stored.BranchId), cancellationToken);
            return FiscalEntryWrittenStatusNotificationResult.Failed;
        }
    }

    /// <summary>
    /// Posts one status for one note to the MixFiscal essential-data status endpoint. It returns
    /// normally on success or on a silent skip, and throws on any non-success HTTP reply.
    /// </summary>
    private async Task SendFiscalEntryStatusAsync(
        GestoresConnectionSettingsDto gestores,
        FiscalEntrySettingsDto settings,
        BranchIntegrationSettingsDto branch,
        string token,
        FiscalEntryKeyDto key,
        JsonElement raw,
        string status,
        CancellationToken cancellationToken)
    {
        var document = raw.GetPropertyOrDefault("DocumentoFiscal");
        var recipient = raw.GetPropertyOrDefault("Destinatario");
        // Values on the key win over the raw JSON. The recipient's CNPJ_CPF and the document's
        // CHV_NFE are only fallbacks when the key fields are blank, and the CNPJ is reduced to
        // digits.
        var companyCnpj = OnlyDigits(FirstNotBlank(key.CompanyCnpj, recipient.GetStringOrDefault("CNPJ_CPF", "")));
        var accessKey = NormalizeFiscalAccessKey(FirstNotBlank(key.AccessKey, document.GetStringOrDefault("CHV_NFE", "")));
        // With no usable CNPJ or access key, nothing is sent and no error is raised.
        if (string.IsNullOrWhiteSpace(companyCnpj) || string.IsNullOrWhiteSpace(accessKey))
        {
            return;
        }

        var uri = FiscalEntryMixFiscalUris.Build(settings.BaseUrl, "nfe/dados-essenciais/chaves-acesso/status");
        // The endpoint receives a JSON array holding a single object with the company CNPJ, access
        // key and status.
        var payload = new[]
        {
            new Dictionary<string, object>
            {
                ["cnpj_empresa"] = companyCnpj,
                ["chave_acesso"] = accessKey,
                ["status"] = status
            }
        };
        // The serialized payload is logged before the request, so it is recorded even when the
        // call later fails.
        await LogMixFiscalRequestAsync(
            gestores,
            branch,
            "Payload atualizacao status da nota",
            HttpMethod.Post,
            uri,
            JsonSerializer.Serialize(payload, JsonOptions),
            cancellationToken);
        using var request = new HttpRequestMessage(HttpMethod.Post, uri);
        // The trimmed token goes in the X-API-Key header; TryAddWithoutValidation skips
        // header-format checks.
        request.Headers.TryAddWithoutValidation("X-API-Key", token.Trim());
        request.Content = JsonContent.Create(payload, options: JsonOptions);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // The body is read before the status check so it can be quoted, cut to 800 characters, in
        // either exception.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // Only a 404 whose body matches IsFiscalEntryStatusUnavailableResponse becomes
            // FiscalEntryStatusUnavailableException; every other failure becomes
            // InvalidOperationException with the HTTP code.
            if (response.StatusCode == HttpStatusCode.NotFound
                && IsFiscalEntryStatusUnavailableResponse(body))
            {
                throw new FiscalEntryStatusUnavailableException(
                    "MixFiscal informou que a nota " + accessKey + " nao esta disponivel para atualizacao de status de escrituracao. Retorno MixFiscal: " + Shorten(body, 800));
            }
            throw new InvalidOperationException($"MixFiscal recusou o status {status} da nota {accessKey}: HTTP {(int)response.StatusCode}. {Shorten(body, 800)}");
        }
    }

    /// <summary>
    /// Processes the pending documents one at a time and returns how many were reported as Sent. An
    /// exception that NotifyFiscalEntryWrittenAsync does not handle stops the loop for the
    /// remaining documents.
    /// </summary>
    private async Task<int> NotifyPendingWrittenStatusesAsync(
        IntegrationSettingsDto settings,
        CancellationToken cancellationToken)
    {
        var documents = await ReadLaunchedDocumentsPendingMixFiscalStatusAsync(
            settings.Gestores,
            cancellationToken);
        var sent = 0;
        foreach (var stored in documents)
        {
            var result = await NotifyFiscalEntryWrittenAsync(settings, stored, cancellationToken);
            if (result == FiscalEntryWrittenStatusNotificationResult.Sent)
            {
                sent++;
            }

            // Removal from the queue depends on ShouldRemoveFiscalEntryAfterWrittenStatus alone,
            // not on whether the document was counted as sent.
            if (ShouldRemoveFiscalEntryAfterWrittenStatus(result))
            {
                await DeleteDocumentFromQueueAsync(settings.Gestores, stored.Id, cancellationToken);
            }
        }

        return sent;
    }
    /// <summary>
    /// Lists the note's items whose product blocker can be fixed by linking a supplier product. The
    /// items appear in JSON order with their quantity, unit price and a formatted blocker text.
    /// </summary>
    public async Task<IReadOnlyList<FiscalEntryPendingProductLinkDto>> GetPendingProductLinksAsync(
        IntegrationSettingsDto settings,
        long documentId,
        CancellationToken cancellationToken)
    {
        var stored = await ReadStoredDocumentAsync(settings.Gestores, documentId, cancellationToken);
        var raw = stored.RawJson;
        var items = raw.GetPropertyOrDefault("Itens");
        // A document without an Itens array returns an empty list before the supplier is looked
        // up, so it never throws for a missing supplier.
        if (items.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<FiscalEntryPendingProductLinkDto>();
        }

        var supplier = raw.GetPropertyOrDefault("Emitente");
        var supplierCnpj = OnlyDigits(supplier.GetStringOrDefault("CNPJ_CPF", ""));
        // A blank emitter CNPJ skips the lookup and falls into the same not-found exception as an
        // unresolved CNPJ.
        var supplierId = string.IsNullOrWhiteSpace(supplierCnpj)
            ? null
            : await ResolveSupplierIdAsync(settings.Gestores, supplierCnpj, cancellationToken);
        if (supplierId is null)
        {
            throw new InvalidOperationException("Fornecedor do emitente nao encontrado no Gestores.");
        }

        var pending = new List<FiscalEntryPendingProductLinkDto>();
        foreach (var item in items.EnumerateArray())
        {
            var itemNumber = item.GetStringOrDefault("NUM_ITEM", "");
            var supplierCode = item.GetStringOrDefault("COD_ITEM", "");
            var barcode = item.GetStringOrDefault("COD_BARRA", "");
            var description = item.GetStringOrDefault("DESCR_ITEM", "");
            // InspectProductLinkAsync is awaited once per item, so the number of lookups grows
            // with the item count.
            var blocker = await InspectProductLinkAsync(
                settings.Gestores,
                stored.BranchId,
                supplierId.Value,
                supplierCode,
                barcode,
                cancellationToken);
            // Items with no blocker, or with a blocker outside the four kinds in
            // CanResolveWithSupplierProductLink, are left out.
            if (blocker is null || !CanResolveWithSupplierProductLink(blocker.Kind))
            {
                continue;
            }

            // A missing VL_UNIT becomes 0 through DecimalOrZero rather than an error.
            pending.Add(new FiscalEntryPendingProductLinkDto(
                itemNumber,
                supplierCode,
                barcode,
                description,
                ReadFiscalEntryItemQuantity(item),
                DecimalOrZero(item.GetDecimalOrNull("VL_UNIT")),
                FormatProductBlocker(itemNumber, supplierCode, barcode, description, blocker)));
        }

        return pending;
    }
    /// <summary>
    /// Lists the only blocker kinds the pending-link list offers to resolve; any other kind is
    /// skipped there.
    /// </summary>
    private static bool CanResolveWithSupplierProductLink(ProductValidationBlockerKind kind) =>
        kind is ProductValidationBlockerKind.ProductNotLinkedToSupplier
            or ProductValidationBlockerKind.MultiplePurchaseProducts
            or ProductValidationBlockerKind.MultipleSupplierLinks
            or ProductValidationBlockerKind.PriceMarkupOutOfRange;

    /// <summary>
    /// Searches active products that have a price row for the branch. Rows with a product code
    /// exactly equal to the query's digits come first, then the rest follow in description order.
    /// </summary>
    public async Task<IReadOnlyList<FiscalEntryGestoresProductOptionDto>> SearchGestoresProductsAsync(
        GestoresConnectionSettingsDto settings,
        string branchId,
        string? query,
        int limit,
        CancellationToken cancellationToken)
    {
        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Gestores(settings));
        await connection.OpenAsync(cancellationToken);

        // The barcode column takes the first non-empty value of cod_barra, cbarra and eantrib.
        // Prices prefer the branch price row and fall back to the product row, then to 0. An empty
        // query matches every active priced product.
        const string sql = """
            select
                pr.id_produto,
                pr.cod_produto,
                coalesce(pr.desc_produto, ''),
                coalesce(nullif(pr.cod_barra, ''), nullif(pr.cbarra, ''), nullif(pr.eantrib, ''), ''),
                coalesce(pp.preco_compra, pr.preco_compra, 0),
                coalesce(pp.preco_venda, pr.preco_venda, 0)
            from est_produto pr
            join est_produto_preco pp on pp.id_produto = pr.id_produto
                                    and pp.cod_filial::text = @branch_id
            where coalesce(pr.sit, 'A') = 'A'
              and coalesce(pr.inativo, 'N') not in ('S', '1', 'T')
              and pr.data_ex is null
              and (
                  @query = ''
                  or coalesce(pr.desc_produto, '') ilike '%' || @query || '%'
                  or (
                      @query_digits <> ''
                      and (
                          pr.cod_produto::text = @query_digits
                          or coalesce(pr.cod_barra, '') like '%' || @query_digits || '%'
                          or coalesce(pr.cbarra, '') like '%' || @query_digits || '%'
                          or coalesce(pr.eantrib, '') like '%' || @query_digits || '%'
                      )
                  )
              )
            order by
                case when pr.cod_produto::text = @query_digits then 0 else 1 end,
                pr.desc_produto
            limit @limit;
            """;
        await using var command = new NpgsqlCommand(sql, connection);
        // A null query is treated as empty, which returns unfiltered results up to the limit.
        var normalizedQuery = query?.Trim() ?? string.Empty;
        command.Parameters.Add("branch_id", NpgsqlDbType.Text).Value = branchId.Trim();
        // Lowercasing does not change matching, since the description filter uses ilike, which
        // ignores case.
        command.Parameters.Add("query", NpgsqlDbType.Text).Value = normalizedQuery.ToLowerInvariant();
        // Digits-only form for code and barcode matching; for example "789-12" becomes "78912". A
        // query with no digits gives an empty value, so that branch of the filter is off and no
        // row ranks first.
        command.Parameters.Add("query_digits", NpgsqlDbType.Text).Value = OnlyDigits(normalizedQuery);
        // Keeps the row count between 5 and 50; for example a limit of 0 becomes 5 and a limit of
        // 200 becomes 50.
        command.Parameters.Add("limit", NpgsqlDbType.Integer).Value = Math.Clamp(limit, 5, 50);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var products = new List<FiscalEntryGestoresProductOptionDto>();
        while (await reader.ReadAsync(cancellationToken))
        {
            // Ordinals follow the select list: id, code, description, barcode, purchase price and
            // sale price.
            products.Add(new FiscalEntryGestoresProductOptionDto(
                reader.GetInt32(0),
                reader.GetInt32(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetDecimal(4),
                reader.GetDecimal(5)));
        }

        return products;
    }

    /// <summary>
    /// Pairs each note item with the active supplier link for its COD_ITEM, reporting the link's
    /// product, fraction and fraction type. Items with no code or no link are skipped.
    /// </summary>
    public async Task<IReadOnlyList<FiscalEntrySupplierFractionItemDto>> GetSupplierFractionItemsAsync(
        IntegrationSettingsDto settings,
        long documentId,
        CancellationToken cancellationToken)
    {
        var stored = await ReadStoredDocumentAsync(settings.Gestores, documentId, cancellationToken);
        var raw = stored.RawJson;
        var items = raw.GetPropertyOrDefault("Itens");
        if (items.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<FiscalEntrySupplierFractionItemDto>();
        }

        // The supplier-link table is keyed by an integer branch, so a non-numeric BranchId throws
        // here, after the empty-items check.
        if (!int.TryParse(stored.BranchId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var branchId))
        {
            throw new InvalidOperationException("Filial da nota fiscal nao e numerica.");
        }

        var supplier = raw.GetPropertyOrDefault("Emitente");
        var supplierCnpj = OnlyDigits(supplier.GetStringOrDefault("CNPJ_CPF", ""));
        var supplierId = string.IsNullOrWhiteSpace(supplierCnpj)
            ? null
            : await ResolveSupplierIdAsync(settings.Gestores, supplierCnpj, cancellationToken);
        if (supplierId is null)
        {
            throw new InvalidOperationException("Fornecedor do emitente nao encontrado no Gestores.");
        }

        // One connection is opened and shared by every per-item lookup in the loop.
        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Gestores(settings.Gestores));
        await connection.OpenAsync(cancellationToken);
        var result = new List<FiscalEntrySupplierFractionItemDto>();
        foreach (var item in items.EnumerateArray())
        {
            var supplierCode = item.GetStringOrDefault("COD_ITEM", "");
            if (string.IsNullOrWhiteSpace(supplierCode))
            {
                continue;
            }

            var link = await ReadSupplierFractionItemAsync(
                connection,
                branchId,
                supplierId.Value,
                supplierCode,
                cancellationToken);
            if (link is null)
            {
                continue;
            }

            var documentQuantity = ReadFiscalEntryItemQuantity(item);
            // The item number comes from NUM_ITEM read as an integer, so a missing or non-integer
            // value yields an empty string. The value reported is the item total VL_ITEM, not the
            // unit price.
            result.Add(new FiscalEntrySupplierFractionItemDto(
                item.GetIntOrNull("NUM_ITEM")?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                supplierCode,
                item.GetStringOrDefault("DESCR_ITEM", ""),
                documentQuantity,
                DecimalOrZero(item.GetDecimalOrNull("VL_ITEM")),
                link.ProductId,
                link.ProductCode,
                link.ProductDescription,
                link.Fraction,
                link.FractionType));
        }

        return result;
    }

    /// <summary>
    /// Changes the fraction and fraction type on the active supplier-product link for one code on
    /// this note, then revalidates the whole document. The result returns the new validation with a
    /// summary message.
    /// </summary>
    public async Task<FiscalEntrySupplierFractionUpdateResultDto> UpdateSupplierFractionAsync(
        IntegrationSettingsDto settings,
        long documentId,
        FiscalEntrySupplierFractionUpdateRequestDto request,
        CancellationToken cancellationToken)
    {
        var supplierCode = request.SupplierCode.Trim();
        if (string.IsNullOrWhiteSpace(supplierCode))
        {
            throw new InvalidOperationException("Informe o codigo do produto do fornecedor.");
        }

        // Fraction and type are normalized before any database access, and the code must appear in
        // the note's items before anything is updated.
        var fraction = NormalizeSupplierFraction(request.Fraction);
        var fractionType = NormalizeSupplierFractionType(request.FractionType);
        var stored = await ReadStoredDocumentAsync(settings.Gestores, documentId, cancellationToken);
        var raw = stored.RawJson;
        if (!DocumentContainsSupplierCode(raw, supplierCode))
        {
            throw new InvalidOperationException("O produto informado nao pertence a esta nota fiscal.");
        }

        if (!int.TryParse(stored.BranchId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var branchId))
        {
            throw new InvalidOperationException("Filial da nota fiscal nao e numerica.");
        }

        var supplier = raw.GetPropertyOrDefault("Emitente");
        var supplierCnpj = OnlyDigits(supplier.GetStringOrDefault("CNPJ_CPF", ""));
        var supplierId = string.IsNullOrWhiteSpace(supplierCnpj)
            ? null
            : await ResolveSupplierIdAsync(settings.Gestores, supplierCnpj, cancellationToken);
        if (supplierId is null)
        {
            throw new InvalidOperationException("Fornecedor do emitente nao encontrado no Gestores.");
        }

        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Gestores(settings.Gestores));
        await connection.OpenAsync(cancellationToken);
        // Touches only active rows (sit 'A' or null) for this branch, supplier and code, and
        // stamps the change date, time and user 'MONITOR'. More than one matching row would all be
        // updated.
        await using var command = new NpgsqlCommand(
            """
            update import_produto
            set fracao = @fraction,
                tipo_fracao = @fraction_type,
                data_al = current_date,
                hora_al = localtime(0),
                use_al = 'MONITOR'
            where cod_filial = @branch_id
              and id_pessoa = @supplier_id
              and codfornecedor = @supplier_code
              and coalesce(sit, 'A') = 'A';
            """,
            connection);
        command.Parameters.Add("fraction", NpgsqlDbType.Numeric).Value = fraction;
        command.Parameters.Add("fraction_type", NpgsqlDbType.Text).Value = fractionType;
        command.Parameters.Add("branch_id", NpgsqlDbType.Integer).Value = branchId;
        command.Parameters.Add("supplier_id", NpgsqlDbType.Bigint).Value = supplierId.Value;
        command.Parameters.Add("supplier_code", NpgsqlDbType.Text).Value = supplierCode;
        var updated = await command.ExecuteNonQueryAsync(cancellationToken);
        // Zero affected rows means no active link exists, so the call fails before revalidation.
        if (updated == 0)
        {
            throw new InvalidOperationException("Vinculo ativo do produto do fornecedor nao encontrado no Gestores.");
        }

        // Revalidation runs after the update so the returned validation reflects the new fraction.
        var validation = await ValidateDocumentAsync(settings, documentId, cancellationToken);
        return new FiscalEntrySupplierFractionUpdateResultDto(
            documentId,
            supplierCode,
            $"Fracao do produto do fornecedor {supplierCode} atualizada para {FormatDecimal(fraction)} tipo {fractionType}. A nota foi revalidada.",
            validation);
    }
    /// <summary>
    /// Builds the purchase data for a supplier product from a note item. Quantity comes from
    /// QTD_ITEM, or QTD when that is not positive. The unit value is VL_UNIT, or else the total
    /// divided by quantity; for example VL_ITEM 120 with quantity 12 and no VL_UNIT gives 10. With
    /// quantity 0 the unit value stays 0.
    /// </summary>
    private static SupplierProductPurchaseContext BuildSupplierProductPurchaseContext(
        JsonElement document,
        JsonElement item)
    {
        var quantity = DecimalOrZero(item.GetDecimalOrNull("QTD_ITEM"));
        if (quantity <= 0)
        {
            quantity = DecimalOrZero(item.GetDecimalOrNull("QTD"));
        }
        var totalValue = DecimalOrZero(item.GetDecimalOrNull("VL_ITEM"));
        var unitValue = DecimalOrZero(item.GetDecimalOrNull("VL_UNIT"));
        if (unitValue <= 0 && quantity > 0)
        {
            unitValue = totalValue / quantity;
        }

        // A missing or unparseable DT_DOC falls back to today's local date.
        var movement = ParseMixDate(document.GetStringOrDefault("DT_DOC", "")) ?? DateOnly.FromDateTime(DateTime.Today);
        return new SupplierProductPurchaseContext(
            unitValue,
            movement,
            quantity,
            TrimForGestores(document.GetStringOrDefault("NUM_DOC", ""), 10),
            "EI");
    }

    /// <summary>
    /// Trims the value and, when it is still too long, keeps its last maxLength characters rather
    /// than its first; for example "000123456789" with 10 gives "0123456789".
    /// </summary>
    private static string TrimForGestores(string value, int maxLength)
    {
        var normalized = value.Trim();
        return normalized.Length <= maxLength
            ? normalized
            : normalized[^maxLength..];
    }

    /// <summary>
    /// Reads one product by id, with the same activity and branch-price filters as the search,
    /// inside the caller's transaction. It returns null when the product is missing, inactive or
    /// has no price row for the branch.
    /// </summary>
    private static async Task<FiscalEntryGestoresProductOptionDto?> ReadActiveProductForLinkAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string branchId,
        long productId,
        CancellationToken cancellationToken)
    {
        const string sql = """
            select
                pr.id_produto,
                pr.cod_produto,
                coalesce(pr.desc_produto, ''),
                coalesce(nullif(pr.cod_barra, ''), nullif(pr.cbarra, ''), nullif(pr.eantrib, ''), ''),
                coalesce(pp.preco_compra, pr.preco_compra, 0),
                coalesce(pp.preco_venda, pr.preco_venda, 0)
            from est_produto pr
            join est_produto_preco pp on pp.id_produto = pr.id_produto
                                    and pp.cod_filial::text = @branch_id
            where pr.id_produto = @product_id
              and coalesce(pr.sit, 'A') = 'A'
              and coalesce(pr.inativo, 'N') not in ('S', '1', 'T')
              and pr.data_ex is null
            limit 1;
            """;
        await using var command = new NpgsqlCommand(sql, connection, transaction);
        command.Parameters.Add("branch_id", NpgsqlDbType.Text).Value = branchId;
        // Convert.ToInt32 throws OverflowException for an id outside the int range instead of
        // querying.
        command.Parameters.Add("product_id", NpgsqlDbType.Integer).Value = Convert.ToInt32(productId, CultureInfo.InvariantCulture);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken)
            ? new FiscalEntryGestoresProductOptionDto(
                reader.GetInt32(0),
                reader.GetInt32(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetDecimal(4),
                reader.GetDecimal(5))
            : null;
    }
}
