using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace MivaNia.Api.Models;

/// <summary>Detalhes de um endpoint consultado na conferência fiscal MIX.</summary>
public sealed record MixFiscalProductEndpointDto(
    string Endpoint,
    string Status,
    string Message,
    string? Request,
    string? Response);

/// <summary>Dados resumidos do produto na origem MIX.</summary>
public sealed record MixFiscalProductCheckDto(
    string BranchId,
    string ProductCode,
    DateTimeOffset CheckedAt,
    string Status,
    string Message,
    IReadOnlyList<MixFiscalProductEndpointDto> Endpoints,
    IReadOnlyList<ProductReturnApplicationItemDto> Applications,
    ProductMonitorDto Product);
