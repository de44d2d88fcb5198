/*
 * Looks up and saves Gestores products in PostgreSQL through Dapper. FindProductIdsAsync maps
 * barcodes to the smallest live product id on its own connection. SaveProductsAsync runs a whole
 * batch in one transaction: each product is either updated by barcode or inserted with the next
 * seg_tabela code. It returns one result per product, in input order. If anything throws before
 * the commit, disposing the uncommitted transaction rolls back the whole batch, including the
 * seg_tabela increments.
 */
using Core.Application.Abstractions;
using Core.Domain.Imports;
using Core.Domain.Settings;
using Dapper;
using Npgsql;

namespace Core.Infrastructure.Gestores;

// Grava os produtos de um lote em est_produto da filial de cadastro. Um codigo de barras ja
// cadastrado (sem data_ex) e atualizado; os demais recebem o proximo codigo de seg_tabela, com
// id_produto = cod_filial * 100000 + cod_produto.
public sealed class GestoresImportRepository : IGestoresImportRepository
{
    /// <summary>
    /// For example, branch 12 with code 345 gives id 12 * 100000 + 345 = 1200345.
    /// </summary>
    private const int ProductIdMultiplier = 100000;

    /// <summary>
    /// Barcodes with no live product are absent from the result, and repeated input barcodes
    /// collapse to one key.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, long>> FindProductIdsAsync(
        GestoresSettings settings,
        int cadastroBranch,
        IReadOnlyList<string> barcodes,
        CancellationToken cancellationToken)
    {
        await using var connection = new NpgsqlConnection(settings.ToConnectionString());
        await connection.OpenAsync(cancellationToken);
        var rows = await connection.QueryAsync<(string Barcode, long ProductId)>(new CommandDefinition(
            """
            select cod_barra, id_produto::bigint
            from est_produto
            where cod_filial = @Branch
              and cod_barra = any(@Barcodes)
              and data_ex is null
            """,
            new { Branch = cadastroBranch, Barcodes = barcodes.ToArray() },
            cancellationToken: cancellationToken));
        // When several live rows share a barcode, the smallest id wins: ids 5 and 3 give 3, the
        // same choice SaveProductsAsync makes with min().
        return rows
            .GroupBy(row => row.Barcode)
            .ToDictionary(group => group.Key, group => group.Min(row => row.ProductId));
    }

    public async Task<IReadOnlyList<GestoresProductImportResult>> SaveProductsAsync(
        GestoresSettings settings,
        GestoresProductImport import,
        CancellationToken cancellationToken)
    {
        await using var connection = new NpgsqlConnection(settings.ToConnectionString());
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        // The audit user is cut to its first 30 characters before every write in the batch.
        var auditUser = import.AuditUser.Length > 30 ? import.AuditUser[..30] : import.AuditUser;
        var results = new List<GestoresProductImportResult>();

        foreach (var product in import.Products)
        {
            var parameters = new
            {
                Branch = import.CadastroBranch,
                product.Barcode,
                product.Description,
                product.Ncm,
                product.Cest,
                product.SalePrice,
                product.CostPrice,
                AuditUser = auditUser
            };
            // The lookup runs inside the transaction, so a barcode inserted earlier in the same
            // batch is found and updated when it appears again.
            var existingId = await connection.ExecuteScalarAsync<long?>(new CommandDefinition(
                """
                select min(id_produto)::bigint
                from est_produto
                where cod_filial = @Branch
                  and cod_barra = @Barcode
                  and data_ex is null
                """,
                parameters,
                transaction,
                cancellationToken: cancellationToken));

            if (existingId is { } id)
            {
                // A blank NCM or CEST, or a null price, keeps the stored value. The description is
                // always replaced.
                await connection.ExecuteAsync(new CommandDefinition(
                    """
                    update est_produto
                       set desc_produto = @Description,
                           ncm = coalesce(nullif(@Ncm, ''), ncm),
                           cest = coalesce(nullif(@Cest, ''), cest),
                           preco_venda = coalesce(@SalePrice, preco_venda),
                           preco_custo = coalesce(@CostPrice, preco_custo),
                           data_al = current_date,
                           hora_al = localtime(0),
                           use_al = @AuditUser
                     where id_produto = @Id
                    """,
                    new { parameters.Description, parameters.Ncm, parameters.Cest, parameters.SalePrice, parameters.CostPrice, parameters.AuditUser, Id = (int)id },
                    transaction,
                    cancellationToken: cancellationToken));
                results.Add(new GestoresProductImportResult(product.Barcode, id, "updated"));
                continue;
            }

            // The increment and the read happen in one statement. The row lock PostgreSQL takes
            // stays held until commit, so a concurrent batch on the same branch waits instead of
            // reading the same seq. A branch with no seg_tabela row throws, which rolls back the
            // batch.
            var code = await connection.ExecuteScalarAsync<int?>(new CommandDefinition(
                    """
                    update seg_tabela
                       set seq = seq + 1
                     where cod_filial = @Branch
                       and tabela = 'est_produto'
                    returning seq
                    """,
                    parameters,
                    transaction,
                    cancellationToken: cancellationToken))
                ?? throw new InvalidOperationException($"Falta linha de seg_tabela para est_produto na filial {import.CadastroBranch}.");
            // checked makes an overflow throw instead of wrapping. For example, branch 21475 *
            // 100000 already exceeds int.MaxValue.
            var productId = checked(import.CadastroBranch * ProductIdMultiplier + code);

            // The barcode fills cod_barra, cbarra and eantrib, blank NCM or CEST are stored as
            // null, and the new product is written as active.
            await connection.ExecuteAsync(new CommandDefinition(
                """
                insert into est_produto (id_produto, cod_filial, cod_produto, desc_produto, cod_barra, cbarra, eantrib,
                    ncm, cest, preco_venda, preco_custo, sit, inativo, data_al, hora_al, use_al)
                values (@Id, @Branch, @Code, @Description, @Barcode, @Barcode, @Barcode,
                    nullif(@Ncm, ''), nullif(@Cest, ''), @SalePrice, @CostPrice, 'A', 'N', current_date, localtime(0), @AuditUser)
                """,
                new
                {
                    Id = productId,
                    Code = code,
                    parameters.Branch,
                    parameters.Description,
                    parameters.Barcode,
                    parameters.Ncm,
                    parameters.Cest,
                    parameters.SalePrice,
                    parameters.CostPrice,
                    parameters.AuditUser
                },
                transaction,
                cancellationToken: cancellationToken));
            results.Add(new GestoresProductImportResult(product.Barcode, productId, "created"));
        }

        // Nothing is visible to other connections until this commit, after every product has
        // succeeded.
        await transaction.CommitAsync(cancellationToken);
        return results;
    }
}
