/*
 * Bundles raw file bytes with their content type and file name.
 */
namespace MivaNia.Api.Models;

public sealed record ProductReportFileDto(
    byte[] Content,
    string ContentType,
    string FileName);
