/*
 * Immutable record of a branch's certificate state: branch identity, environment, Enabled and
 * HasCertificate flags, status text and message, and the certificate's subject, CNPJ and
 * thumbprint. The validity and update times are nullable, so any of them can be missing.
 */
namespace MivaNia.Api.Models;

public sealed record FiscalDocumentCertificateStatusDto(
    string BranchId,
    string BranchName,
    string Cnpj,
    string Uf,
    string Environment,
    bool Enabled,
    bool HasCertificate,
    string Status,
    string Message,
    string Subject,
    string CertificateCnpj,
    string Thumbprint,
    DateTimeOffset? ValidFrom,
    DateTimeOffset? ValidTo,
    DateTimeOffset? UpdatedAt);
