/*
 * Stops, starts, checks and installs services through sc.exe on Windows and systemctl elsewhere,
 * judging outcomes mostly by searching command output. Every command runs through RunAsync, which
 * captures stdout and stderr and throws on a non-zero exit unless failure is allowed. The Windows
 * paths allow failure and then inspect the text. Names and paths are checked by
 * EnsureSafeServiceArgument before they go into command lines. The parameterless overloads use the
 * configured ServiceName, and the list overloads handle non-blank names one at a time.
 */
using System.Diagnostics;

namespace VallaNix;

public sealed class ServiceControl
{
    private readonly UpdaterOptions _options;
    private readonly ILogger<ServiceControl> _logger;

    public ServiceControl(UpdaterOptions options, ILogger<ServiceControl> logger)
    {
        _options = options;
        _logger = logger;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await StopAsync(_options.ServiceName, cancellationToken);
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        await StartAsync(_options.ServiceName, cancellationToken);
    }

    /// <summary>
    /// An exception from one name ends the loop, leaving later names untouched.
    /// </summary>
    public async Task StopAsync(IEnumerable<string> serviceNames, CancellationToken cancellationToken)
    {
        foreach (var serviceName in serviceNames.Where(name => !string.IsNullOrWhiteSpace(name)))
        {
            await StopAsync(serviceName, cancellationToken);
        }
    }

    public async Task StartAsync(IEnumerable<string> serviceNames, CancellationToken cancellationToken)
    {
        foreach (var serviceName in serviceNames.Where(name => !string.IsNullOrWhiteSpace(name)))
        {
            await StartAsync(serviceName, cancellationToken);
        }
    }

    /// <summary>
    /// A blank name returns false without running a command. Whitespace inside a name is allowed
    /// only on Windows, where the name is quoted.
    /// </summary>
    public async Task<bool> ExistsAsync(string serviceName, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(serviceName))
        {
            return false;
        }

