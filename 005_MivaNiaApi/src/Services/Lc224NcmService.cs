/*
 * Sorts the products of one catalog branch whose digit-only NCM starts with an inclusion prefix
 * into four statuses: correct, mark_yes, mark_no_exception and exception. An exception prefix
 * decides whether a product applies, and the stored flag decides whether it is already marked.
 * PreviewAsync builds this list on a plain connection. ApplyAsync rebuilds it inside a
 * transaction, can compare it with an earlier preview's fingerprint, and then writes only the two
 * statuses that need a change before committing.
 */
using System.Security.Cryptography;
using System.Text;
using MivaNia.Api.Models;
using Npgsql;

namespace MivaNia.Api.Services;

/// <summary>
/// LC 224/2025 participation by NCM: the products of a catalog branch whose NCM starts with an
/// inclusion prefix take participa_lei_224_2025 = 'S', unless an exception prefix matches, which
/// turns a marked product back to 'N'. The preview's fingerprint lets apply refuse a changed set.
/// </summary>
public sealed class Lc224NcmService : ILc224NcmService
{
    /// <summary>
    /// Only reads, so no transaction is opened.
    /// </summary>
    public async Task<Lc224PreviewResponseDto> PreviewAsync(GestoresConnectionSettingsDto settings, Lc224PreviewRequestDto request, CancellationToken cancellationToken)
    {
        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Gestores(settings));
        await connection.OpenAsync(cancellationToken);
        return await BuildPreviewAsync(connection, null, request.InclusionText, request.ExceptionText, request.BranchId, cancellationToken);
    }

    public async Task<Lc224ApplyResponseDto> ApplyAsync(GestoresConnectionSettingsDto settings, Lc224ApplyRequestDto request, CancellationToken cancellationToken)
    {
        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Gestores(settings));
        await connection.OpenAsync(cancellationToken);
        // The preview is rebuilt inside the transaction, so the updates use the same list the
        // fingerprint is compared against.
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        var preview = await BuildPreviewAsync(connection, transaction, request.InclusionText, request.ExceptionText, request.BranchId, cancellationToken);
        // A missing or blank fingerprint skips the comparison, and the freshly built preview is
        // applied as it is.
        if (!string.IsNullOrWhiteSpace(request.PreviewFingerprint) && request.PreviewFingerprint.Trim() != preview.Fingerprint)
            throw new ArgumentException("Os produtos mudaram desde a previa. Gere a previa novamente antes de aplicar.");

        // Sets one participation value on every product with the given status and returns the
        // number of rows updated. An empty set skips the database call.
        async Task<int> MarkAsync(string status, string value)
        {
            var ids = preview.Products.Where(product => product.Status == status).Select(product => product.IdProduto).ToArray();
            if (ids.Length == 0)
                return 0;
            await using var command = new NpgsqlCommand("update est_produto set participa_lei_224_2025 = @value where id_produto = any(@ids);", connection, transaction);
            command.Parameters.AddWithValue("value", value);
            command.Parameters.AddWithValue("ids", ids);
            return await command.ExecuteNonQueryAsync(cancellationToken);
        }

        // Rows that are correct or exception already hold the right flag and are not written.
        var markedYes = await MarkAsync("mark_yes", "S");
        var markedNo = await MarkAsync("mark_no_exception", "N");
        // A throw before this point, including the fingerprint mismatch, disposes the transaction
        // uncommitted.
        await transaction.CommitAsync(cancellationToken);
        return new Lc224ApplyResponseDto(preview.CodFilialCadastro, markedYes, markedNo,
            $"LC 224 aplicada na filial de cadastro {preview.CodFilialCadastro}: {markedYes} produto(s) marcados com Sim e {markedNo} ajustados para Nao por excecao.");
    }

    private static async Task<Lc224PreviewResponseDto> BuildPreviewAsync(NpgsqlConnection connection, NpgsqlTransaction? transaction, string? inclusionText, string? exceptionText,
        string? branchId, CancellationToken cancellationToken)
    {
        var inclusions = Prefixes(inclusionText);
        var exceptions = Prefixes(exceptionText);
        // Input with no digit tokens is rejected before any query runs.
        if (inclusions.Count == 0)
            throw new ArgumentException("Informe ao menos um NCM ou prefixo de NCM incluido na LC 224.");
        int? branch = null;
        // Text that is not numeric, or is zero or negative, throws. A blank value leaves null, so
        // the SQL falls back to the lowest active branch.
        if (!string.IsNullOrWhiteSpace(branchId))
            branch = int.TryParse(branchId.Trim(), out var parsed) && parsed > 0 ? parsed : throw new ArgumentException("Filial invalida.");

        // The catalog of the branch (the lowest active one when none is named).
        await using var command = new NpgsqlCommand("""
with branch as (select coalesce(@branch::int, (select min(cod_filial) from cad_filiais where data_ex is null)) as code),
cadastro as (select coalesce((select c.cod_filial from cad_filiais_compartilhar_dados c, branch where c.filial_comp = branch.code limit 1), (select code from branch)) as code)
select (select code from cadastro), p.id_produto, p.cod_produto::text, coalesce(p.desc_produto, ''), coalesce(p.ncm, ''), upper(coalesce(p.participa_lei_224_2025, 'N')) = 'S'
from cadastro left join est_produto p on p.cod_filial = cadastro.code and p.data_ex is null and regexp_replace(coalesce(p.ncm, ''), '[^0-9]', '', 'g') like any(@prefixes)
order by p.cod_produto;
""", connection, transaction);
        // A null branch is sent as DBNull, so the coalesce in the branch CTE takes over.
        command.Parameters.Add("branch", NpgsqlTypes.NpgsqlDbType.Integer).Value = (object?)branch ?? DBNull.Value;
        // Each prefix becomes a LIKE pattern, so "2203" becomes "2203%". It is matched against the
        // NCM with non-digits removed, so "2203.00.00" matches.
        command.Parameters.AddWithValue("prefixes", inclusions.Select(prefix => prefix + "%").ToArray());
        var cadastro = 0;
        var products = new List<Lc224ProductPreviewDto>();
        await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
        {
            while (await reader.ReadAsync(cancellationToken))
            {
                // The left join returns one row with NULL product columns when nothing matches.
                // The catalog code is still read from that row, and the row itself is skipped.
                cadastro = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
                if (reader.IsDBNull(1))
                    continue;
                var ncm = reader.GetString(4);
                var canonical = new string(ncm.Where(char.IsDigit).ToArray());
                // Exceptions are checked here, not in SQL. With inclusion "22", exception "2203"
                // and NCM "2203.10.00", applies is false.
                var applies = !exceptions.Any(canonical.StartsWith);
                var marked = reader.GetBoolean(5);
                // Applies and marked gives correct, and applies but unmarked gives mark_yes.
                // Excepted and marked gives mark_no_exception, and excepted and unmarked gives
                // exception.
                var status = applies ? (marked ? "correct" : "mark_yes") : (marked ? "mark_no_exception" : "exception");
                products.Add(new Lc224ProductPreviewDto(Convert.ToInt64(reader.GetValue(1)), cadastro, reader.GetString(2), reader.GetString(3), ncm, canonical, applies, status));
            }
        }

        // The hashed text is the inclusions line, then the exceptions line, then one "id:status"
        // line per product in cod_produto order. Changing any prefix or any product status changes
        // the lowercase hex SHA-256.
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            string.Join('\n', products.Select(product => product.IdProduto + ":" + product.Status).Prepend(string.Join(',', exceptions)).Prepend(string.Join(',', inclusions)))))).ToLowerInvariant();
        // The last two counts are the products already correct and the products an exception
        // removes.
        return new Lc224PreviewResponseDto(cadastro, inclusions.Count, exceptions.Count, products.Count, products.Count(product => product.Status == "correct"),
            products.Count(product => !product.Applies), fingerprint, products);
    }

    /// <summary>The distinct NCM prefixes of a free text (separated by blanks, commas, semicolons or lines; dots ignored).</summary>
    private static List<string> Prefixes(string? text)
        => (text ?? string.Empty).Split([' ', ',', ';', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries)
            .Select(token => new string(token.Where(char.IsDigit).ToArray()))
            .Where(prefix => prefix.Length > 0)
            .Distinct()
            .OrderBy(prefix => prefix, StringComparer.Ordinal)
            .ToList();
}
