using System.Net.Http.Json;

namespace VallaNix;

public sealed class UpdateTelemetryClient
{
    private readonly HttpClient _httpClient;
    private readonly UpdaterOptions _options;
    private readonly ILogger<UpdateTelemetryClient> _logger;

    public UpdateTelemetryClient(HttpClient httpClient, UpdaterOptions options, ILogger<UpdateTelemetryClient> logger)
    {
        _httpClient = httpClient;
        _options = options;
        _logger = logger;
    }

    public async Task SendAsync(
        string eventType,
        string status,
        string phase,
        string? serviceName,
        string? productCode,
        string? version,
        string message,
        Exception? exception,
        CancellationToken cancellationToken)
    {
        _logger.Log(
            exception is null ? LogLevel.Information : LogLevel.Warning,
            exception,
            "Telemetria {EventType} {Status} {Phase} servico={ServiceName} produto={ProductCode} versao={Version}: {Message}",
            eventType, status, phase, serviceName, productCode, version, message);

        if (string.IsNullOrWhiteSpace(_options.TelemetryUrl))
        {
            return;
        }

        try
        {
            using var response = await _httpClient.PostAsJsonAsync(
                _options.TelemetryUrl,
                new { eventType, status, phase, serviceName, productCode, version, message, error = exception?.Message },
                cancellationToken);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Nao foi possivel enviar telemetria {EventType} para {TelemetryUrl}.", eventType, _options.TelemetryUrl);
        }
    }
}