        EnsureSafeServiceArgument(serviceName, allowWhitespace: OperatingSystem.IsWindows());
        return OperatingSystem.IsWindows()
            ? await WindowsServiceExistsAsync(serviceName, cancellationToken)
            : await LinuxServiceExistsAsync(serviceName, cancellationToken);
    }

    /// <summary>
    /// A missing service is only logged. On Windows a failing sc.exe stop is tolerated, and the
    /// method waits for STOPPED instead; on Linux a non-zero systemctl exit throws.
    /// </summary>
    public async Task StopAsync(string serviceName, CancellationToken cancellationToken)
    {
        EnsureSafeServiceArgument(serviceName, allowWhitespace: OperatingSystem.IsWindows());
        if (OperatingSystem.IsWindows())
        {
            if (!await WindowsServiceExistsAsync(serviceName, cancellationToken))
            {
                _logger.LogInformation("Servico {ServiceName} ainda nao existe; parada ignorada.", serviceName);
                return;
            }

            await RunAsync("sc.exe", $"stop \"{serviceName}\"", allowFailure: true, cancellationToken);
            await WaitForWindowsStateAsync(serviceName, "STOPPED", cancellationToken);
        }
        else
        {
            if (!await LinuxServiceExistsAsync(serviceName, cancellationToken))
            {
                _logger.LogInformation("Servico {ServiceName} ainda nao existe; parada ignorada.", serviceName);
                return;
            }

            await RunAsync("systemctl", $"stop {serviceName}", allowFailure: false, cancellationToken);
        }
    }

    /// <summary>
    /// Unlike stop, a missing Windows service throws. A service already reporting RUNNING, or an
    /// sc.exe reply recognised as already running, returns without error.
    /// </summary>
    public async Task StartAsync(string serviceName, CancellationToken cancellationToken)
    {
        EnsureSafeServiceArgument(serviceName, allowWhitespace: OperatingSystem.IsWindows());
        if (OperatingSystem.IsWindows())
        {
            if (!await WindowsServiceExistsAsync(serviceName, cancellationToken))
            {
                throw new InvalidOperationException($"Servico {serviceName} nao existe.");
            }

            if (await WindowsServiceIsRunningAsync(serviceName, cancellationToken))
            {
                _logger.LogInformation("Servico {ServiceName} ja esta em execucao; inicio tratado como idempotente.", serviceName);
                return;
            }

            var startOutput = await RunAsync("sc.exe", $"start \"{serviceName}\"", allowFailure: true, cancellationToken);
            if (IsWindowsServiceAlreadyRunningError(startOutput))
            {
                _logger.LogInformation("Servico {ServiceName} ja estava em execucao; codigo 1056 tratado como sucesso.", serviceName);
                return;
            }

            // Exit codes are tolerated here, so failure is detected by the English or Portuguese
            // word in the output.
            if (startOutput.Contains("FAILED", StringComparison.OrdinalIgnoreCase)
                || startOutput.Contains("FALHA", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"sc.exe start \"{serviceName}\" falhou: {startOutput}");
            }

            await WaitForWindowsStateAsync(serviceName, "RUNNING", cancellationToken);
        }
        else
        {
            // No existence check is made on Linux; the systemctl exit code alone decides.
            await RunAsync("systemctl", $"start {serviceName}", allowFailure: false, cancellationToken);
        }
    }

    /// <summary>
    /// A blank name does nothing, and an existing service returns early, so repeated calls create
    /// nothing twice. The executable must exist before anything is created.
    /// </summary>
    public async Task EnsureInstalledAsync(string serviceName, string executablePath, string displayName, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(serviceName))
        {
            return;
        }

        EnsureSafeServiceArgument(serviceName, allowWhitespace: OperatingSystem.IsWindows());
        EnsureSafeServiceArgument(executablePath, allowWhitespace: true);
        EnsureSafeServiceArgument(displayName, allowWhitespace: true);

        if (!File.Exists(executablePath))
        {
            throw new FileNotFoundException($"Executavel do servico {serviceName} nao encontrado.", executablePath);
        }

        if (OperatingSystem.IsWindows())
        {
            if (await WindowsServiceExistsAsync(serviceName, cancellationToken))
            {
                return;
            }

            // The service may appear between the existence check and create; that error,
            // recognised from the exception text, counts as success.
            try
            {
                await RunAsync("sc.exe", $"create \"{serviceName}\" binPath= {QuotePath(executablePath)} start= auto DisplayName= \"{displayName}\"", allowFailure: false, cancellationToken);
            }
            catch (InvalidOperationException exception) when (IsWindowsServiceAlreadyExistsError(exception.Message))
            {
                _logger.LogInformation("Servico {ServiceName} ja existe; criacao tratada como idempotente.", serviceName);
                return;
            }

            // The description is best effort: its output is discarded and a failure does not
            // throw.
            _ = await RunAsync("sc.exe", $"description \"{serviceName}\" \"Servico Garrobex gerenciado pelo VallaNix.\"", allowFailure: true, cancellationToken);
            return;
        }

        if (await LinuxServiceExistsAsync(serviceName, cancellationToken))
        {
            return;
        }

        // Writing under /etc/systemd/system needs write access there. The unit restarts the
        // process 10 seconds after any exit and is enabled but not started here.
        var unitPath = $"/etc/systemd/system/{serviceName}.service";
        // GetDirectoryName returns null for a root path, in which case the fixed fallback
        // directory is used.
        var workingDirectory = Path.GetDirectoryName(executablePath) ?? "/opt/garrobex";
        var unit = $"""
[Unit]
Description={displayName}
After=network-online.target
Wants=network-online.target

[Service]
Type=simple
WorkingDirectory={workingDirectory}
ExecStart={executablePath}
Restart=always
RestartSec=10
Environment=DOTNET_ENVIRONMENT=Production

[Install]
WantedBy=multi-user.target
""";
        await File.WriteAllTextAsync(unitPath, unit, cancellationToken);
        // daemon-reload must run before enable so that systemd reads the new unit file.
        await RunAsync("systemctl", "daemon-reload", allowFailure: false, cancellationToken);
        await RunAsync("systemctl", $"enable {serviceName}", allowFailure: false, cancellationToken);
    }


    /// <summary>
    /// A query for an unknown service prints a FAILED line instead of the SERVICE_NAME block.
    /// </summary>
    private async Task<bool> WindowsServiceExistsAsync(string serviceName, CancellationToken cancellationToken)
    {
        var output = await RunAsync("sc.exe", $"query \"{serviceName}\"", allowFailure: true, cancellationToken);
        return output.Contains("SERVICE_NAME", StringComparison.OrdinalIgnoreCase)
            && !output.Contains("FAILED", StringComparison.OrdinalIgnoreCase);
    }

    private async Task<bool> WindowsServiceIsRunningAsync(string serviceName, CancellationToken cancellationToken)
    {
        var output = await RunAsync("sc.exe", $"query \"{serviceName}\"", allowFailure: true, cancellationToken);
        return output.Contains("RUNNING", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// systemctl cat prints the unit file, so only output with a [Service] section and no not-found
    /// message counts.
    /// </summary>
    private async Task<bool> LinuxServiceExistsAsync(string serviceName, CancellationToken cancellationToken)
    {
        var output = await RunAsync("systemctl", $"cat {serviceName}", allowFailure: true, cancellationToken);
        return !output.Contains("No files found", StringComparison.OrdinalIgnoreCase)
               && !output.Contains("not found", StringComparison.OrdinalIgnoreCase)
               && output.Contains("[Service]", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Polls every 2 seconds for 60 seconds, about 30 queries, and throws TimeoutException if the
    /// state text never appears.
    /// </summary>
    private async Task WaitForWindowsStateAsync(string serviceName, string expectedState, CancellationToken cancellationToken)
    {
        var deadline = DateTimeOffset.UtcNow.AddSeconds(60);
        while (DateTimeOffset.UtcNow < deadline)
        {
            var output = await RunAsync("sc.exe", $"query \"{serviceName}\"", allowFailure: true, cancellationToken);
            if (output.Contains(expectedState, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
        }

        throw new TimeoutException($"Servico {serviceName} nao chegou ao estado {expectedState}.");
    }

    /// <summary>
    /// Both streams are read before waiting for exit, so a child that fills an unread pipe cannot
    /// block WaitForExitAsync. The combined text is returned even when the command failed.
    /// </summary>
    private async Task<string> RunAsync(string fileName, string arguments, bool allowFailure, CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo(fileName, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException($"Nao foi possivel iniciar {fileName}.");
        var outputTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var errorTask = process.StandardError.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken);
        var output = await outputTask;
        var error = await errorTask;
        // Blank streams are left out, so output only on stdout gives just that text.
        var combined = string.Join(Environment.NewLine, new[] { output, error }.Where(s => !string.IsNullOrWhiteSpace(s)));

        if (process.ExitCode != 0 && !allowFailure)
        {
            throw new InvalidOperationException($"{fileName} {arguments} falhou com codigo {process.ExitCode}: {combined}");
        }

        if (!string.IsNullOrWhiteSpace(combined))
        {
            _logger.LogDebug("{CommandOutput}", combined);
        }

        return combined;
    }


    private static string QuotePath(string path)
    {
        return $"\"{path}\"";
    }

    /// <summary>
    /// Rejects values starting with '-' or containing a double quote, a control character, or (when
    /// allowWhitespace is false) any whitespace. Null or empty values pass. For example, "my svc"
    /// passes on Windows but throws on Linux.
    /// </summary>
    private static void EnsureSafeServiceArgument(string? value, bool allowWhitespace)
    {
        if (string.IsNullOrEmpty(value))
        {
            return;
        }

        if (value.StartsWith('-')
            || value.Any(character => character == '"' || char.IsControl(character) || (!allowWhitespace && char.IsWhiteSpace(character))))
        {
            throw new ArgumentException($"Valor recusado para comando de servico: {value}");
        }
    }

    /// <summary>
    /// Matches the numeric code or English or Portuguese wording, with or without accents, anywhere
    /// in the text.
    /// </summary>
    private static bool IsWindowsServiceAlreadyExistsError(string message)
    {
        return message.Contains("1073", StringComparison.OrdinalIgnoreCase)
            || message.Contains("already exists", StringComparison.OrdinalIgnoreCase)
            || message.Contains("ja existe", StringComparison.OrdinalIgnoreCase)
            || message.Contains("já existe", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsWindowsServiceAlreadyRunningError(string message)
    {
        return message.Contains("1056", StringComparison.OrdinalIgnoreCase)
            || message.Contains("already running", StringComparison.OrdinalIgnoreCase)
            || message.Contains("ja esta sendo executada", StringComparison.OrdinalIgnoreCase)
            || message.Contains("ja esta em execucao", StringComparison.OrdinalIgnoreCase)
            || message.Contains("já está sendo executada", StringComparison.OrdinalIgnoreCase)
            || message.Contains("já está em execução", StringComparison.OrdinalIgnoreCase);
    }
}
