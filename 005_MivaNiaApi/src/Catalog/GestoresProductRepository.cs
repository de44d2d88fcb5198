/*
 * Serves catalog reads and product registration against the Gestores PostgreSQL database, and each
 * public method opens its own connection from the settings passed in. Branch and brand listings,
 * barcode checks and product lookups each run one query scoped to the cadastro branch and skip
 * rows that have data_ex set. Registration runs in one transaction: it rechecks the barcode, finds
 * or creates the brand, reserves codes through NextCodeAsync, lets the tax normalization service
 * resolve rules on the same connection and transaction, then inserts into est_produto and commits.
 */
using System.Text.Json;
using Core.Domain.Gestores;
using Core.Domain.Products;
using Core.Domain.Settings;
using Dapper;
using Npgsql;

namespace MivaNia.Api.Catalog;

/// <summary>
/// The Gestores side of the catalog routes that Core reaches over loopback: branches, brands, the
/// product under a barcode in the cadastro branch's catalog, and the registration of a new product
/// (est_produto, its brand and tax rules) with codes reserved in seg_tabela.
/// </summary>
public sealed class GestoresProductRepository(Services.ProductTaxNormalizationService taxes)
{
    /// <summary>
    /// New brand and product ids are CadastroBranch * IdMultiplier + code, so branch 3 with code 42
    /// gives 300042, and the code fills the low five digits while it stays below 100000.
    /// </summary>
    private const int IdMultiplier = 100000;

    public async Task<IReadOnlyList<ProductBranch>> ListBranchesAsync(GestoresSettings settings, CancellationToken ct)
    {
        // Reading sit through to_jsonb(f) gives null rather than an error when the column is
        // absent, and null falls back to 'A'. The name falls back from trimmed fantasia to
        // razao_social to 'Filial N', and Cnpj keeps only digits, so '12.345.678/0001-90' becomes
        // '12345678000190'.
        await using var connection = await OpenAsync(settings, ct);
        // Active branches as GestoresBootstrapService reads them: no data_ex, blank sit counts as 'A'.
        return (await connection.QueryAsync<ProductBranch>(new CommandDefinition("""
            select cod_filial as Code,
                   coalesce(nullif(trim(fantasia), ''), nullif(trim(razao_social), ''), 'Filial ' || cod_filial::text) as Name,
                   regexp_replace(coalesce(cnpj, ''), '[^0-9]', '', 'g') as Cnpj
            from cad_filiais f
            where data_ex is null and coalesce(upper(nullif(trim(to_jsonb(f)->>'sit'), '')), 'A') = 'A'
            order by cod_filial
            """, cancellationToken: ct))).ToList();
    }

    public async Task<IReadOnlyList<ProductBrand>> ListBrandsAsync(GestoresSettings settings, CancellationToken ct)
    {
        await using var connection = await OpenAsync(settings, ct);
        // Only brands of the cadastro branch are listed, ordered by description, so a brand that
        // exists only in another branch does not appear.
        return (await connection.QueryAsync<ProductBrand>(new CommandDefinition("""
            select id_marca::bigint as Id, cod_marca as Code, desc_marca as Description
            from est_marca
            where cod_filial = @CadastroBranch and data_ex is null
            order by desc_marca
            """, new { settings.CadastroBranch }, cancellationToken: ct))).ToList();
    }

    public async Task<bool> IsBarcodeAvailableAsync(GestoresSettings settings, string barcode, CancellationToken ct)
    {
        await using var connection = await OpenAsync(settings, ct);
        // True when no live est_produto row of the cadastro branch has the trimmed barcode. This
        // check runs outside any transaction, so RegisterProductAsync repeats it inside its own.
        return await FindProductIdAsync(connection, null, settings.CadastroBranch, barcode, ct) is null;
    }

