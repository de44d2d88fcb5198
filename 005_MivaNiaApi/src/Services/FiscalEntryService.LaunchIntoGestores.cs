/*
 * Takes a stored fiscal entry document, held as JSON, and writes it into the Gestores PostgreSQL
 * database as an entry note with items and stock movements. When the linked operation bills, it
 * also writes installments, payables and cost apportionments. LaunchIntoGestoresAsync first checks
 * the document, the operation link and the supplier, and resolves entry CFOPs outside any
 * transaction. It then does all inserts on one connection and transaction, in order: duplicate
 * check, operation, items, cost-safety checks, header, items and stock, then financial records.
 * The static helpers normalize tax codes, documents, dates and quantities, and build the
 * cost-safety messages that can block a launch.
 */
using System.Globalization;
using System.Text.Json;
using Dapper;
using MivaNia.Api.Models;
using Npgsql;

namespace MivaNia.Api.Services;

public sealed partial class FiscalEntryService : IFiscalEntryService
{
    /// <summary>
    /// Trims, lowercases and turns hyphens into underscores before matching, so
    /// "Product-Supplier-List" becomes "product_supplier_list" and maps to the supplier-list mode.
    /// Null or blank input means the XML mode. Any value not listed throws, so callers passing an
    /// unknown stored mode fail instead of falling back.
    /// </summary>
    private static string NormalizeTaxRuleMode(string? value)
    {
        var normalized = value?.Trim().ToLowerInvariant().Replace("-", "_") ?? string.Empty;

        return normalized switch
        {
            "" or TaxRuleModeXml => TaxRuleModeXml,
            TaxRuleModeProductAll => TaxRuleModeProductAll,
            TaxRuleModeProductSuppliers => TaxRuleModeProductSuppliers,
            "product_supplier_list" or "normal_except_suppliers" => TaxRuleModeProductSuppliers,
            _ => throw new InvalidOperationException("Modo tributario invalido para o vinculo CFOP.")
        };
    }

