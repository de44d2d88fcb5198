/*
 * Records for an activation reply: a success flag, an optional data payload and an optional error
 * message.
 */
using System.Collections.Generic;

namespace TorveRa;

internal sealed record ActivationResponse(
    bool Success,
    ActivationData? Data,
    string? Error
);

internal sealed record ActivationData(
    int StoreId,
    string? TenantCnpj,
    IReadOnlyList<string> TenantCnpjs,
    string? EngineToken,
    string OneBackendUrl,
    SyncOptions Sync,
    RemoteEngineActivationOptions RemoteEngine
);