    /// <summary>A barcode the catalog lacks comes back with Exists false (Core reads an object, never null).</summary>
    public async Task<ProductGestoresInfo> FindProductAsync(GestoresSettings settings, string barcode, CancellationToken ct)
    {
        await using var connection = await OpenAsync(settings, ct);
        // Each Excluded flag is true when the product points at a rule id that no live row
        // matches, meaning the rule row is missing or has data_ex set. In that case the left join
        // yields a null row and the matching dictionary comes back empty. Ordering by id_produto
        // with limit 1 keeps the lowest id when the barcode repeats, so QuerySingleOrDefault sees
        // at most one row.
        var row = await connection.QuerySingleOrDefaultAsync<ProductRow>(new CommandDefinition("""
            select p.id_produto::bigint as Id, p.cod_produto as Code, p.inativo as Inativo, p.cod_barra as Barcode,
                   p.desc_produto as Description, p.ncm as Ncm, p.cest as Cest, upper(trim(u.sigla)) as Unit, m.desc_marca as Brand,
                   p.id_calc_icms is not null and i.id_calc_icms is null as IcmsExcluded,
                   p.id_figura is not null and f.id_figura is null as PisCofinsExcluded,
                   p.id_calc_ibs_cbs is not null and b.id_calc_ibs_cbs is null as IbsCbsExcluded,
                   to_jsonb(i)::text as Icms, to_jsonb(f)::text as PisCofins, to_jsonb(b)::text as IbsCbs
            from est_produto p
            left join cad_unidade u on u.id_unidade = p.id_unidade
            left join est_marca m on m.id_marca = p.id_marca
            left join cal_icms i on i.id_calc_icms = p.id_calc_icms and i.data_ex is null
            left join fis_figura f on f.id_figura = p.id_figura and f.data_ex is null
            left join cal_ibs_cbs b on b.id_calc_ibs_cbs = p.id_calc_ibs_cbs and b.data_ex is null
            where p.cod_filial = @Branch and p.cod_barra = @Barcode and p.data_ex is null
            order by p.id_produto
            limit 1
            """, new { Branch = settings.CadastroBranch, Barcode = barcode.Trim() }, cancellationToken: ct));
        // The not-found answer keeps the barcode exactly as passed, untrimmed, and leaves Exists
        // at false.
        if (row is null)
            return new ProductGestoresInfo { Barcode = barcode, Status = "Produto nao cadastrado no Gestores." };

        // Each rule row arrives as JSON holding all its columns. The descriptions below are read
        // from those dictionaries by column name and are empty when the column is absent or null.
        var icms = Columns(row.Icms);
        var pisCofins = Columns(row.PisCofins);
        var ibsCbs = Columns(row.IbsCbs);
        // Only the exact value 'S' marks the product inactive; null or any other value counts as
        // active.
        var inactive = row.Inativo == "S";
        return new ProductGestoresInfo
        {
            Exists = true,
            ProductId = row.Id,
            ProductCode = row.Code,
            Inactive = inactive,
            Barcode = row.Barcode ?? barcode,
            Description = row.Description ?? string.Empty,
            Ncm = row.Ncm ?? string.Empty,
            Cest = row.Cest ?? string.Empty,
            Unit = row.Unit ?? string.Empty,
            Brand = row.Brand ?? string.Empty,
            IcmsExcluded = row.IcmsExcluded,
            PisCofinsExcluded = row.PisCofinsExcluded,
            IbsCbsExcluded = row.IbsCbsExcluded,
            IcmsDescription = icms.GetValueOrDefault("desc_calc_icms", string.Empty),
            PisCofinsDescription = pisCofins.GetValueOrDefault("desc_figura", string.Empty),
            IbsCbsDescription = ibsCbs.GetValueOrDefault("desc_calc_ibs_cbs", string.Empty),
            Icms = icms,
            PisCofins = pisCofins,
            IbsCbs = ibsCbs,
            Status = inactive ? "Produto inativo no Gestores." : "Produto cadastrado no Gestores."
        };
    }

    public async Task<GestoresStatus> ValidateAsync(GestoresSettings settings, CancellationToken ct)
    {
        // Only NpgsqlException becomes a failed status carrying its message; cancellation and
        // other errors reach the caller.
        try
        {
            await using var connection = await OpenAsync(settings, ct);
            // A successful select 1 shows that the connection can run a query; it does not check
            // that the catalog tables exist.
            await connection.ExecuteScalarAsync<int>(new CommandDefinition("select 1", cancellationToken: ct));
            return new GestoresStatus(true, settings.Branch, settings.CadastroBranch, "Gestores conectado.");
        }
        catch (NpgsqlException ex)
        {
            return new GestoresStatus(false, settings.Branch, settings.CadastroBranch, ex.Message);
        }
    }

