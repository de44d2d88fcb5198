/*
 * Immutable record holding one field's previous and returned values and status, with branch,
 * scenario, endpoint, product and raw JSON item; PersistedId defaults to 0 and ExpectedEan to
 * null.
 */
namespace MivaNia.Api.Models;

using System.Text.Json;

public sealed record MixFiscalNormalizedReturnRecord(
    string? BranchId,
    string? BranchName,
    string? BranchCnpj,
    string ScenarioCode,
    string Module,
    string EndpointName,
    string? ProductCode,
    string FieldName,
    string? Status,
    string? PreviousValue,
    string? ReturnedValue,
    JsonElement RawItem,
    long PersistedId = 0,
    string? ExpectedEan = null);
