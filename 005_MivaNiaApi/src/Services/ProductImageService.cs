/*
 * Fetches a product's first active photo from the branch's Gestores database and labels it with a
 * content type taken from its leading bytes. GetAsync checks its inputs, runs one query and hands
 * the bytes to ContentType.
 */
using MivaNia.Api.Models;
using Npgsql;

namespace MivaNia.Api.Services;

/// <summary>
/// The first photo registered for a product in the Gestores catalog of the branch
/// (est_produto_foto), served with the content type its bytes show; null when there is none.
/// </summary>
public sealed class ProductImageService : IProductImageService
{
    public async Task<ProductImageContentDto?> GetAsync(GestoresConnectionSettingsDto settings, string? branchId, string? productCode, CancellationToken cancellationToken)
    {
        // Null, non-numeric, zero or negative branch ids throw before any connection opens.
        if (!int.TryParse(branchId, out var branch) || branch <= 0)
            throw new ArgumentException("Filial do produto invalida.");
        if (string.IsNullOrWhiteSpace(productCode))
            throw new ArgumentException("Codigo do produto invalido.");
        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Gestores(settings));
        await connection.OpenAsync(cancellationToken);
        // A branch that shares another's data is mapped to that branch's code. A photo with a
        // blank or missing sit counts as active, and the lowest cod_foto wins.
        await using var command = new NpgsqlCommand("""
select f.foto from est_produto_foto f
join est_produto p on p.id_produto = f.id_produto
where p.cod_filial = coalesce((select c.cod_filial from cad_filiais_compartilhar_dados c where c.filial_comp = @branch limit 1), @branch)
  and p.cod_produto::text = @code and p.data_ex is null and f.foto is not null
  and coalesce(upper(nullif(trim(to_jsonb(f)->>'sit'), '')), 'A') = 'A'
order by f.cod_foto
limit 1;
""", connection);
        command.Parameters.AddWithValue("branch", branch);
        command.Parameters.AddWithValue("code", productCode.Trim());
        // A null, non-byte or empty result gives null.
        return await command.ExecuteScalarAsync(cancellationToken) is byte[] { Length: > 0 } content
            ? new ProductImageContentDto(content, ContentType(content))
            : null;
    }

    /// <summary>
    /// An array shorter than a pattern falls through to octet-stream. The webp pattern accepts any
    /// four bytes between its two fixed groups.
    /// </summary>
    private static string ContentType(byte[] content) => content switch
    {
        [0x89, 0x50, 0x4E, 0x47, ..] => "image/png",
        [0xFF, 0xD8, ..] => "image/jpeg",
        [0x47, 0x49, 0x46, ..] => "image/gif",
        [0x42, 0x4D, ..] => "image/bmp",
        [0x52, 0x49, 0x46, 0x46, _, _, _, _, 0x57, 0x45, 0x42, 0x50, ..] => "image/webp",
        _ => "application/octet-stream"
    };
}