    /// <summary>
    /// One transaction: the barcode must be free in the cadastro branch's catalog; the brand is found
    /// by name or created; the product takes the next est_produto code of seg_tabela and links the
    /// tax rules that the registration tax resolution finds or creates for it.
    /// </summary>
    public async Task<ProductRegistrationResult> RegisterProductAsync(GestoresSettings settings, ProductRegistrationOptions options, CancellationToken ct)
    {
        var product = options.Product;
        // A non-blank AuditUser is trimmed and used as is. Otherwise the text is GESTORES:
        // followed by the Gestores user id, or by the person id when the user id is null.
        var auditUser = !string.IsNullOrWhiteSpace(options.AuditUser) ? options.AuditUser.Trim()
            : $"GESTORES:{options.AuditGestoresUserId ?? options.AuditGestoresPersonId}";
        await using var connection = await OpenAsync(settings, ct);
        // Everything below shares this transaction. If an exception is thrown before CommitAsync,
        // the transaction is disposed uncommitted, which rolls back the new brand, the seg_tabela
        // increments and any tax rows together.
        await using var transaction = await connection.BeginTransactionAsync(ct);
        // This early return happens before any write and leaves without committing. The result
        // carries the existing product id and the trimmed barcode.
        if (await FindProductIdAsync(connection, transaction, settings.CadastroBranch, product.Barcode, ct) is { } existing)
            return new ProductRegistrationResult(false, existing, "barcode_in_use",
                [$"O codigo de barras {product.Barcode.Trim()} ja esta cadastrado no Gestores (produto {existing})."], []);

        var warnings = new List<string>();
        int? brandId = null;
        if (!string.IsNullOrWhiteSpace(product.Brand))
        {
            // The brand name is matched case-insensitively and trimmed, within the cadastro branch
            // only. min(id_marca) returns the lowest id when several live brands share the name,
            // and null when none does.
            brandId = await connection.ExecuteScalarAsync<int?>(new CommandDefinition("""
                select min(id_marca) from est_marca
                where cod_filial = @Branch and data_ex is null and upper(trim(desc_marca)) = upper(trim(@Brand))
                """, new { Branch = settings.CadastroBranch, product.Brand }, transaction, cancellationToken: ct));
            if (brandId is null)
            {
                // A new brand takes the next est_marca code and an id built the same way as
                // product ids. Its creation is reported as a warning, not as a message.
                var brandCode = await NextCodeAsync(connection, transaction, settings.CadastroBranch, "est_marca", ct);
                brandId = settings.CadastroBranch * IdMultiplier + brandCode;
                await connection.ExecuteAsync(new CommandDefinition("""
                    insert into est_marca (id_marca, cod_marca, cod_filial, desc_marca, data_al, hora_al, use_al)
                    values (@Id, @Code, @Branch, @Brand, current_date, localtime(0), @AuditUser)
                    """, new { Id = brandId, Code = brandCode, Branch = settings.CadastroBranch, Brand = product.Brand.Trim(), AuditUser = auditUser },
                    transaction, cancellationToken: ct));
                warnings.Add($"Marca {product.Brand.Trim()} cadastrada no Gestores.");
            }
        }

        // The product code is reserved after any brand code, and both seg_tabela rows stay locked
        // until the commit.
        var code = await NextCodeAsync(connection, transaction, settings.CadastroBranch, "est_produto", ct);
        var productId = settings.CadastroBranch * IdMultiplier + code;
        // The tax service runs on this connection and transaction, so its inserts commit or roll
        // back with the product. Its three ids may be null, and its Changes become extra result
        // messages.
        var tax = await taxes.ResolveRegistrationAsync(connection, transaction, settings, options, null, auditUser, ct);
        // The trimmed barcode fills cod_barra, cbarra and eantrib alike. An empty Ncm or Cest is
        // stored as null, and every new product starts with sit 'A' and inativo 'N'.
        await connection.ExecuteAsync(new CommandDefinition("""
            insert into est_produto (id_produto, cod_filial, cod_produto, desc_produto, cod_barra, cbarra, eantrib, ncm, cest,
                id_marca, id_calc_icms, id_figura, id_calc_ibs_cbs, preco_venda, preco_compra, preco_custo,
                sit, inativo, data_al, hora_al, use_al)
            values (@Id, @Branch, @Code, @Description, @Barcode, @Barcode, @Barcode, nullif(@Ncm, ''), nullif(@Cest, ''),
                @BrandId, @IcmsId, @PisCofinsId, @IbsCbsId, @Price, @PurchasePrice, @CostPrice,
                'A', 'N', current_date, localtime(0), @AuditUser)
            """, new
            {
                Id = productId, Branch = settings.CadastroBranch, Code = code, Description = product.Description.Trim(),
                Barcode = product.Barcode.Trim(), product.Ncm, product.Cest, BrandId = brandId,
                IcmsId = tax.IdCalcIcms, PisCofinsId = tax.IdFigura, IbsCbsId = tax.IdCalcIbsCbs,
                product.Price, product.PurchasePrice, product.CostPrice, AuditUser = auditUser
            }, transaction, cancellationToken: ct));
        await transaction.CommitAsync(ct);
        // The first message names the reserved code and the branch; one line per tax change
        // follows it.
        return new ProductRegistrationResult(true, productId, "registered",
            [$"Produto {code} cadastrado no Gestores na filial {settings.CadastroBranch}.", .. tax.Changes.Select(change => change.Description)], warnings);
    }

