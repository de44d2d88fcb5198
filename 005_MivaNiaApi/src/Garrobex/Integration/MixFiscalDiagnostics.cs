/*
 * Declares the request, event and result records for a diagnostics command, along with its fixed
 * limits and JSON settings. Normalize turns a request into a JSON object with an extra key for the
 * target CNPJ.
 */
using System.Text.Json.Nodes;

namespace Garrobex.Integration;

public sealed record MixFiscalDiagnosticRequest(string TargetCnpj, DateTimeOffset FromUtc, DateTimeOffset ToUtc, int Limit, DateTimeOffset ExpiresAt, string RequestId);
public sealed record MixFiscalDiagnosticEvent(long Id, string Source, DateTimeOffset OccurredAt, string Status, string Phase, string Subject, string Endpoint, int? HttpStatus, int? DurationMs, int? ItemsCount, string ErrorCode);
public sealed record MixFiscalDiagnosticResult(string Capability, string TargetCnpj, DateTimeOffset FromUtc, DateTimeOffset ToUtc, DateTimeOffset CapturedAt, bool Truncated, IReadOnlyList<MixFiscalDiagnosticEvent> Events);

public static class MixFiscalDiagnosticsContract
{
    public const string Command = "get_mixfiscal_diagnostics";
    public const string Capability = "mixfiscal-diagnostics-v1";
    public const int MaxEvents = 100;
    public const int MaxBytes = 64 * 1024;
    public static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new(System.Text.Json.JsonSerializerDefaults.Web);
    public static JsonObject Normalize(MixFiscalDiagnosticRequest request)
    {
        // Web defaults give camelCase keys, so the object already holds targetCnpj, fromUtc,
        // toUtc, limit, expiresAt and requestId.
        var body = System.Text.Json.JsonSerializer.SerializeToNode(request, JsonOptions)!.AsObject();
        // Copies the same value under a second key, and targetCnpj also stays in the object.
        body["targetTenantCnpj"] = request.TargetCnpj;
        return body;
    }
}
