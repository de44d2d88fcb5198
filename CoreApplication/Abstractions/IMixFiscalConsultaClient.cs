/*
 * Two outbound clients that take their settings on every call instead of holding them. One
 * searches for products, or looks one up, in the MixFiscal consulta service. The other submits
 * Remote Engine jobs and reads a job back by its id.
 */
using Core.Domain.Products;
using Core.Domain.RemoteEngine;
using Core.Domain.Settings;

namespace Core.Application.Abstractions;

public interface IMixFiscalConsultaClient
{
    Task<IReadOnlyList<ProductLookupOption>> SearchProductsAsync(
        MixFiscalSettings settings,
        ProductLookupRequest request,
        CancellationToken cancellationToken);

    Task<ProductCandidate?> LookupProductAsync(
        MixFiscalSettings settings,
        ProductLookupRequest request,
        CancellationToken cancellationToken);
}

public interface IRemoteEngineJobClient
{
    Task<RemoteEngineJobResult> SubmitJobAsync(
        RemoteEngineSettings settings,
        RemoteEngineJobSubmission submission,
        CancellationToken cancellationToken);

    Task<RemoteEngineJobResult> GetJobAsync(
        RemoteEngineSettings settings,
        string jobId,
        CancellationToken cancellationToken);
}
