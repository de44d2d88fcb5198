/*
 * Watches a fixed set of Windows services and tries to start any that are stopped but not
 * disabled. EnsureRunningAsync checks them one after another behind a gate that drops overlapping
 * passes. Each check stores one MonitoredService record per service in State, replacing the
 * previous one. List merges Definitions with State and gives a placeholder for services not
 * checked yet. The LastStartAttempt carried in each stored record limits start attempts to one per
 * RetryInterval.
 */
using System.ServiceProcess;

namespace TorveRa;

internal sealed record MonitoredService(
    string ServiceName,
    string DisplayName,
    string Status,
    string Detail,
    DateTimeOffset CheckedAt,
    DateTimeOffset? LastStartAttempt);

internal static class ServiceMonitor
{
    /// <summary>
    /// This order sets both the order of checks and the order List returns.
    /// </summary>
    private static readonly (string Name, string DisplayName)[] Definitions =
    [
        ("GarrobexCore", "Garrobex CORE"), ("GarrobexEngineV2", "Garrobex Engine V2"), ("VallaNix", "Garrobex Updater"), ("GarrobexMivaNia", "MivaNia Monitor API"), ("GarrobexMivaNiaMonitorNotas", "MivaNia MonitorNotas"), ("GarrobexMivaNiaSPED", "MivaNia SPED")
    ];
    private static readonly object Sync = new();
    private static readonly SemaphoreSlim CheckGate = new(1, 1);
    private static readonly Dictionary<string, MonitoredService> State = new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(1);
    public static IReadOnlyList<MonitoredService> List()
    {
        // A service with no record yet gets a placeholder whose CheckedAt is
        // DateTimeOffset.MinValue.
        lock (Sync) return Definitions.Select(definition =>
            State.TryGetValue(definition.Name, out var current) ? current : new(definition.Name, definition.DisplayName, "Aguardando verificacao", "O tray ainda nao consultou este servico.", DateTimeOffset.MinValue, null)).ToArray();
    }
    public static async Task EnsureRunningAsync()
    {
        if (!await CheckGate.WaitAsync(0)) return;
        try { foreach (var (name, display) in Definitions) await CheckServiceAsync(name, display); }
        finally { CheckGate.Release(); }
    }
    private static async Task CheckServiceAsync(string serviceName, string displayName)
    {
        var checkedAt = DateTimeOffset.UtcNow;
        try
        {
            // Reading Status for a service that is not installed throws InvalidOperationException,
            // and the outer catch reports that as not installed.
            using var service = new ServiceController(serviceName);
            if (service.Status == ServiceControllerStatus.Running)
            {
                // The previous attempt time is carried forward, so a service that was started
                // earlier keeps that timestamp.
                Save(new(serviceName, displayName, "Rodando", "Servico ativo.", checkedAt, LastStartAttempt(serviceName)));
                return;
            }
            if (StartType(service) == ServiceStartMode.Disabled)
            {
                Save(new(serviceName, displayName, "Desativado", "Servico desativado; o tray nao tenta inicia-lo.", checkedAt, LastStartAttempt(serviceName)));
                return;
            }
            var lastStart = LastStartAttempt(serviceName);
            // For example, with a last attempt at 10:00:30 and a check at 10:01:10, 40 s is under
            // one minute, so no start is tried. A check at 10:01:31 tries again.
            if (lastStart is not null && checkedAt - lastStart.Value < RetryInterval)
            {
                Save(new(serviceName, displayName, "Parado", "Aguardando a proxima tentativa local de inicio.", checkedAt, lastStart));
                return;
            }
            // The inner catches record checkedAt as the attempt time, so a refused or timed-out
            // start also waits out RetryInterval. Catching InvalidOperationException here marks a
            // refused start, not a missing service.
            try
            {
                // WaitForStatus blocks for up to 15 s, so it runs on the thread pool instead of
                // the caller's thread.
                service.Start(); await Task.Run(() => service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15)));
                Save(new(serviceName, displayName, "Rodando", "Iniciado localmente pelo tray.", checkedAt, checkedAt));
            }
            catch (UnauthorizedAccessException) { Save(new(serviceName, displayName, "Parado", "Sem permissao local para iniciar o servico.", checkedAt, checkedAt)); }
            catch (InvalidOperationException) { Save(new(serviceName, displayName, "Parado", "O servico nao aceitou a tentativa local de inicio.", checkedAt, checkedAt)); }
            catch (System.ServiceProcess.TimeoutException) { Save(new(serviceName, displayName, "Inicializando", "Inicio solicitado; aguardando o Windows concluir.", checkedAt, checkedAt)); }
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotImplementedException) { Save(new(serviceName, displayName, "Nao instalado", "Servico ausente ou indisponivel nesta maquina.", checkedAt, null)); }
        catch (System.ComponentModel.Win32Exception) { Save(new(serviceName, displayName, "Indisponivel", "O Windows nao permitiu consultar este servico.", checkedAt, null)); }
    }
    // Its own method, so a runtime without StartType (Mono) fails here and not when the caller is compiled.
    private static ServiceStartMode StartType(ServiceController service) => service.StartType;
    private static DateTimeOffset? LastStartAttempt(string serviceName) { lock (Sync) return State.TryGetValue(serviceName, out var state) ? state.LastStartAttempt : null; }
    /// <summary>
    /// Replaces the whole record for the service, under the same lock that List and
    /// LastStartAttempt read through.
    /// </summary>
    private static void Save(MonitoredService service) { lock (Sync) State[service.ServiceName] = service; }
}
