/*
 * Immutable record carrying one branch's identity, tax registration, address, token alias and sync
 * state for monitoring, including counts of pending documents and divergences.
 */
namespace MivaNia.Api.Models;

public sealed record BranchMonitorDto(
    string Id,
    string Name,
    string LegalName,
    string TradeName,
    string Cnpj,
    string City,
    string Uf,
    decimal? SquareMeters,
    string CodMunicipio,
    string RegimeTributario,
    string Perfil,
    string TipoAtividade,
    string InscricaoEstadual,
    string Logradouro,
    string Numero,
    string Bairro,
    string TokenAlias,
    bool Enabled,
    DateTimeOffset LastSync,
    string Health,
    int PendingDocuments,
    int PendingDivergences);
