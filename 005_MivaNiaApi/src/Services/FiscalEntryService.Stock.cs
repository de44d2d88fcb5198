/*
 * Writes the stock records for one launched note item, using a connection and transaction that the
 * caller owns. First it writes entry movements: one for the item's own product, or one for each
 * rentability target. If the item has a loss, it then adds a loss document line, and it can also
 * add a transfer to the loss location. Every row id comes from ComposeGestoresId, built from the
 * branch and a code that ReserveGestoresCodeAsync reserves. The caller passes the same
 * lossDocuments dictionary for every item of a launch, so each item that shares a key adds its
 * line to the loss document created for that key.
 */
using Npgsql;
using NpgsqlTypes;

namespace MivaNia.Api.Services;

/// <summary>
/// The stock side of a launched item: the entry movement, the spread over rentability targets,
/// and the loss record (with its transfer to the reason's location when the loss stays in stock).
/// Codes come from seg_tabela through ReserveGestoresCodeAsync, inside the launch transaction.
/// </summary>
public sealed partial class FiscalEntryService
{
    /// <summary>
    /// Sets item.LossId as a side effect whenever a loss document is written or reused. The caller
    /// can read it after this returns.
    /// </summary>
    private static async Task InsertLaunchStockMovementsAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        int noteId,
        int branchId,
        LaunchItem item,
        DateOnly entryDate,
        Dictionary<LossDocumentKey, int> lossDocuments,
        CancellationToken cancellationToken)
    {
        var localId = item.LocalId;
        var lossQuantity = item.LossQuantity;
        // A loss kept in stock enters with the item and is then moved to the reason's location.
        var stockQuantity = item.AddLossToStock ? item.ConvertedQuantity : item.ConvertedQuantity - lossQuantity;

        // The rentability branch enters item.RentabilityQuantity rather than stockQuantity, so the
        // loss subtraction above does not affect it.
        if (item.UsesRentability)
        {
            foreach (var target in await ReadRentabilityTargetsAsync(connection, transaction, branchId, item.ProductId, cancellationToken))
            {
                // Each target's share is rounded on its own to 4 decimals. For example, quantity
                // 10 at 33.3333 percent gives 3.33333, which rounds to 3.3333. Because of this
                // rounding, the shares need not add up to exactly the item quantity.
                var quantity = decimal.Round(item.RentabilityQuantity * target.Percentual / 100, 4, MidpointRounding.AwayFromZero);
                // The rentability row reserves its own code, separate from the movement code that
                // InsertStockMovementAsync reserves. A target therefore uses two codes from two
                // different tables.
                var rentCode = await ReserveGestoresCodeAsync(connection, transaction, branchId, "mv_nota_entrada_rentabilidade", cancellationToken);
                await ExecuteAsync(connection, transaction, """
                    insert into mv_nota_entrada_rentabilidade (id_itn_rent, cod_filial, id_nota_ent, id_item, id_produto, percentual, quantidade)
                    values (@id, @cod_filial, @id_nota_ent, @id_item, @id_produto, @percentual, @quantidade);
                    """, cancellationToken,
                    ("id", NpgsqlDbType.Integer, ComposeGestoresId(branchId, rentCode, 100_000)), ("cod_filial", NpgsqlDbType.Integer, branchId),
                    ("id_nota_ent", NpgsqlDbType.Integer, noteId), ("id_item", NpgsqlDbType.Integer, item.ItemId),
                    ("id_produto", NpgsqlDbType.Integer, target.ProductId), ("percentual", NpgsqlDbType.Numeric, target.Percentual),
                    ("quantidade", NpgsqlDbType.Numeric, quantity));
                // The movement is booked on the target product at the item's location. If the
                // product has no active targets, the loop does not run and the item gets no stock
                // movement.
                await InsertStockMovementAsync(connection, transaction, noteId, branchId, item, target.ProductId, localId, quantity, entryDate, cancellationToken);
            }
        }
        else
        {
            // For example, with ConvertedQuantity 10 and loss 2, the movement is 10 when the loss
            // stays in stock and 8 when it does not.
            await InsertStockMovementAsync(connection, transaction, noteId, branchId, item, item.ProductId, localId, stockQuantity, entryDate, cancellationToken);
        }

        // A loss record needs a positive quantity, a reason and a sector. If any of them is
        // missing, only the movements above are written and item.LossId is left as it was.
        if (lossQuantity <= 0 || item.LossReasonId is null || item.LossSectorId is null)
        {
            return;
        }

        // One loss document per note, reason and sector; each lossy item adds a line to it.
        var key = new LossDocumentKey(noteId, item.LossReasonId.Value, item.LossSectorId.Value);
        if (!lossDocuments.TryGetValue(key, out var lossId))
        {
            // The loss document code is reserved only for the first item with this key. Later
            // items reuse the cached id, so no further code is reserved.
            var lossCode = await ReserveGestoresCodeAsync(connection, transaction, branchId, "mv_perda", cancellationToken);
            lossId = ComposeGestoresId(branchId, lossCode, 10_000);
            await ExecuteAsync(connection, transaction, """
                insert into mv_perda (id_perda, cod_perda, cod_filial, id_nota_ent, id_motivo, id_setor, data, data_in, use_in)
                values (@id, @cod, @cod_filial, @id_nota_ent, @id_motivo, @id_setor, @data, current_date, 'MONITOR');
                """, cancellationToken,
                ("id", NpgsqlDbType.Integer, lossId), ("cod", NpgsqlDbType.Integer, lossCode), ("cod_filial", NpgsqlDbType.Integer, branchId),
                ("id_nota_ent", NpgsqlDbType.Integer, noteId), ("id_motivo", NpgsqlDbType.Integer, key.ReasonId),
                ("id_setor", NpgsqlDbType.Integer, key.SectorId), ("data", NpgsqlDbType.Date, entryDate));
            // Caching the id here is what lets later items in the same launch attach their lines
            // to this document instead of creating a duplicate.
            lossDocuments[key] = lossId;
        }

        item.LossId = lossId;
        // Every lossy item gets its own line with its own reserved code, even when the loss
        // document is shared.
        var lossItemCode = await ReserveGestoresCodeAsync(connection, transaction, branchId, "mv_perda_item", cancellationToken);
        await ExecuteAsync(connection, transaction, """
            insert into mv_perda_item (id_perda_item, cod_perda_item, id_perda, cod_filial, id_produto, id_item, quantidade, valor)
            values (@id, @cod, @id_perda, @cod_filial, @id_produto, @id_item, @quantidade, @valor);
            """, cancellationToken,
            ("id", NpgsqlDbType.Integer, ComposeGestoresId(branchId, lossItemCode, 100_000)), ("cod", NpgsqlDbType.Integer, lossItemCode),
            ("id_perda", NpgsqlDbType.Integer, lossId), ("cod_filial", NpgsqlDbType.Integer, branchId),
            ("id_produto", NpgsqlDbType.Integer, item.ProductId), ("id_item", NpgsqlDbType.Integer, item.ItemId),
            ("quantidade", NpgsqlDbType.Numeric, lossQuantity), ("valor", NpgsqlDbType.Numeric, item.LossValue));

        // The transfer runs only when the loss stayed in stock and the item has a loss location.
        // It moves lossQuantity from the entry location to that loss location. If there is no loss
        // location, the whole quantity stays where it entered.
        if (item.AddLossToStock && item.LossLocalId is { } lossLocalId)
        {
            var transferCode = await ReserveGestoresCodeAsync(connection, transaction, branchId, "est_movimentacao_transferencia", cancellationToken);
            await ExecuteAsync(connection, transaction, """
                insert into est_movimentacao_transferencia (id_mv_trans, cod_mv_trans, cod_filial, id_produto, id_local_origem, id_local_destino, quantidade, data, id_nota_ent, use_in)
                values (@id, @cod, @cod_filial, @id_produto, @origem, @destino, @quantidade, @data, @id_nota_ent, 'MONITOR');
                """, cancellationToken,
                ("id", NpgsqlDbType.Integer, ComposeGestoresId(branchId, transferCode, 100_000)), ("cod", NpgsqlDbType.Integer, transferCode),
                ("cod_filial", NpgsqlDbType.Integer, branchId), ("id_produto", NpgsqlDbType.Integer, item.ProductId),
                ("origem", NpgsqlDbType.Integer, localId), ("destino", NpgsqlDbType.Integer, lossLocalId),
                ("quantidade", NpgsqlDbType.Numeric, lossQuantity), ("data", NpgsqlDbType.Date, entryDate), ("id_nota_ent", NpgsqlDbType.Integer, noteId));
        }
    }

    /// <summary>
    /// Writes one movement of type 'E' at the item's converted unit value. Its id uses the
    /// 10_000_000 multiplier, while the other rows here use 100_000 or 10_000.
    /// </summary>
    private static async Task InsertStockMovementAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        int noteId,
        int branchId,
        LaunchItem item,
        int productId,
        int localId,
        decimal quantity,
        DateOnly entryDate,
        CancellationToken cancellationToken)
    {
        // The code is reserved for each movement, so a rentability item reserves one movement code
        // per target.
        var code = await ReserveGestoresCodeAsync(connection, transaction, branchId, "est_movimentacao", cancellationToken);
        await ExecuteAsync(connection, transaction, """
            insert into est_movimentacao (id, cod_filial, id_produto, id_local, tipo, quantidade, valor_unitario, data, id_nota_ent, id_item, data_in, use_in)
            values (@id, @cod_filial, @id_produto, @id_local, 'E', @quantidade, @valor_unitario, @data, @id_nota_ent, @id_item, current_date, 'MONITOR');
            """, cancellationToken,
            ("id", NpgsqlDbType.Integer, ComposeGestoresId(branchId, code, 10_000_000)), ("cod_filial", NpgsqlDbType.Integer, branchId),
            ("id_produto", NpgsqlDbType.Integer, productId), ("id_local", NpgsqlDbType.Integer, localId),
            ("quantidade", NpgsqlDbType.Numeric, quantity), ("valor_unitario", NpgsqlDbType.Numeric, item.ConvertedUnitValue),
            ("data", NpgsqlDbType.Date, entryDate), ("id_nota_ent", NpgsqlDbType.Integer, noteId), ("id_item", NpgsqlDbType.Integer, item.ItemId));
    }

    /// <summary>
    /// Follows rent.id_pro to the destination product and keeps only destinations that are active
    /// and not deleted. A null percentual reads as 0, which gives that target a zero quantity.
    /// </summary>
    private static async Task<IReadOnlyList<RentabilityTarget>> ReadRentabilityTargetsAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        int branchId,
        int productId,
        CancellationToken cancellationToken)
    {
        // Ordering by cod_produto fixes the order in which targets are processed, and therefore
        // the order in which their codes are reserved.
        await using var command = new NpgsqlCommand("""
            select dest.id_produto, dest.cod_produto, coalesce(dest.desc_produto, ''), coalesce(rent.percentual, 0)
            from est_rentabilidade rent
            join est_produto dest on dest.id_produto = rent.id_pro
            where rent.cod_filial = @cod_filial
              and rent.id_produto = @id_produto
              and coalesce(dest.sit, 'A') = 'A'
              and coalesce(dest.inativo, 'N') not in ('S', '1', 'T')
              and dest.data_ex is null
            order by dest.cod_produto;
            """, connection, transaction);
        command.Parameters.Add("cod_filial", NpgsqlDbType.Integer).Value = branchId;
        command.Parameters.Add("id_produto", NpgsqlDbType.Integer).Value = productId;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var targets = new List<RentabilityTarget>();
        while (await reader.ReadAsync(cancellationToken))
        {
            targets.Add(new RentabilityTarget(reader.GetInt32(0), reader.GetInt32(1), reader.GetString(2), reader.GetDecimal(3)));
        }

        return targets;
    }

    /// <summary>
    /// Runs a single statement inside the given transaction and discards the number of affected
    /// rows. Any database error propagates to the caller, whose transaction then holds the partial
    /// writes.
    /// </summary>
    private static async Task ExecuteAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string sql,
        CancellationToken cancellationToken,
        params (string Name, NpgsqlDbType Type, object Value)[] parameters)
    {
        await using var command = new NpgsqlCommand(sql, connection, transaction);
        // Each tuple becomes a parameter with an explicit type, so values such as decimals and
        // dates are not left for the provider to infer.
        foreach (var (name, type, value) in parameters)
        {
            command.Parameters.Add(name, type).Value = value;
        }

        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
