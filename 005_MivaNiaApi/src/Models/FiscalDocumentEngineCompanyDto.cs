/*
 * Immutable record of one company's branch, environment and certificate data: the PFX as base64
 * text with its passphrase, plus two NSU values kept as strings.
 */
namespace MivaNia.Api.Models;

public sealed record FiscalDocumentEngineCompanyDto(
    int CompanyId,
    string BranchId,
    string BranchName,
    string Cnpj,
    string Uf,
    string SefazEnvironment,
    string PfxBase64,
    string Passphrase,
    string UltNsu,
    string CteUltNsu);
