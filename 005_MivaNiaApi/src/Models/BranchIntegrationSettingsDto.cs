/*
 * Immutable positional record of one branch's integration settings: nine required values come
 * first, then optional ones that default to null, except the two default codes.
 */
using System;

namespace MivaNia.Api.Models;

/// <summary>
/// Equality compares every field by value, so two instances holding identical settings count as
/// equal.
/// </summary>
public sealed record BranchIntegrationSettingsDto(
    string BranchId,
    string BranchName,
    string Cnpj,
    string Uf,
    string TokenAlias,
    bool Enabled,
    string Environment,
    string TestCnpj,
    string TestToken,
    decimal? SquareMeters = null,
    string? CodMunicipio = null,
    string? RegimeTributario = null,
    string? Perfil = null,
    string? TipoAtividade = null,
    string? InscricaoEstadual = null,
    string? Logradouro = null,
    string? Numero = null,
    string? Bairro = null,
    string? DefaultEntryOrigin = "ED",
    string? DefaultOutputCode = "SNC");