    private static async Task<NpgsqlConnection> OpenAsync(GestoresSettings settings, CancellationToken ct)
    {
        var connection = new NpgsqlConnection(settings.ToConnectionString());
        await connection.OpenAsync(ct);
        return connection;
    }

    /// <summary>
    /// Works with or without a transaction. The barcode is trimmed, and min returns the lowest id
    /// among duplicates or null when there is no match.
    /// </summary>
    private static Task<long?> FindProductIdAsync(NpgsqlConnection connection, NpgsqlTransaction? transaction, int branch, string barcode, CancellationToken ct)
        => connection.ExecuteScalarAsync<long?>(new CommandDefinition("""
            select min(id_produto)::bigint from est_produto
            where cod_filial = @Branch and cod_barra = @Barcode and data_ex is null
            """, new { Branch = branch, Barcode = barcode.Trim() }, transaction, cancellationToken: ct));

    /// <summary>Reserves the next code of a table in seg_tabela (the row stays locked until the transaction ends).</summary>
    internal static async Task<int> NextCodeAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, int branch, string table, CancellationToken ct)
        => await connection.ExecuteScalarAsync<int?>(new CommandDefinition("""
            update seg_tabela set seq = seq + 1 where cod_filial = @Branch and tabela = @Table returning seq
            """, new { Branch = branch, Table = table }, transaction, cancellationToken: ct))
            ?? throw new InvalidOperationException($"Falta linha de seg_tabela para {table} na filial {branch}.");

    /// <summary>
    /// Turns a to_jsonb row into column-to-text pairs. Null input gives an empty dictionary and
    /// JSON null columns are dropped. Strings lose their quotes, while numbers keep their JSON
    /// text, so {"aliq":18,"cst":"060","obs":null} yields aliq=18 and cst=060.
    /// </summary>
    private static Dictionary<string, string> Columns(string? json)
    {
        if (json is null)
            return [];
        using var document = JsonDocument.Parse(json);
        return document.RootElement.EnumerateObject()
            .Where(property => property.Value.ValueKind != JsonValueKind.Null)
            .ToDictionary(property => property.Name, property => property.Value.ToString());
    }

    /// <summary>
    /// Dapper fills these parameters from the query's column aliases by name. Inativo stays raw
    /// text so that FindProductAsync can compare it with 'S'.
    /// </summary>
    private sealed record ProductRow(long Id, int Code, string? Inativo, string? Barcode, string? Description, string? Ncm, string? Cest,
        string? Unit, string? Brand, bool IcmsExcluded, bool PisCofinsExcluded, bool IbsCbsExcluded, string? Icms, string? PisCofins, string? IbsCbs);
}
