/*
 * Immutable records that carry a job to the Remote Engine and its answer back. A request names the
 * job, its idempotency key, capability and mode, optional store and group identifiers and a raw
 * JSON payload. A submission pairs that request with a ticket.
 */
using System.Text.Json;

namespace Core.Domain.RemoteEngine;

public sealed record RemoteEngineJobRequest
{
    public string JobId { get; init; } = string.Empty;
    public string IdempotencyKey { get; init; } = string.Empty;
    public string Capability { get; init; } = string.Empty;
    public string Mode { get; init; } = string.Empty;
    public string? Cnpj { get; init; }
    public int? StoreId { get; init; }
    public int? BranchId { get; init; }
    public int? TargetBusinessGroupId { get; init; }
    /// <summary>
    /// Left unset, Payload is a default JsonElement whose ValueKind is Undefined, not a JSON null.
    /// </summary>
    public JsonElement Payload { get; init; }
}

public sealed record RemoteEngineJobResult
{
    public string JobId { get; init; } = string.Empty;
    public string? Status { get; init; }
    public string? Message { get; init; }
    /// <summary>
    /// Result is nullable, so a result with no body can be told apart from one whose body is JSON.
    /// </summary>
    public JsonElement? Result { get; init; }
}

/// <summary>A job with the One job ticket that the Remote Engine takes as its bearer.</summary>
public sealed record RemoteEngineJobSubmission
{
    public string Ticket { get; init; } = string.Empty;
    public RemoteEngineJobRequest Job { get; init; } = new();
}
