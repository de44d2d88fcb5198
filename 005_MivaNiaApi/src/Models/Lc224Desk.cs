/*
 * Response records for products: a preview with per-product Applies and Status plus totals and a
 * Fingerprint, and an apply result with counts.
 */
namespace MivaNia.Api.Models;

public sealed record Lc224PreviewResponseDto(
    int CodFilialCadastro,
    int InclusionPrefixes,
    int ExceptionPrefixes,
    int Total,
    int Correct,
    int Exceptions,
    string Fingerprint,
    IReadOnlyList<Lc224ProductPreviewDto> Products);

/// <summary>
/// Keeps both the original and the canonical NCM text.
/// </summary>
public sealed record Lc224ProductPreviewDto(
    long IdProduto,
    int CodFilial,
    string CodProduto,
    string Description,
    string NcmOriginal,
    string NcmCanonical,
    bool Applies,
    string Status);

public sealed record Lc224ApplyResponseDto(
    int CodFilialCadastro,
    int MarkedYes,
    int MarkedNoException,
    string Message);