    /// <summary>
    /// Splits on commas, semicolons and whitespace, keeps only digits, and drops entries that are
    /// not 11 or 14 digits long. It then removes duplicates and sorts ordinally, so
    /// "12.345.678/0001-90; 123" becomes "12345678000190". Blank input returns an empty string.
    /// </summary>
    private static string NormalizeSupplierDocumentList(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return string.Join(
            ",",
            value
                .Split(new[] { ',', ';', '\n', '\r', '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(OnlyDigits)
                .Where(document => document.Length is 11 or 14)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(document => document, StringComparer.Ordinal));
    }

    /// <summary>
    /// The all-products mode always applies the product rule. The supplier-list mode applies it
    /// only when the supplier's digits match an entry in the normalized list. Every other mode
    /// returns false. An invalid mode throws through NormalizeTaxRuleMode.
    /// </summary>
    private static bool ShouldUseProductTaxRule(FiscalEntryOperationRuleDto? rule, string? supplierDocument)
    {
        var mode = NormalizeTaxRuleMode(rule?.TaxRuleMode);

        if (mode == TaxRuleModeProductAll)
        {
            return true;
        }

        if (mode != TaxRuleModeProductSuppliers)
        {
            return false;
        }

        var document = OnlyDigits(supplierDocument);

        // A supplier with no digits can never match the list, so the product rule is not used.
        if (string.IsNullOrWhiteSpace(document))
        {
            return false;
        }

        return NormalizeSupplierDocumentList(rule?.ProductRuleSupplierDocuments)
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Contains(document, StringComparer.Ordinal);
    }

    /// <summary>
    /// Builds the rule from the CFOP digits and the three-digit CST only. The result is null unless
    /// both are non-empty; for example CFOP "1.102" with CST "60" gives ("1102", "060").
    /// </summary>
    private static LaunchProductTaxRule? ResolveProductPurchaseTaxRule(string? cfop, string? cst, string? csosn)
    {
        _ = csosn;

        var productRuleCfop = OnlyDigits(cfop);
        var productRuleCst = NormalizeThreeDigitTaxCode(cst);

        if (!string.IsNullOrWhiteSpace(productRuleCfop) && !string.IsNullOrWhiteSpace(productRuleCst))
        {
            return new LaunchProductTaxRule(productRuleCfop, productRuleCst);
        }

        return null;
    }

    /// <summary>
    /// Keeps only the characters char.IsDigit accepts, so separators such as dots, slashes and
    /// dashes are dropped. Null or whitespace returns an empty string.
    /// </summary>
    private static string OnlyDigits(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : new string(value.Where(char.IsDigit).ToArray());
    }

    /// <summary>
    /// A value that holds exactly 44 digits is returned as digits only. Anything else comes back as
    /// the trimmed original text, so a key of the wrong length is not silently shortened.
    /// </summary>
    private static string NormalizeFiscalAccessKey(string? value)
    {
        var digits = OnlyDigits(value);

        return digits.Length == 44 ? digits : (value ?? string.Empty).Trim();
    }

    /// <summary>
    /// Matches either of the two spellings of the marker text, ignoring case, anywhere in the
    /// response body.
    /// </summary>
    private static bool IsFiscalEntryStatusUnavailableResponse(string body)
    {
        return body.Contains("nota_escrituacao_nao_disponivel", StringComparison.OrdinalIgnoreCase)
               || body.Contains("nota_escrituracao_nao_disponivel", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Empty input stays empty. Up to three digits are left-padded with zeros, so "0" becomes "000"
    /// and "60" becomes "060". Longer input keeps its last three digits, so "1060" becomes "060".
    /// </summary>
    private static string NormalizeThreeDigitTaxCode(string? value)
    {
        var digits = OnlyDigits(value);

        return digits.Length switch
        {
            0 => string.Empty,
            <= 3 => digits.PadLeft(3, '0'),
            _ => digits[^3..]
        };
    }

    /// <summary>
    /// Blank input defaults to "01". Only the last two digits are kept, so "052" becomes "52",
    /// which the table maps to "02". The map turns 50–55 into 00–05 and 99 into 49. A single digit
    /// such as "7" is padded to "07".
    /// </summary>
    private static string NormalizeIpiEntryCst(string? value)
    {
        var digits = OnlyDigits(value);

        if (digits.Length == 0)
        {
            return "01";
        }

        if (digits.Length > 2)
        {
            digits = digits[^2..];
        }

        return digits switch
        {
            "50" => "00",
            "51" => "01",
            "52" => "02",
            "53" => "03",
            "54" => "04",
            "55" => "05",
            "99" => "49",
            _ => digits.Length == 1 ? digits.PadLeft(2, '0') : digits
        };
    }

    /// <summary>
    /// Blank input stays empty, and only the last two digits are kept. Padding runs before the
    /// mapping, so "1" becomes "01" and then "50". Codes 01, 02 and 03 all become "50", and any
    /// other code passes through unchanged.
    /// </summary>
    private static string NormalizePisCofinsEntryCst(string? value)
    {
        var digits = OnlyDigits(value);

        if (digits.Length == 0)
        {
            return string.Empty;
        }

        if (digits.Length > 2)
        {
            digits = digits[^2..];
        }

        digits = digits.Length == 1 ? digits.PadLeft(2, '0') : digits;

        return digits is "01" or "02" or "03" ? "50" : digits;
    }

    /// <summary>
    /// After trimming, "S", "1" or "T" in any case counts as yes. Null or any other text counts as
    /// no.
    /// </summary>
    private static bool IsYes(string? value)
    {
        return value?.Trim().Equals("S", StringComparison.OrdinalIgnoreCase) == true ||
               value?.Trim().Equals("1", StringComparison.OrdinalIgnoreCase) == true ||
               value?.Trim().Equals("T", StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Returns the names of the flags that IsYes accepts, in a fixed order. For example, grade "S"
    /// and lote "1" give ["grade", "lote"].
    /// </summary>
    private static string[] UnsupportedProductSpecialFlowFlags(string? grade, string? serial, string? lote, string? combustivel)
    {
        return new[]
            {
                ("grade", grade),
                ("serial", serial),
                ("lote", lote),
                ("combustivel", combustivel)
            }
            .Where(flag => IsYes(flag.Item2))
            .Select(flag => flag.Item1)
            .ToArray();
    }

    /// <summary>
    /// Truncates toward zero at the given number of decimals, so 1.239 becomes 1.23 and -1.239
    /// becomes -1.23.
    /// </summary>
    private static decimal Truncate(decimal value, int decimals)
    {
        var factor = (decimal)Math.Pow(10, decimals);
        return Math.Truncate(value * factor) / factor;
    }

    private static decimal DecimalOrZero(decimal? value) => value ?? 0;

    /// <summary>
    /// Id = branch × multiplier + code; branch 3, code 42, multiplier 100000 gives 300042. Ids stay
    /// distinct per branch only while code stays below the multiplier. The checked context throws
    /// OverflowException if the result does not fit in an int.
    /// </summary>
    private static int ComposeGestoresId(int branchId, int code, int multiplier) => checked(branchId * multiplier + code);

    /// <summary>
    /// Tries the eight-digit day-month-year layout first. If that fails, it falls back to a general
    /// invariant-culture parse that also reads ISO text. Anything else gives null.
    /// </summary>
    private static DateOnly? ParseMixDate(string? value)
    {
        if (DateOnly.TryParseExact(value, "ddMMyyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
        {
            return parsed;
        }

        return DateOnly.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var plain) ? plain : null;
    }

    /// <summary>
    /// Uses a general invariant-culture parse and returns null when parsing fails.
    /// </summary>
    private static DateOnly? ParseIsoDate(string? value)
    {
        return DateOnly.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Uses QTD when it is positive, otherwise QTD_ITEM. A missing value counts as zero.
    /// </summary>
    private static decimal ReadFiscalEntryItemQuantity(JsonElement item)
    {
        var quantity = DecimalOrZero(item.GetDecimalOrNull("QTD"));

        return quantity > 0 ? quantity : DecimalOrZero(item.GetDecimalOrNull("QTD_ITEM"));
    }

    /// <summary>
    /// A fraction of zero or less is treated as 1. Type "D" divides and every other type
    /// multiplies, then the result is rounded to six decimals away from zero. For example, quantity
    /// 10 with fraction 12 gives 120 for "M" and 0.833333 for "D".
    /// </summary>
    private static decimal ConvertFiscalEntryQuantity(decimal quantity, decimal fraction, string fractionType)
    {
        var fractionValue = fraction <= 0 ? 1 : fraction;
        var converted = fractionType.Trim().Equals("D", StringComparison.OrdinalIgnoreCase)
            ? quantity / fractionValue
            : quantity * fractionValue;

        return Math.Round(converted, 6, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Unit value = total ÷ converted quantity, rounded to six decimals; total 120 over 120 units
    /// gives 1. A zero quantity falls back to the given unit value instead of dividing by zero.
    /// </summary>
    private static decimal CalculateConvertedUnitValue(decimal total, decimal unitValue, decimal convertedQuantity)
    {
        return convertedQuantity == 0
            ? unitValue
            : Math.Round(total / convertedQuantity, 6, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Checks the items in order and collects at most one blocker per item. An item without
    /// NUM_ITEM is labelled "?".
    /// </summary>
    private static IReadOnlyList<ProductCostSafetyBlocker> ValidateLaunchProductCosts(IReadOnlyList<LaunchItem> items)
    {
        var blockers = new List<ProductCostSafetyBlocker>();

        foreach (var item in items)
        {
            var itemNumber = item.Raw.GetIntOrNull("NUM_ITEM")?.ToString(CultureInfo.InvariantCulture) ?? "?";
            AddProductCostSafetyBlockers(
                blockers,
                itemNumber,
                item.ProductCode,
                item.Description,
                item.ConvertedUnitValue,
                item.SalePrice,
                item.CostPrice,
                item.PurchasePrice,
                item.Fraction,
                item.FractionType);
        }

        return blockers;
    }

    /// <summary>
    /// Hard reasons are a cost of zero or less, a missing sale price, or a cost above the sale
    /// price. Soft reasons are no earlier cost, or a cost more than double or less than half the
    /// earlier cost. All reasons for one item are joined with " e " into one blocker, marked hard
    /// if any hard reason applied.
    /// </summary>
    private static void AddProductCostSafetyBlockers(
        List<ProductCostSafetyBlocker> blockers,
        string itemNumber,
        int productCode,
        string description,
        decimal convertedUnitValue,
        decimal salePrice,
        decimal costPrice,
        decimal purchasePrice,
        decimal fraction,
        string fractionType)
    {
        var reasons = new List<string>();
        var hardBlock = false;

        if (convertedUnitValue <= 0)
        {
            reasons.Add("ficou sem custo calculado");
            hardBlock = true;
        }

        if (salePrice <= 0)
        {
            reasons.Add("nao possui preco de venda cadastrado");
            hardBlock = true;
        }
        else if (convertedUnitValue > salePrice)
        {
            reasons.Add($"ficou maior que o preco de venda {FormatCurrency(salePrice)}");
            hardBlock = true;
        }

        // The cost price is preferred; the purchase price is used only when the cost price is not
        // positive. For example, cost 5 against an earlier cost of 2 exceeds 4, which adds the
        // soft "more than double" reason.
        var comparisonCost = costPrice > 0 ? costPrice : purchasePrice;

        if (comparisonCost <= 0)
        {
            reasons.Add("nao possui custo anterior para comparacao");
        }
        else if (convertedUnitValue > comparisonCost * 2)
        {
            reasons.Add($"ficou mais que o dobro do custo anterior {FormatCurrency(comparisonCost)}");
        }
        else if (convertedUnitValue < comparisonCost / 2)
        {
            reasons.Add($"ficou menor que metade do custo anterior {FormatCurrency(comparisonCost)}");
        }

        // An item with no reasons adds no blocker, so an empty list means every item passed.
        if (reasons.Count == 0)
        {
            return;
        }

        blockers.Add(new ProductCostSafetyBlocker(
            $"Item {itemNumber}: custo calculado {FormatCurrency(convertedUnitValue)} do produto {productCode} - {description} {string.Join(" e ", reasons)}. Fracao {FormatDecimal(fraction)} tipo {FirstNotBlank(fractionType, "M")}.",
            hardBlock));
    }

    /// <summary>
    /// Formats as Brazilian currency with two decimals and a comma as the decimal separator.
    /// </summary>
    private static string FormatCurrency(decimal value)
    {
        return value.ToString("C2", CultureInfo.GetCultureInfo("pt-BR"));
    }

    /// <summary>
    /// Shows up to four decimals without trailing zeros in Brazilian format, so 12.5 becomes
    /// "12,5".
    /// </summary>
    private static string FormatDecimal(decimal value)
    {
        return value.ToString("0.####", CultureInfo.GetCultureInfo("pt-BR"));
    }

    /// <summary>
    /// Returns the digits of the first item whose property is not blank. It returns an empty string
    /// when the element is not an array or no item has the property.
    /// </summary>
    private static string FirstItemText(JsonElement items, string property)
    {
        if (items.ValueKind != JsonValueKind.Array)
        {
            return string.Empty;
        }

        foreach (var item in items.EnumerateArray())
        {
            var value = item.GetStringOrDefault(property);

            if (!string.IsNullOrWhiteSpace(value))
            {
                return OnlyDigits(value);
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Cuts the text to maxLength and then appends "...", so a shortened result is maxLength + 3
    /// characters long.
    /// </summary>
    private static string Shorten(string value, int maxLength)
    {
        return value.Length > maxLength ? value[..maxLength] + "..." : value;
    }

    private async Task<long> LaunchIntoGestoresAsync(
        MivaNia.Api.Models.IntegrationSettingsDto settings,
        long documentId,
        CancellationToken cancellationToken)
    {
        var stored = await ReadStoredDocumentAsync(settings.Gestores, documentId, cancellationToken);
        var root = stored.RawJson;
        var fiscalDocument = root.GetPropertyOrDefault("DocumentoFiscal");
        var emitter = root.GetPropertyOrDefault("Emitente");
        var items = root.GetPropertyOrDefault("Itens");
        var duplicatas = root.GetPropertyOrDefault("DUPLICATAS");

        // A missing, non-array or empty Itens section stops the launch before any database work.
        if (items.ValueKind != JsonValueKind.Array || !items.EnumerateArray().Any())
        {
            throw new InvalidOperationException("A nota fiscal nao trouxe itens para lancamento no Gestores.");
        }

        // The CFOP block check uses only the JSON, so a blocked note fails before the supplier
        // lookup or a connection is opened.
        var blockedCfops = CfopsBlockedForFiscalEntry(items);

        if (blockedCfops.Count > 0)
        {
            throw new InvalidOperationException(BuildFiscalEntryCfopBlockedMessage(blockedCfops));
        }

        // The branch is stored as text but must be an integer, because every Gestores id built
        // below is derived from it.
        if (!int.TryParse(stored.BranchId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var branchId))
        {
            throw new InvalidOperationException("Filial da nota fiscal nao e numerica.");
        }

        if (stored.OperationRule?.GestoresOperationId is null)
        {
            throw new InvalidOperationException("A nota fiscal precisa estar vinculada a uma operacao do Gestores antes de lancar.");
        }

        var operationId = stored.OperationRule.GestoresOperationId.Value;
        // Uses CHV_NFE and falls back to the stored access key. This key is used for the duplicate
        // check.
        var accessKey = NormalizeFiscalAccessKey(fiscalDocument.GetStringOrDefault("CHV_NFE", stored.AccessKey));
        var number = fiscalDocument.GetStringOrDefault("NUM_DOC", "");
        var model = fiscalDocument.GetStringOrDefault("COD_MOD", "");
        var series = fiscalDocument.GetStringOrDefault("SER", "");
        // The issue date comes from DT_DOC and falls back to today. The entry date is always the
        // server's local current date.
        var today = DateOnly.FromDateTime(DateTime.Today);
        var issueDate = ParseMixDate(fiscalDocument.GetStringOrDefault("DT_DOC", "")) ?? today;
        var entryDate = today;
        var totalNote = DecimalOrZero(fiscalDocument.GetDecimalOrNull("VL_DOC"));
        // A blank emitter document skips the lookup and leaves supplierId null, which then throws
        // below.
        var supplierCnpj = OnlyDigits(emitter.GetStringOrDefault("CNPJ_CPF", ""));
        var supplierId = string.IsNullOrWhiteSpace(supplierCnpj)
            ? null
            : await ResolveSupplierIdAsync(settings.Gestores, supplierCnpj, cancellationToken);

        if (supplierId is null)
        {
            throw new InvalidOperationException("Fornecedor do emitente nao encontrado no Gestores.");
        }

        // The product-rule decision is made once for the whole note from the supplier, then passed
        // to every item.
        var useProductTaxRule = ShouldUseProductTaxRule(stored.OperationRule, supplierCnpj);

        var itemArray = items.EnumerateArray().ToArray();
        // Entry CFOPs are resolved by item CFOP digits before the transaction opens. Each item is
        // checked against this map inside the loop.
        var itemEntryCfops = await ResolveItemEntryCfopsAsync(settings.Gestores, stored.BranchId, itemArray, cancellationToken);

        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Gestores(settings.Gestores));
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        // The committed flag keeps the catch from rolling back when the post-commit status update
        // fails.
        var committed = false;

        try
        {
            // The duplicate check runs inside the transaction, so it sees the same connection
            // state the inserts will use.
            if (await EntryExistsForLaunchAsync(connection, transaction, branchId, supplierId.Value, accessKey, number, model, series, cancellationToken))
            {
                throw new InvalidOperationException("A nota fiscal ja existe no Gestores. Remova a pendencia da fila ou exclua/cancele a nota no Gestores antes de relancar.");
            }

            var operation = await ReadLaunchOperationAsync(connection, transaction, branchId, operationId, cancellationToken)
                            ?? throw new InvalidOperationException("Operacao fiscal do Gestores nao encontrada ou inativa.");
            // The entry CFOP stored on the operation record is replaced with the digits from the
            // linked rule before items are resolved.
            operation = operation with { EntryCfop = OnlyDigits(stored.OperationRule.EntryCfop) };

            // Only operations that move stock, have a default stock location, a chart of accounts
            // and a cost center are accepted. This is checked before any codes are reserved.
            if (!operation.MovimentaEstoque)
            {
                throw new InvalidOperationException("A operacao fiscal vinculada nao movimenta estoque. Este primeiro lancamento direto aceita somente operacao de entrada com estoque.");
            }

            if (operation.LocalId is null)
            {
                throw new InvalidOperationException("A operacao fiscal nao possui local de estoque padrao.");
            }

            if (operation.PlanAccountId is null || operation.CostCenterId is null)
            {
                throw new InvalidOperationException("A operacao fiscal precisa ter plano de contas e centro de custos para gerar financeiro/rateio.");
            }

            var financialDefaults = await ReadLaunchFinancialDefaultsAsync(connection, transaction, branchId, operationId, operation, cancellationToken);
            var accountingPlanId = await ReadLaunchAccountingPlanIdAsync(
                connection,
                transaction,
                branchId,
                operation,
                OnlyDigits(stored.OperationRule.EntryCfop),
                cancellationToken);
            var launchItems = new List<LaunchItem>();

            // Items are resolved in document order. The first one without a mapped entry CFOP
            // throws, which ends the whole launch and rolls it back.
            foreach (var item in itemArray)
            {
                var cfop = OnlyDigits(item.GetStringOrDefault("CFOP", ""));

                if (string.IsNullOrWhiteSpace(cfop) || !itemEntryCfops.TryGetValue(cfop, out var entryCfop))
                {
                    var itemNumber = item.GetIntOrNull("NUM_ITEM")?.ToString(CultureInfo.InvariantCulture) ?? "?";
                    throw new InvalidOperationException($"Item {itemNumber} nao possui CFOP de entrada resolvido.");
                }

                var launchItem = await ResolveLaunchItemAsync(
                    connection,
                    transaction,
                    branchId,
                    supplierId.Value,
                    item,
                    entryCfop,
                    operation.LocalId.Value,
                    useProductTaxRule,
                    cancellationToken);

                launchItems.Add(launchItem);
            }

            var costSafetyBlockers = ValidateLaunchProductCosts(launchItems);
            // Hard blockers always stop the launch. Soft blockers stop it only when the document
            // has not been manually released; with ManualReleased set, a note with only soft
            // blockers goes ahead.
            var hardCostSafetyErrors = costSafetyBlockers
                .Where(blocker => blocker.HardBlock || !stored.ManualReleased)
                .Select(blocker => blocker.Message)
                .ToArray();

            if (hardCostSafetyErrors.Length > 0)
            {
                // The hint advises the manual release only when no hard blocker exists, since a
                // release cannot override a hard blocker.
                var suffix = costSafetyBlockers.Any(blocker => blocker.HardBlock)
                    ? " Corrija a fracao/tipo de fracao do vinculo ou o cadastro de preco no Gestores e revalide antes de lancar."
                    : " Corrija a fracao/tipo de fracao do vinculo no Gestores e revalide, ou use Liberar somente apos conferir e autorizar este custo.";

                throw new InvalidOperationException(string.Join(" ", hardCostSafetyErrors) + suffix);
            }

            var parcels = BuildLaunchParcels(duplicatas, number, entryDate, totalNote);
            // Financial records are written only when the operation bills and is not marked as
            // having no payment. In that case at least one parcel is required.
            var shouldGenerateFinancial = operation.GeraFaturamento && !operation.SemPagamento;

            if (shouldGenerateFinancial && parcels.Count == 0)
            {
                throw new InvalidOperationException("A operacao gera financeiro, mas a nota nao possui parcela ou valor para faturar.");
            }

            // Each record reserves a code for its table inside the transaction. Its id is built as
            // branch × multiplier + code: 100000 for most tables and 1000000 for items.
            var noteCode = await ReserveGestoresCodeAsync(connection, transaction, branchId, "mv_nota_entrada", cancellationToken);
            var noteId = ComposeGestoresId(branchId, noteCode, 100_000);

            await InsertGestoresEntryHeaderAsync(
                connection,
                transaction,
                noteId,
                noteCode,
                branchId,
                operation,
                financialDefaults,
                accountingPlanId,
                supplierId.Value,
                fiscalDocument,
                launchItems,
                parcels,
                shouldGenerateFinancial,
                issueDate,
                entryDate,
                cancellationToken);

            var lossDocuments = new Dictionary<LossDocumentKey, int>();

            // The header is inserted before any item. The lossDocuments dictionary is shared
            // across all items, so its entries carry over from one item to the next. Each item
            // gets its code and id just before its own insert.
            foreach (var item in launchItems)
            {
                var itemCode = await ReserveGestoresCodeAsync(connection, transaction, branchId, "mv_nota_entrada_itens", cancellationToken);
                item.ItemCode = itemCode;
                item.ItemId = ComposeGestoresId(branchId, item.ItemCode, 1_000_000);
                await InsertGestoresEntryItemAsync(connection, transaction, noteId, branchId, operation, item, cancellationToken);
                await InsertLaunchStockMovementsAsync(connection, transaction, noteId, branchId, item, entryDate, lossDocuments, cancellationToken);
            }

            if (shouldGenerateFinancial)
            {
                // For each parcel, three records are written: an entry installment, a payable
                // linked to that installment, and a payable cost apportionment for the parcel's
                // value.
                foreach (var parcel in parcels)
                {
                    var entryInstallmentCode = await ReserveGestoresCodeAsync(connection, transaction, branchId, "mv_nota_entrada_faturamento", cancellationToken);
                    var entryInstallmentId = ComposeGestoresId(branchId, entryInstallmentCode, 100_000);
                    await InsertEntryInstallmentAsync(connection, transaction, entryInstallmentId, noteId, branchId, parcel, cancellationToken);

                    var payableCode = await ReserveGestoresCodeAsync(connection, transaction, branchId, "ctp_documento", cancellationToken);
                    var payableId = ComposeGestoresId(branchId, payableCode, 100_000);
                    await InsertPayableAsync(
                        connection,
                        transaction,
                        payableId,
                        payableCode,
                        entryInstallmentId,
                        noteId,
                        branchId,
                        supplierId.Value,
                        financialDefaults,
                        operation,
                        parcel,
                        issueDate,
                        cancellationToken);

                    var payableCostRateioCode = await ReserveGestoresCodeAsync(connection, transaction, branchId, "ctp_custo_rateio", cancellationToken);
                    await InsertPayableCostRateioAsync(
                        connection,
                        transaction,
                        ComposeGestoresId(branchId, payableCostRateioCode, 100_000),
                        payableId,
                        branchId,
                        operation,
                        parcel.Value,
                        cancellationToken);
                }

                // One cost apportionment for the whole note is written, using the full document
                // total instead of the parcel sum.
                var entryCostRateioCode = await ReserveGestoresCodeAsync(connection, transaction, branchId, "mv_nota_entrada_rateio_custo", cancellationToken);
                await InsertEntryCostRateioAsync(
                    connection,
                    transaction,
                    ComposeGestoresId(branchId, entryCostRateioCode, 100_000),
                    noteId,
                    branchId,
                    operation,
                    totalNote,
                    cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);
            committed = true;
            // Runs after the commit with CancellationToken.None, so a cancellation at this point
            // does not skip recording the launched status and the entry id.
            await UpdateDocumentStatusAsync(
                settings.Gestores,
                documentId,
                LaunchedStatus,
                $"Nota fiscal lancada no Gestores. ID da entrada: {noteId}.",
                FirstItemText(items, "CFOP"),
                CancellationToken.None,
                stored.OperationRule.Id,
                noteId);
            return noteId;
        }
        catch
        {
            // Rolls back only work that was not committed, then rethrows the original exception to
            // the caller.
            if (!committed)
            {
                await transaction.RollbackAsync(cancellationToken);
            }

            throw;
        }
    }

    /// <summary>
    /// Reports whether a non-'E' entry already matches, either by access key or by branch,
    /// supplier, number, model and series.
    /// </summary>
    private static async Task<bool> EntryExistsForLaunchAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        int branchId,
        long supplierId,
        string accessKey,
        string? number,
        string? model,
        string? series,
        CancellationToken cancellationToken)
    {
        // A row matches by access key only when the key is not empty, comparing it with the digits
        // of the stored chave. Otherwise it matches on the branch, supplier and number tuple,
        // where a null model or series equals an empty one. Rows with situation 'E' are ignored.
        const string sql = """
select 1
from mv_nota_entrada
where coalesce(sit, 'A') <> 'E'
  and (
        (nullif(@access_key, '') is not null and regexp_replace(coalesce(chave, ''), '[^0-9]', '', 'g') = @access_key)
     or (
            cod_filial = @cod_filial
        and id_pessoa = @supplier_id
        and numero = @number
        and coalesce(modelo, '') = coalesce(@model, '')
        and coalesce(serie, '') = coalesce(@series, '')
        )
  )
limit 1;
""";

        await using var command = new NpgsqlCommand(sql, connection, transaction);
        command.Parameters.Add("cod_filial", NpgsqlTypes.NpgsqlDbType.Integer).Value = branchId;
        command.Parameters.Add("supplier_id", NpgsqlTypes.NpgsqlDbType.Bigint).Value = supplierId;
        // The key is normalized again here, so a value that is not 44 digits is compared as
        // trimmed text against the digits-only stored key.
        command.Parameters.Add("access_key", NpgsqlTypes.NpgsqlDbType.Text).Value = NormalizeFiscalAccessKey(accessKey);
        command.Parameters.Add("number", NpgsqlTypes.NpgsqlDbType.Text).Value = number;
        command.Parameters.Add("model", NpgsqlTypes.NpgsqlDbType.Text).Value = model;
        command.Parameters.Add("series", NpgsqlTypes.NpgsqlDbType.Text).Value = series;

        // Because of "limit 1", the query returns at most one row. A null scalar means no row
        // matched.
        var scalar = await command.ExecuteScalarAsync(cancellationToken);
        return scalar != null;
    }
}
