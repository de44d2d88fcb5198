/*
 * Immutable records for integration and communication events; communication events have a read
 * form with id and time, and a separate creation form.
 */
namespace MivaNia.Api.Models;

public sealed record IntegrationEventDto(DateTimeOffset Time, string Branch, string Title, string Detail, string State);

public sealed record CommunicationEventDto(long Id, DateTimeOffset OccurredAt, string System, string Direction, string Status, string Title, string Detail, string? BranchId, string? BranchName, int? DurationMs);

/// <summary>
/// The last four fields default to null, so callers must supply only the first five.
/// </summary>
public sealed record CommunicationEventCreateDto(string System, string Direction, string Status, string Title, string Detail, string? BranchId = null, string? BranchName = null, int? DurationMs = null, string? PointKey = null);
