/*
 * Checks the products behind fiscal entry items against the Gestores PostgreSQL database and turns
 * any problem into a blocker with a Portuguese message for the user. Item validation goes through
 * InspectProductLinkAsync, which tries the supplier code first and falls back to barcodes; its
 * lookups open their own connection from the settings, so they run outside any caller transaction.
 * The rentability search and product reactivation instead run on a connection and optional
 * transaction passed in by the caller, so their reads and updates share that caller's unit of
 * work. A table-registration check and static JSON and sequence-audit settings complete the
 * partial class.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using MivaNia.Api.Models;
using Npgsql;

namespace MivaNia.Api.Services;

public sealed partial class FiscalEntryService : IFiscalEntryService
{
    /// <summary>
    /// Finds products reached through est_rentabilidade (rent.id_pro) from the entry item's own
    /// product, keeping only those that are deleted, not 'A' or flagged inactive. The item's
    /// product is located by the supplier's product code, by barcode, or by a branch multi-unit
    /// barcode, and the three result sets are merged with a union.
    /// </summary>
    private static async Task<IReadOnlyList<InactiveEntryProduct>> FindInactiveRentabilityProductsForEntryItemAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction? transaction,
        string branchId,
        long? supplierId,
        string supplierCode,
        string barcode,
        bool requireActiveOrigin,
        CancellationToken cancellationToken)
    {
        // Returns an empty list without touching the database only when both keys are unusable.
        // For example, supplierId 12 with code " " and barcode "789" still queries, and only the
        // barcode branches can match.
        if (!supplierId.HasValue || string.IsNullOrWhiteSpace(supplierCode))
        {
            if (string.IsNullOrWhiteSpace(barcode))
            {
                return Array.Empty<InactiveEntryProduct>();
            }
        }

        // Both command texts are identical and differ only in whether the transaction is attached.
        // In the SQL, to_jsonb(...)->>'sit' reads the column by name, so a missing or blank value
        // defaults to 'A' (and 'N' for inativo) instead of failing. When require_active_origin is
        // false, inactive origin products are also used as starting points.
        await using var command = transaction is null
            ? new NpgsqlCommand("""
with origin_candidates as (
    select pr.id_produto
    from import_produto ip
    join est_produto pr on pr.id_produto = ip.id_produto
    join est_fornecedor ef on ef.cod_filial = ip.cod_filial
                          and ef.id_pessoa = ip.id_pessoa
                          and ef.id_produto = ip.id_produto
    where @supplier_id is not null
      and @supplier_code <> ''
      and ip.cod_filial::text = @branch_id
      and ip.id_pessoa = @supplier_id
      and ip.codfornecedor = @supplier_code
      and (
          not @require_active_origin
          or (
              coalesce(upper(nullif(trim(to_jsonb(ip)->>'sit'), '')), 'A') = 'A'
              and coalesce(upper(nullif(trim(to_jsonb(pr)->>'sit'), '')), 'A') = 'A'
              and coalesce(upper(nullif(trim(to_jsonb(pr)->>'inativo'), '')), 'N') not in ('S', '1', 'T')
              and pr.data_ex is null
          )
      )

    union

    select pr.id_produto
    from est_produto pr
    where @barcode <> ''
      and @barcode in (pr.cod_barra, pr.cbarra, pr.eantrib)
      and (
          not @require_active_origin
          or (
              coalesce(upper(nullif(trim(to_jsonb(pr)->>'sit'), '')), 'A') = 'A'
              and coalesce(upper(nullif(trim(to_jsonb(pr)->>'inativo'), '')), 'N') not in ('S', '1', 'T')
              and pr.data_ex is null
          )
      )

    union

    select pr.id_produto
    from est_produto_mult_unid mu
    join est_produto pr on pr.id_produto = mu.id_produto
    where @barcode <> ''
      and mu.cod_filial::text = @branch_id
      and mu.cod_barra = @barcode
      and (
          not @require_active_origin
          or (
              coalesce(upper(nullif(trim(to_jsonb(pr)->>'sit'), '')), 'A') = 'A'
              and coalesce(upper(nullif(trim(to_jsonb(pr)->>'inativo'), '')), 'N') not in ('S', '1', 'T')
              and pr.data_ex is null
          )
      )
),
rentability_products as (
    select distinct
        dest.id_produto,
        dest.cod_produto::text as cod_produto,
        coalesce(dest.desc_produto, '') as desc_produto,
        dest.data_ex,
        coalesce(upper(nullif(trim(to_jsonb(dest)->>'sit'), '')), 'A') as product_sit,
        coalesce(upper(nullif(trim(to_jsonb(dest)->>'inativo'), '')), 'N') as product_inactive
    from origin_candidates origin
    join est_rentabilidade rent on rent.id_produto = origin.id_produto
                                and rent.cod_filial::text = @branch_id
    join est_produto dest on dest.id_produto = rent.id_pro
)
select id_produto, cod_produto, desc_produto
from rentability_products
where data_ex is not null
   or product_sit <> 'A'
   or product_inactive in ('S', '1', 'T')
order by cod_produto;
""", connection)
            : new NpgsqlCommand("""
with origin_candidates as (
    select pr.id_produto
    from import_produto ip
    join est_produto pr on pr.id_produto = ip.id_produto
    join est_fornecedor ef on ef.cod_filial = ip.cod_filial
                          and ef.id_pessoa = ip.id_pessoa
                          and ef.id_produto = ip.id_produto
    where @supplier_id is not null
      and @supplier_code <> ''
      and ip.cod_filial::text = @branch_id
      and ip.id_pessoa = @supplier_id
      and ip.codfornecedor = @supplier_code
      and (
          not @require_active_origin
          or (
              coalesce(upper(nullif(trim(to_jsonb(ip)->>'sit'), '')), 'A') = 'A'
              and coalesce(upper(nullif(trim(to_jsonb(pr)->>'sit'), '')), 'A') = 'A'
              and coalesce(upper(nullif(trim(to_jsonb(pr)->>'inativo'), '')), 'N') not in ('S', '1', 'T')
              and pr.data_ex is null
          )
      )

    union

    select pr.id_produto
    from est_produto pr
    where @barcode <> ''
      and @barcode in (pr.cod_barra, pr.cbarra, pr.eantrib)
      and (
          not @require_active_origin
          or (
              coalesce(upper(nullif(trim(to_jsonb(pr)->>'sit'), '')), 'A') = 'A'
              and coalesce(upper(nullif(trim(to_jsonb(pr)->>'inativo'), '')), 'N') not in ('S', '1', 'T')
              and pr.data_ex is null
          )
      )

    union

    select pr.id_produto
    from est_produto_mult_unid mu
    join est_produto pr on pr.id_produto = mu.id_produto
    where @barcode <> ''
      and mu.cod_filial::text = @branch_id
      and mu.cod_barra = @barcode
      and (
          not @require_active_origin
          or (
              coalesce(upper(nullif(trim(to_jsonb(pr)->>'sit'), '')), 'A') = 'A'
              and coalesce(upper(nullif(trim(to_jsonb(pr)->>'inativo'), '')), 'N') not in ('S', '1', 'T')
              and pr.data_ex is null
          )
      )
),
rentability_products as (
    select distinct
        dest.id_produto,
        dest.cod_produto::text as cod_produto,
        coalesce(dest.desc_produto, '') as desc_produto,
        dest.data_ex,
        coalesce(upper(nullif(trim(to_jsonb(dest)->>'sit'), '')), 'A') as product_sit,
        coalesce(upper(nullif(trim(to_jsonb(dest)->>'inativo'), '')), 'N') as product_inactive
    from origin_candidates origin
    join est_rentabilidade rent on rent.id_produto = origin.id_produto
                                and rent.cod_filial::text = @branch_id
    join est_produto dest on dest.id_produto = rent.id_pro
)
select id_produto, cod_produto, desc_produto
from rentability_products
where data_ex is not null
   or product_sit <> 'A'
   or product_inactive in ('S', '1', 'T')
order by cod_produto;
""", connection, transaction);

        // Branch ids are compared as text against cod_filial::text, so the caller's string must
        // match the database's text form exactly.
        command.Parameters.Add("branch_id", NpgsqlTypes.NpgsqlDbType.Text).Value = branchId;
        // DBNull here makes the SQL guard "@supplier_id is not null" false, which switches off the
        // whole supplier-code branch of the union.
        command.Parameters.Add("supplier_id", NpgsqlTypes.NpgsqlDbType.Bigint).Value = supplierId.HasValue
            ? supplierId.Value
            : DBNull.Value;
        // Trimming turns a whitespace-only code into '', which the "<> ''" guard treats as absent.
        // An untrimmed code would also fail the exact match against codfornecedor.
        command.Parameters.Add("supplier_code", NpgsqlTypes.NpgsqlDbType.Text).Value = supplierCode.Trim();
        command.Parameters.Add("barcode", NpgsqlTypes.NpgsqlDbType.Text).Value = barcode.Trim();
        command.Parameters.Add("require_active_origin", NpgsqlTypes.NpgsqlDbType.Boolean).Value = requireActiveOrigin;

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var products = new List<InactiveEntryProduct>();
        while (await reader.ReadAsync(cancellationToken))
        {
            // Columns arrive as id, code text and description; desc_produto is already coalesced
            // to '' in SQL, so GetString does not meet a NULL there.
            products.Add(new InactiveEntryProduct(
                reader.GetInt32(0),
                reader.GetString(1),
                reader.GetString(2)));
        }

        // Rows come back ordered by cod_produto as text, so "10" sorts before "9".
        return products;
    }

    /// <summary>
    /// Reactivates one product by setting sit 'A', inativo 'N' and clearing data_ex, and stamps
    /// data_al, hora_al (seconds precision) and use_al 'MONITOR'. The WHERE clause limits the
    /// update to rows that are inactive by at least one of the same three tests the queries use.
    /// </summary>
    private static async Task<int> ActivateGestoresProductAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction? transaction,
        long productId,
        CancellationToken cancellationToken)
    {
        await using var command = new NpgsqlCommand("""
update est_produto
set sit = 'A',
    inativo = 'N',
    data_ex = null,
    data_al = current_date,
    hora_al = localtime(0),
    use_al = 'MONITOR'
where id_produto = @id_produto
  and (
      data_ex is not null
      or coalesce(upper(nullif(trim(to_jsonb(est_produto)->>'sit'), '')), 'A') <> 'A'
      or coalesce(upper(nullif(trim(to_jsonb(est_produto)->>'inativo'), '')), 'N') in ('S', '1', 'T')
  );
""", connection, transaction);

        command.Parameters.Add("id_produto", NpgsqlTypes.NpgsqlDbType.Bigint).Value = productId;
        // Returns the affected row count: 1 when the product was inactive and got reactivated, 0
        // when it was already active or the id does not exist.
        return await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Decides the single blocker for an entry item, or null when it can be used. A match by
    /// supplier code decides alone and is checked in this order: product active, import link
    /// active, supplier link present. Only when no such match exists are barcodes tried.
    /// </summary>
    private static async Task<ProductValidationBlocker?> InspectProductLinkAsync(
            GestoresConnectionSettingsDto settings,
            string branchId,
            long supplierId,
            string supplierCode,
            string barcode,
            CancellationToken cancellationToken)
    {
        // A blank supplier code makes this return null at once, so the item goes straight to the
        // barcode path.
        var supplierCandidate = await FindProductBySupplierCodeAsync(settings, branchId, supplierId, supplierCode, cancellationToken);
        if (supplierCandidate is not null)
        {
            if (!supplierCandidate.ProductActive)
            {
                return new ProductValidationBlocker(
                    ProductValidationBlockerKind.InactiveProduct,
                    supplierCandidate.ProductCode,
                    supplierCandidate.Description);
            }

            if (!supplierCandidate.ImportLinkActive)
            {
                return new ProductValidationBlocker(
                    ProductValidationBlockerKind.InactiveSupplierLink,
                    supplierCandidate.ProductCode,
                    supplierCandidate.Description);
            }

            if (!supplierCandidate.HasSupplierLink)
            {
                return new ProductValidationBlocker(
                    ProductValidationBlockerKind.MissingSupplierLink,
                    supplierCandidate.ProductCode,
                    supplierCandidate.Description);
            }

            // No blocker: the supplier-code product is active, its import link is active and an
            // est_fornecedor link exists.
            return null;
        }

        // Barcode rows always carry has_supplier_link false, so an active product found here can
        // at best yield MissingSupplierLink. The candidates' import-link flag is not consulted on
        // this path.
        var barcodeCandidates = await FindProductsByBarcodeAsync(settings, branchId, barcode, cancellationToken);
        // Example: one active product for barcode 789 gives MissingSupplierLink with its code; the
        // same product deleted gives InactiveProduct.
        if (barcodeCandidates.Count == 1)
        {
            var candidate = barcodeCandidates[0];
            return candidate.ProductActive
                ? new ProductValidationBlocker(
                    ProductValidationBlockerKind.MissingSupplierLink,
                    candidate.ProductCode,
                    candidate.Description)
                : new ProductValidationBlocker(
                    ProductValidationBlockerKind.InactiveProduct,
                    candidate.ProductCode,
                    candidate.Description);
        }

        // When several products share the barcode, none can be named, so the code and description
        // are left empty and the formatter falls back to the item's own data.
        if (barcodeCandidates.Count > 1)
        {
            return new ProductValidationBlocker(
                ProductValidationBlockerKind.MultipleBarcodeProducts,
                string.Empty,
                string.Empty);
        }

        // Also reached when both supplier code and barcode are blank, because both lookups then
        // return nothing.
        return new ProductValidationBlocker(
            ProductValidationBlockerKind.NotFound,
            string.Empty,
            string.Empty);
    }

    /// <summary>
    /// Looks up one import_produto row for branch, supplier and supplier code, with est_produto
    /// and, through a left join, est_fornecedor. Because of the left join, a missing supplier link
    /// still returns a row with has_supplier_link false.
    /// </summary>
    private static async Task<ProductValidationCandidate?> FindProductBySupplierCodeAsync(
            GestoresConnectionSettingsDto settings,
            string branchId,
            long supplierId,
            string supplierCode,
            CancellationToken cancellationToken)
    {
        // No query is made for a blank code; the caller treats null as "not found by supplier
        // code".
        if (string.IsNullOrWhiteSpace(supplierCode))
        {
            return null;
        }

        // A fresh connection per call; it is disposed when the method returns and is not part of
        // any caller transaction.
        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Gestores(settings));
        await connection.OpenAsync(cancellationToken);

        // The ORDER BY prefers a product that is not deleted, then one not flagged inactive, then
        // the lowest id, so with duplicates the most usable product is the one inspected.
        await using var command = new NpgsqlCommand("""
select
    pr.cod_produto::text,
    coalesce(pr.desc_produto, ''),
    pr.data_ex is not null as deleted,
    coalesce(upper(nullif(trim(to_jsonb(pr)->>'sit'), '')), 'A') as product_sit,
    coalesce(upper(nullif(trim(to_jsonb(pr)->>'inativo'), '')), 'N') as product_inactive,
    coalesce(upper(nullif(trim(to_jsonb(ip)->>'sit'), '')), 'A') as import_sit,
    ef.id_estfornecedor is not null as has_supplier_link
from import_produto ip
join est_produto pr on pr.id_produto = ip.id_produto
left join est_fornecedor ef on ef.cod_filial::text = @branch_id
                          and ef.id_pessoa = ip.id_pessoa
                          and ef.id_produto = ip.id_produto
where ip.cod_filial::text = @branch_id
  and ip.id_pessoa = @supplier_id
  and ip.codfornecedor = @supplier_code
order by
    case when pr.data_ex is null then 0 else 1 end,
    case when coalesce(upper(nullif(trim(to_jsonb(pr)->>'inativo'), '')), 'N') in ('S', '1', 'T') then 1 else 0 end,
    pr.id_produto
limit 1;
""", connection);

        command.Parameters.Add("branch_id", NpgsqlTypes.NpgsqlDbType.Text).Value = branchId;
        command.Parameters.Add("supplier_id", NpgsqlTypes.NpgsqlDbType.Bigint).Value = supplierId;
        command.Parameters.Add("supplier_code", NpgsqlTypes.NpgsqlDbType.Text).Value = supplierCode;

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // Column 0 is cod_produto here, so the reader uses the default offset 0; an empty result
        // gives null.
        return await reader.ReadAsync(cancellationToken)
            ? ReadProductValidationCandidate(reader)
            : null;
    }

    /// <summary>
    /// Collects every product that matches the barcode on est_produto's three barcode columns or on
    /// a branch multi-unit row. DISTINCT ON (id_produto) keeps one row per product, so the list
    /// length is the number of distinct products the caller uses to detect ambiguity.
    /// </summary>
    private static async Task<IReadOnlyList<ProductValidationCandidate>> FindProductsByBarcodeAsync(
        GestoresConnectionSettingsDto settings,
        string branchId,
        string barcode,
        CancellationToken cancellationToken)
    {
        // Blank barcodes return an empty list, which the caller reports as NotFound.
        if (string.IsNullOrWhiteSpace(barcode))
        {
            return Array.Empty<ProductValidationCandidate>();
        }

        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Gestores(settings));
        await connection.OpenAsync(cancellationToken);

        // Rows from est_produto get import_sit 'A'. Multi-unit rows get 'I' when that unit's own
        // inativo flag is S, 1 or T, so import_sit reflects the unit rather than a supplier
        // import.
        await using var command = new NpgsqlCommand("""
select distinct on (id_produto)
    id_produto,
    cod_produto,
    desc_produto,
    deleted,
    product_sit,
    product_inactive,
    import_sit,
    has_supplier_link
from (
    select
        pr.id_produto,
        pr.cod_produto::text as cod_produto,
        coalesce(pr.desc_produto, '') as desc_produto,
        pr.data_ex is not null as deleted,
        coalesce(upper(nullif(trim(to_jsonb(pr)->>'sit'), '')), 'A') as product_sit,
        coalesce(upper(nullif(trim(to_jsonb(pr)->>'inativo'), '')), 'N') as product_inactive,
        'A' as import_sit,
        false as has_supplier_link
    from est_produto pr
    where @barcode in (pr.cod_barra, pr.cbarra, pr.eantrib)
    union
    select
        pr.id_produto,
        pr.cod_produto::text as cod_produto,
        coalesce(pr.desc_produto, '') as desc_produto,
        pr.data_ex is not null as deleted,
        coalesce(upper(nullif(trim(to_jsonb(pr)->>'sit'), '')), 'A') as product_sit,
        coalesce(upper(nullif(trim(to_jsonb(pr)->>'inativo'), '')), 'N') as product_inactive,
        case
            when coalesce(upper(nullif(trim(to_jsonb(mu)->>'inativo'), '')), 'N') in ('S', '1', 'T')
                then 'I'
            else 'A'
        end as import_sit,
        false as has_supplier_link
    from est_produto_mult_unid mu
    join est_produto pr on pr.id_produto = mu.id_produto
    where mu.cod_filial::text = @branch_id
      and mu.cod_barra = @barcode
) candidates;
""", connection);

        command.Parameters.Add("branch_id", NpgsqlTypes.NpgsqlDbType.Text).Value = branchId;
        command.Parameters.Add("barcode", NpgsqlTypes.NpgsqlDbType.Text).Value = barcode;

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var candidates = new List<ProductValidationCandidate>();
        while (await reader.ReadAsync(cancellationToken))
        {
            // The query adds id_produto as column 0, so offset 1 shifts the shared layout past it.
            candidates.Add(ReadProductValidationCandidate(reader, offset: 1));
        }

        return candidates;
    }

    /// <summary>
    /// Reads the column layout shared by both lookups: code, description, deleted, product sit,
    /// product inactive flag, import sit, supplier link. offset says where the code column starts.
    /// </summary>
    private static ProductValidationCandidate ReadProductValidationCandidate(NpgsqlDataReader reader, int offset = 0)
    {
        var deleted = reader.GetBoolean(offset + 2);
        var productSit = reader.GetString(offset + 3);
        var productInactive = reader.GetString(offset + 4);
        var importSit = reader.GetString(offset + 5);
        var codProduto = reader.GetString(offset);
        var description = reader.GetString(offset + 1);
        // A product counts as active only when all three tests pass. For example, sit 'A', inativo
        // 'T' and data_ex null gives false because of the flag. The flag comparison is exact-case,
        // which works because the SQL already uppercases it.
        var productActive = !deleted
            && productSit.Equals("A", StringComparison.OrdinalIgnoreCase)
            && productInactive is not "S" and not "1" and not "T";
        // For est_produto barcode rows this is always true, since the SQL fixes import_sit to 'A'.
        var importLinkActive = importSit.Equals("A", StringComparison.OrdinalIgnoreCase);
        var hasSupplierLink = reader.GetBoolean(offset + 6);

        return new ProductValidationCandidate(codProduto, description, productActive, importLinkActive, hasSupplierLink);
    }

    private static string FormatProductBlocker(
        string itemNumber,
        string supplierCode,
        string barcode,
        string description,
        ProductValidationBlocker blocker)
    {
        // A blank item number gives the plain label "Item" rather than "Item " with a trailing
        // space.
        var itemLabel = string.IsNullOrWhiteSpace(itemNumber) ? "Item" : $"Item {itemNumber}";
        // Blockers without a product code (multiple barcode products, not found) name the item by
        // FirstNotBlank over its description, supplier code and barcode. Otherwise the Gestores
        // code and description are shown as "code - description".
        var product = string.IsNullOrWhiteSpace(blocker.ProductCode)
            ? FirstNotBlank(description, supplierCode, barcode)
            : $"{blocker.ProductCode} - {blocker.Description}";

        // Messages are in Portuguese and each ends by asking the user to fix the data and
        // revalidate. The discard arm covers NotFound and any kind not listed, and uses the item's
        // own data rather than the blocker's.
        return blocker.Kind switch
        {
            ProductValidationBlockerKind.InactiveProduct =>
                $"{itemLabel}: produto {product} esta inativo/excluido no Gestores. Reative manualmente se deseja trabalhar com ele nesta nota e depois revalide.",
            ProductValidationBlockerKind.InactiveRentabilityProduct =>
                $"{itemLabel}: produto de rentabilidade {product} esta inativo/excluido no Gestores. Reative antes de processar esta nota e depois revalide.",
            ProductValidationBlockerKind.InactiveSupplierLink =>
                $"{itemLabel}: produto {product} possui vinculo fornecedor-produto inativo no Gestores. Reative ou refaca o vinculo e depois revalide.",
            ProductValidationBlockerKind.MissingSupplierLink =>
                $"{itemLabel}: produto {product} foi localizado, mas nao possui vinculo fornecedor-produto ativo para este fornecedor. Cadastre o vinculo e depois revalide.",
            ProductValidationBlockerKind.MultipleBarcodeProducts =>
                $"{itemLabel}: o codigo de barras {barcode} encontrou mais de um produto no Gestores. Ajuste o cadastro/vinculo manualmente e depois revalide.",
            _ => $"{itemLabel}: produto {FirstNotBlank(description, supplierCode, barcode)} nao localizado no Gestores. Cadastre ou vincule o produto e depois revalide."
        };
    }

    /// <summary>
    /// Returns which of the required tables have no seg_tabela row for the branch. An empty list
    /// means all are registered.
    /// </summary>
    private static async Task<IReadOnlyList<string>> MissingSegTabelaRowsAsync(
        GestoresConnectionSettingsDto settings,
        string branchId,
        CancellationToken cancellationToken)
    {
        // These names are lowercase literals because the SQL compares them with lower(st.tabela).
        // A mixed-case entry here would never match and would always be reported missing.
        string[] required =
        [
            "mv_nota_entrada",
            "mv_nota_entrada_itens",
            "est_movimentacao",
            "mv_nota_entrada_faturamento",
            "ctp_documento",
            "ctp_custo_rateio",
            "mv_nota_entrada_rateio_custo"
        ];

        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Gestores(settings));
        await connection.OpenAsync(cancellationToken);

        // unnest expands the array into one row per table name; NOT EXISTS keeps the unregistered
        // ones, sorted by name.
        await using var command = new NpgsqlCommand("""
select required.tabela
from unnest(@tables) as required(tabela)
where not exists (
    select 1
    from seg_tabela st
    where st.cod_filial::text = @branch_id
      and lower(st.tabela) = required.tabela
)
order by required.tabela;
""", connection);

        command.Parameters.Add("branch_id", NpgsqlTypes.NpgsqlDbType.Text).Value = branchId;
        // The array type must be declared as Array | Text so Npgsql binds the string[] as text[]
        // for unnest.
        command.Parameters.Add("tables", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Text).Value = required;

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var missing = new List<string>();
        while (await reader.ReadAsync(cancellationToken))
        {
            missing.Add(reader.GetString(0));
        }

        return missing;
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; WhenWritingNull leaves null
    /// properties out of the JSON that is written.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Keyed by table name with case-insensitive lookup, so "MV_PERDA" finds the mv_perda rule.
    /// Each rule names the id column, an optional code column (null where the table has only an id
    /// column) and an integer multiplier per table.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, SequenceAuditRule> SequenceAuditRules =
        new Dictionary<string, SequenceAuditRule>(StringComparer.OrdinalIgnoreCase)
        {
            ["mv_nota_entrada"] = new SequenceAuditRule("id_nota_ent", "cod_nota_ent", 100000),
            ["mv_nota_entrada_itens"] = new SequenceAuditRule("id_item", "cod_item", 1000000),
            ["est_movimentacao"] = new SequenceAuditRule("id", null, 10000000),
            ["mv_nota_entrada_rentabilidade"] = new SequenceAuditRule("id_itn_rent", null, 100000),
            ["mv_perda"] = new SequenceAuditRule("id_perda", "cod_perda", 10000),
            ["mv_perda_item"] = new SequenceAuditRule("id_perda_item", "cod_perda_item", 100000),
            ["est_movimentacao_transferencia"] = new SequenceAuditRule("id_mv_trans", "cod_mv_trans", 100000),
            ["mv_nota_entrada_faturamento"] = new SequenceAuditRule("id_ent_fat", null, 100000),
            ["ctp_documento"] = new SequenceAuditRule("id_pagar", "cod_pagar", 100000),
            ["ctp_custo_rateio"] = new SequenceAuditRule("id_custo_rateio", null, 100000),
            ["mv_nota_entrada_rateio_custo"] = new SequenceAuditRule("id_ent_rat", null, 100000),
            ["import_produto"] = new SequenceAuditRule("id_imp_prod", "cod_imp_prod", 100000),
            ["est_fornecedor"] = new SequenceAuditRule("id_estfornecedor", "cod_estfornecedor", 100000)
        };

    private sealed partial record SequenceAuditRule(string IdColumn, string? CodeColumn, int Multiplier);
}
