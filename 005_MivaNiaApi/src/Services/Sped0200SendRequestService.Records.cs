/*
 * Declares the private immutable records that the partial send-request service passes between
 * steps: branch credentials and token, scenario data, product tax snapshots and catalog batches.
 */
using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

public sealed partial class Sped0200SendRequestService : ISped0200SendRequestService
{
    private sealed partial record BranchSendContext(
        BranchIntegrationSettingsDto Branch,
        BranchIntegrationSettingsDto CredentialBranch,
        string Token);

    private sealed record ScenarioDefinition(
        string Ref,
        string Name,
        string Origin,
        string Output,
        string UfEntrada,
        string UfSaida);

    /// <summary>
    /// Only Ref, Name, Code and RawBody are required; the CNPJ, origin, output and UF fields
    /// default to null when omitted.
    /// </summary>
    private sealed record ScenarioInfo(
        string Ref,
        string Name,
        string Code,
        string RawBody,
        string? Cnpj = null,
        string? Origin = null,
        string? Output = null,
        string? UfEntrada = null,
        string? UfSaida = null);

    /// <summary>
    /// The collections are read-only interfaces, but each inner Dictionary can still be modified.
    /// </summary>
    private sealed record ProductTaxSnapshot(
        IReadOnlyDictionary<string, string> PisCofins,
        IReadOnlyList<Dictionary<string, string>> IcmsDetails,
        IReadOnlyDictionary<string, string> IbsCbs,
        IReadOnlyList<Dictionary<string, string>> IbsNfeDetails,
        IReadOnlyList<Dictionary<string, string>> IbsNfceDetails);

    /// <summary>
    /// Items holds string-to-object dictionaries.
    /// </summary>
    private sealed record CatalogBatchWork(
        int BatchNumber,
        int Offset,
        string PayloadFile,
        IReadOnlyList<Dictionary<string, object>> Items);
}
