/*
 * Installs downloaded update packages over the install folders of one or more components, and
 * reads and writes version marker files to decide whether an update applies. InstallAsync takes
 * one archive holding engine, core and tray folders, while InstallComponentsAsync takes one
 * archive per component; both follow the same path. They extract to a staging folder, check for
 * each component's executable, and stop services in stop order. Then, per component, they preserve
 * local files, back up, end processes running from the install folder, replace files, put
 * preserved files back and run post-install steps. Last they write version markers and start
 * services in start order. Any failure copies backups back and restarts whatever was stopped,
 * telemetry is sent at every step, and staging and preserve folders are deleted whatever the
 * outcome.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace VallaNix;

public sealed class FileSystemUpdateInstaller
{
    /// <summary>
    /// Product name that marks the tray component: it is looked up in the options when building the
    /// tray entry and compared case-insensitively in post-install actions.
    /// </summary>
    private const string OneTrayProduct = "TorveRa";
    /// <summary>
    /// Value name written under the machine-wide Run registry key so the tray executable launches
    /// at logon.
    /// </summary>
    private const string OneTrayRunValueName = "TorveRa";
    /// <summary>
    /// Second marker file written beside CurrentVersionFile for products whose name starts with
    /// "MivaNia", and read as a fallback when CurrentVersionFile is missing for them.
    /// </summary>
    private const string LegacyMivaNiaVersionFile = ".garrobexengine-version";
    private readonly UpdaterOptions _options;
    /// <summary>
    /// Checks, stops, starts and registers operating-system services by name; every stop and start
    /// in this class goes through it.
    /// </summary>
    private readonly ServiceControl _serviceControl;
    /// <summary>
    /// Receives every progress, warning and failure event, including events sent during recovery
    /// with no cancellation token.
    /// </summary>
    private readonly UpdateTelemetryClient _telemetry;
    private readonly ILogger<FileSystemUpdateInstaller> _logger;

    public FileSystemUpdateInstaller(
        UpdaterOptions options,
        ServiceControl serviceControl,
        UpdateTelemetryClient telemetry,
        ILogger<FileSystemUpdateInstaller> logger)
    {
        _options = options;
        _serviceControl = serviceControl;
        _telemetry = telemetry;
        _logger = logger;
    }

    public string ReadCurrentVersion()
    {
        var markerPath = Path.Combine(_options.InstallDir, _options.CurrentVersionFile);
        return File.Exists(markerPath) ? File.ReadAllText(markerPath).Trim() : "0.0.0";
    }

    /// <summary>
    /// Installs when the available version is newer; with AllowDowngrade set, any different version
    /// installs too. Equal versions never install. Example: current "1.5.0", available "1.4.0"
    /// gives a negative comparison, so the result is false unless AllowDowngrade is on.
    /// </summary>
    public bool ShouldInstall(string currentVersion, string availableVersion)
    {
        var comparison = CompareVersions(availableVersion, currentVersion);
        return comparison > 0 || (_options.AllowDowngrade && comparison != 0);
    }

    /// <summary>
    /// Finds the installed version of one component. For Core the app's version.json wins.
    /// Otherwise the marker in CoreInstallDir is read, but a marker starting with "2." facing an
    /// incoming version starting with "1." yields "0.0.0", which forces the install. Example:
    /// marker "2.3.0" and incoming "1.8.0" return "0.0.0", and 1.8.0 is then greater. Other
    /// products read the marker of their configured InstallDir, with the legacy marker allowed for
    /// MivaNia products. Products not found in the options fall back to the main InstallDir.
    /// </summary>
    public string ReadCurrentComponentVersion(UpdateComponent component)
    {
        if (component.Product.Equals("Core", StringComparison.OrdinalIgnoreCase))
        {
            var appVersion = TryReadCoreAppVersion();
            if (!string.IsNullOrWhiteSpace(appVersion))
            {
                return appVersion;
            }

            var markerVersion = ReadVersionMarker(_options.CoreInstallDir);
            if (LooksLikeRuntimeVersion(markerVersion) && LooksLikeCoreAppVersion(component.Version))
            {
                return "0.0.0";
            }

            return markerVersion;
        }

        var managed = _options.FindComponent(component.Product);
        return managed is not null
            ? ReadVersionMarker(managed.InstallDir, IsMivaNiaComponent(component.Product))
            : ReadVersionMarker(_options.InstallDir);
    }

    /// <summary>
    /// Applies the same newer-or-downgrade rule as ShouldInstall, but against the per-component
    /// version found above rather than the main marker.
    /// </summary>
    public bool ShouldInstallComponent(UpdateComponent component)
    {
        var currentVersion = ReadCurrentComponentVersion(component);
        var comparison = CompareVersions(component.Version, currentVersion);
        return comparison > 0 || (_options.AllowDowngrade && comparison != 0);
    }

    /// <summary>
    /// Installs one combined archive. Components come from the engine, core and tray folders inside
    /// it, and each is stamped with the manifest version. Service stop, per-component replacement,
    /// marker writing and service start run in that order, with rollback on any exception, which is
    /// then rethrown to the caller.
    /// </summary>
    public async Task InstallAsync(string packagePath, UpdateManifest manifest, CancellationToken cancellationToken)
    {
        // Staging and backup folders are named to the UTC second; the preserve folder gets a GUID
        // so it never clashes with one left by another run.
        var stagingRoot = Path.Combine(_options.CacheDir, "staging-" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss"));
        var backupPath = Path.Combine(_options.BackupDir, "backup-" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss"));
        var preservePath = Path.Combine(_options.CacheDir, "preserve-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stagingRoot);
        Directory.CreateDirectory(_options.BackupDir);
        Directory.CreateDirectory(preservePath);

        // Recovery state: originalComponents stays empty until validation passes, stoppedServices
        // lists only services this run stopped, and installedComponents lists only components
        // whose payload finished, so the outer handler restores no more than was changed.
        IReadOnlyList<ComponentUpdate> originalComponents = Array.Empty<ComponentUpdate>();
        IReadOnlyList<string> stoppedServices = Array.Empty<string>();
        var installedComponents = new List<ComponentUpdate>();
        try
        {
            // Extracting into the fresh staging folder; a missing or corrupt archive throws here,
            // before any service is touched.
            ZipFile.ExtractToDirectory(packagePath, stagingRoot);
            var payloadRoot = ResolvePayloadRoot(stagingRoot);
            // ResolveComponents leaves Version empty, so every component takes the manifest
            // version here; markers and telemetry depend on it.
            var components = ResolveComponents(payloadRoot)
                .Select(component => component with { Version = manifest.Version })
                .ToArray();
            // Validation runs before any service stops, so a package missing an executable fails
            // while the running install is untouched.
            ValidatePayload(components);
            originalComponents = components;

            await SendCycleTelemetryAsync("update_cycle_started", "in_progress", "service_stop", components, "Iniciando atualizacao do runtime Garrobex.", cancellationToken);
            // Components whose service could not be stopped are dropped from the working list and
            // retried in a later cycle; the outcome still carries the full list for telemetry and
            // restart.
            var stopOutcome = await StopServicesAsync(components, cancellationToken);
            stoppedServices = stopOutcome.StoppedServices;
            components = stopOutcome.Components;
            // An empty list means every component's service was blocked, and a blocked service is
            // never recorded as stopped, so returning here leaves nothing stopped and nothing
            // changed.
            if (components.Length == 0)
            {
                await SendCycleTelemetryAsync(
                    "update_cycle_deferred",
                    "warning",
                    "service_stop",
                    stopOutcome.OriginalComponents,
                    "Nenhum componente Garrobex ficou apto para atualizacao neste ciclo.",
                    cancellationToken);
                return;
            }

            // Components install one after another; a throw ends the loop, the failing component
            // restores its own backup, and only earlier ones are in installedComponents.
            foreach (var component in components)
            {
                await InstallComponentPayloadAsync(component, preservePath, backupPath, cancellationToken);
                installedComponents.Add(component);
            }

            // The combined marker, written to both InstallDir and CoreInstallDir, is used only
            // when no component was dropped and the engine is present. Example: engine and core in
            // the package with the core service blocked leaves 1 of 2, so only the engine's own
            // marker is written.
            if (components.Length == stopOutcome.OriginalComponents.Count && components.Any(component => component.Name == "engine"))
            {
                WriteInstalledVersion(manifest);
            }
            else
            {
                WriteInstalledComponentVersions(components, manifest);
            }
            try
            {
                await StartServicesAsync(stoppedServices, components, cancellationToken);
                // Cleared right after a successful start so that, if the completion telemetry
                // throws, the outer handler does not start the services a second time.
                stoppedServices = Array.Empty<string>();
                await SendCycleTelemetryAsync("update_cycle_completed", "success", "completed", components, $"Runtime Garrobex atualizado para {manifest.Version}.", cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError("Novo runtime Garrobex nao iniciou. Restaurando backup {BackupPath}.", backupPath);
                await SendCycleTelemetryAsync("update_cycle_failed", "error", "service_start", components, "Novo runtime Garrobex nao iniciou. Restaurando backup.", cancellationToken, ex);
                foreach (var component in components)
                {
                    RestoreBackup(component, Path.Combine(backupPath, component.Name));
                }

                // Cleared because the backups were just restored; the outer handler, reached by
                // the rethrow below, then has nothing more to restore.
                installedComponents.Clear();

                await TryStartStoppedServicesAsync(stoppedServices, stopOutcome.OriginalComponents, "rollback_service_start", ex, cancellationToken);
                throw;
            }
        }
        catch (Exception ex)
        {
            TryRestoreBackups(installedComponents, backupPath);
            await TryStartStoppedServicesAsync(stoppedServices, originalComponents, "install_recovery", ex, CancellationToken.None);
            await _telemetry.SendAsync("update_cycle_failed", "error", "install", null, null, null, "Falha ao instalar pacote completo do runtime Garrobex.", ex, CancellationToken.None);
            throw;
        }
        finally
        {
            DeleteDirectory(stagingRoot);
            DeleteDirectory(preservePath);
        }
    }

    /// <summary>
    /// Archives may wrap their content in an "app" folder; when it exists it becomes the payload
    /// root, otherwise the staging folder itself is used.
    /// </summary>
    private string ResolvePayloadRoot(string stagingRoot)
    {
        var appRoot = Path.Combine(stagingRoot, "app");
        return Directory.Exists(appRoot) ? appRoot : stagingRoot;
    }

    /// <summary>
    /// Maps the folders of a combined archive to components. Engine stops at 10 and starts at 20,
    /// Core stops at 20 and starts at 10, so the engine stops first and Core starts first. A tray
    /// folder counts only when TorveRa is configured in the options and is ignored otherwise. With
    /// none of the three folders present, the whole payload root is treated as the engine.
    /// </summary>
    private ComponentUpdate[] ResolveComponents(string payloadRoot)
    {
        var enginePayloadDir = Path.Combine(payloadRoot, "engine");
        var corePayloadDir = Path.Combine(payloadRoot, "core");
        var trayPayloadDir = Path.Combine(payloadRoot, "tray");
        var components = new List<ComponentUpdate>();

        if (Directory.Exists(enginePayloadDir))
        {
            components.Add(new ComponentUpdate(
                Product: "GarrobexEngineV2",
                Version: string.Empty,
                Name: "engine",
                PayloadDir: enginePayloadDir,
                InstallDir: _options.InstallDir,
                PreserveFiles: _options.PreserveFiles,
                ServiceName: _options.ServiceName,
                ExpectedExecutable: OperatingSystem.IsWindows() ? "GarrobexEngineV2.exe" : "GarrobexEngineV2",
                ProcessNames: new[] { "GarrobexEngineV2" },
                StopOrder: 10,
                StartOrder: 20));
        }

        if (Directory.Exists(corePayloadDir))
        {
            components.Add(new ComponentUpdate(
                Product: "Core",
                Version: string.Empty,
                Name: "core",
                PayloadDir: corePayloadDir,
                InstallDir: _options.CoreInstallDir,
                PreserveFiles: _options.CorePreserveFiles,
                ServiceName: _options.CoreServiceName,
                ExpectedExecutable: OperatingSystem.IsWindows() ? "Core.Api.exe" : "Core.Api",
                ProcessNames: new[] { "Core.Api" },
                StopOrder: 20,
                StartOrder: 10));
        }

        if (Directory.Exists(trayPayloadDir))
        {
            var oneTray = _options.FindComponent(OneTrayProduct);
            if (oneTray is not null)
            {
                components.Add(new ComponentUpdate(
                    Product: oneTray.Product,
                    Version: string.Empty,
                    Name: "torvera",
                    PayloadDir: trayPayloadDir,
                    InstallDir: oneTray.InstallDir,
                    PreserveFiles: oneTray.PreserveFiles,
                    ServiceName: oneTray.ServiceName,
                    ExpectedExecutable: oneTray.ExpectedExecutable,
                    ProcessNames: oneTray.ProcessNames,
                    StopOrder: oneTray.StopOrder,
                    StartOrder: oneTray.StartOrder));
            }
        }

        if (components.Count == 0)
        {
            components.Add(new ComponentUpdate(
                Product: "GarrobexEngineV2",
                Version: string.Empty,
                Name: "engine",
                PayloadDir: payloadRoot,
                InstallDir: _options.InstallDir,
                PreserveFiles: _options.PreserveFiles,
                ServiceName: _options.ServiceName,
                ExpectedExecutable: OperatingSystem.IsWindows() ? "GarrobexEngineV2.exe" : "GarrobexEngineV2",
                ProcessNames: new[] { "GarrobexEngineV2" },
                StopOrder: 10,
                StartOrder: 20));
        }

        return components.ToArray();
    }

    /// <summary>
    /// Installs one archive per component. An empty list returns before any folder is created.
    /// Versions come from each UpdateComponent rather than the manifest, and markers are always
    /// written per component. A MivaNia recovery session, when a backend root is found, spans the
    /// whole cycle.
    /// </summary>
    public async Task InstallComponentsAsync(IReadOnlyList<ComponentPackage> packages, UpdateManifest manifest, CancellationToken cancellationToken)
    {
        if (packages.Count == 0)
        {
            return;
        }

        var stagingRoot = Path.Combine(_options.CacheDir, "components-" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss"));
        var backupPath = Path.Combine(_options.BackupDir, "backup-" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss"));
        var preservePath = Path.Combine(_options.CacheDir, "preserve-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stagingRoot);
        Directory.CreateDirectory(_options.BackupDir);
        Directory.CreateDirectory(preservePath);

        IReadOnlyList<ComponentUpdate> originalComponents = Array.Empty<ComponentUpdate>();
        IReadOnlyList<string> stoppedServices = Array.Empty<string>();
        MivaNiaUpdateRecovery? mivaNiaRecovery = null;
        var installedComponents = new List<ComponentUpdate>();
        try
        {
            var components = new List<ComponentUpdate>();
            foreach (var package in packages)
            {
                // Each archive extracts into its own folder named from the product with invalid
                // and whitespace characters replaced, so packages do not overwrite each other's
                // staging files.
                var componentStaging = Path.Combine(stagingRoot, SafeFileSegment(package.Component.Product));
                Directory.CreateDirectory(componentStaging);
                ZipFile.ExtractToDirectory(package.PackagePath, componentStaging);
                var payloadDir = ResolveComponentPayloadDir(componentStaging, package.Component);
                // Building the update throws for a product missing from the options, and this
                // still happens before any service is stopped.
                components.Add(BuildComponentUpdate(package.Component, payloadDir));
            }

            ValidatePayload(components);
            originalComponents = components.ToArray();
            // Recovery starts only for MivaNia components installed under a folder named
            // "services"; its root is the parent of that folder.
            var mivaNiaBackendRoot = ResolveMivaNiaBackendRoot(components);
            if (mivaNiaBackendRoot is not null)
            {
                // Begun before services stop, so the session covers the stop, replace and start
                // steps and receives the MivaNia product names being updated.
                mivaNiaRecovery = MivaNiaUpdateRecovery.Begin(
                    mivaNiaBackendRoot,
                    manifest.Version,
                    components.Where(component => IsMivaNiaComponent(component.Product)).Select(component => component.Product));
            }

            await SendCycleTelemetryAsync("update_cycle_started", "in_progress", "service_stop", components, "Iniciando atualizacao dos componentes Garrobex.", cancellationToken);
            var stopOutcome = await StopServicesAsync(components, cancellationToken);
            stoppedServices = stopOutcome.StoppedServices;
            components = stopOutcome.Components.ToList();
            if (components.Count == 0)
            {
                await SendCycleTelemetryAsync(
                    "update_cycle_deferred",
                    "warning",
                    "service_stop",
                    stopOutcome.OriginalComponents,
                    "Nenhum componente Garrobex ficou apto para atualizacao neste ciclo.",
                    cancellationToken);
                return;
            }

            foreach (var component in components)
            {
                await InstallComponentPayloadAsync(component, preservePath, backupPath, cancellationToken);
                installedComponents.Add(component);
            }

            // Unlike InstallAsync there is no combined marker here; each component writes its own
            // version into its own InstallDir.
            WriteInstalledComponentVersions(components, manifest);
            try
            {
                await StartServicesAsync(stoppedServices, components, cancellationToken);
                stoppedServices = Array.Empty<string>();
                // The recovery session is marked complete only after every service has started.
                mivaNiaRecovery?.Complete();
                await SendCycleTelemetryAsync("update_cycle_completed", "success", "completed", components, "Componentes Garrobex atualizados.", cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError("Novo runtime Garrobex nao iniciou. Restaurando backup {BackupPath}.", backupPath);
                await SendCycleTelemetryAsync("update_cycle_failed", "error", "service_start", components, "Novo runtime Garrobex nao iniciou. Restaurando backup.", cancellationToken, ex);
                foreach (var component in components)
                {
                    RestoreBackup(component, Path.Combine(backupPath, component.Name));
                }

                installedComponents.Clear();

                await TryStartStoppedServicesAsync(stoppedServices, stopOutcome.OriginalComponents, "rollback_service_start", ex, cancellationToken);
                throw;
            }
        }
        catch (Exception ex)
        {
            // The recovery session learns of the failure before backups are restored and services
            // restarted.
            mivaNiaRecovery?.Fail(ex);
            TryRestoreBackups(installedComponents, backupPath);
            await TryStartStoppedServicesAsync(stoppedServices, originalComponents, "install_recovery", ex, CancellationToken.None);
            await _telemetry.SendAsync("update_cycle_failed", "error", "install", null, null, null, "Falha ao instalar componentes Garrobex.", ex, CancellationToken.None);
            throw;
        }
        finally
        {
            // Disposed in every outcome, including the early return when all services were
            // blocked.
            mivaNiaRecovery?.Dispose();
            DeleteDirectory(stagingRoot);
            DeleteDirectory(preservePath);
        }
    }

    /// <summary>
    /// Finds a component's files inside its extracted archive, trying in order: a folder named
    /// after the component, then the configured PayloadSubdirectory, then the payload root itself.
    /// Example: product "MivaNiaAgent" looks first for a "mivaniaagent" folder under the app folder
    /// or the staging root.
    /// </summary>
    private string ResolveComponentPayloadDir(string stagingRoot, UpdateComponent component)
    {
        var resolvedStagingRoot = ResolvePayloadRoot(stagingRoot);
        var componentName = ComponentName(component.Product);
        var componentDir = Path.Combine(resolvedStagingRoot, componentName);
        if (Directory.Exists(componentDir))
        {
            return componentDir;
        }

        var managed = _options.FindComponent(component.Product);
        if (!string.IsNullOrWhiteSpace(managed?.PayloadSubdirectory))
        {
            var configuredPayloadDir = Path.Combine(resolvedStagingRoot, managed.PayloadSubdirectory);
            if (Directory.Exists(configuredPayloadDir))
            {
                return configuredPayloadDir;
            }
        }

        return resolvedStagingRoot;
    }

    /// <summary>
    /// Core and engine use fixed settings taken from the top-level options, the same as in
    /// ResolveComponents; any other product is built from its configured entry.
    /// </summary>
    private ComponentUpdate BuildComponentUpdate(UpdateComponent component, string payloadDir)
    {
        var componentName = ComponentName(component.Product);
        return componentName switch
        {
            "core" => new ComponentUpdate(
                Product: "Core",
                Version: component.Version,
                Name: "core",
                PayloadDir: payloadDir,
                InstallDir: _options.CoreInstallDir,
                PreserveFiles: _options.CorePreserveFiles,
                ServiceName: _options.CoreServiceName,
                ExpectedExecutable: OperatingSystem.IsWindows() ? "Core.Api.exe" : "Core.Api",
                ProcessNames: new[] { "Core.Api" },
                StopOrder: 20,
                StartOrder: 10),
            "engine" => new ComponentUpdate(
                Product: "GarrobexEngineV2",
                Version: component.Version,
                Name: "engine",
                PayloadDir: payloadDir,
                InstallDir: _options.InstallDir,
                PreserveFiles: _options.PreserveFiles,
                ServiceName: _options.ServiceName,
                ExpectedExecutable: OperatingSystem.IsWindows() ? "GarrobexEngineV2.exe" : "GarrobexEngineV2",
                ProcessNames: new[] { "GarrobexEngineV2" },
                StopOrder: 10,
                StartOrder: 20),
            _ => BuildManagedComponentUpdate(component, componentName, payloadDir)
        };
    }

    /// <summary>
    /// Throws for a product with no configured entry or with a blank InstallDir; the record
    /// otherwise copies every setting from that entry.
    /// </summary>
    private ComponentUpdate BuildManagedComponentUpdate(UpdateComponent component, string componentName, string payloadDir)
    {
        var options = _options.FindComponent(component.Product)
            ?? throw new InvalidOperationException("Componente nao configurado no updater: " + component.Product + ".");
        if (string.IsNullOrWhiteSpace(options.InstallDir))
        {
            throw new InvalidOperationException("Componente " + component.Product + " sem InstallDir configurado no updater.");
        }

        return new ComponentUpdate(
            Product: options.Product,
            Version: component.Version,
            Name: componentName,
            PayloadDir: payloadDir,
            InstallDir: options.InstallDir,
            PreserveFiles: options.PreserveFiles,
            ServiceName: options.ServiceName,
            ExpectedExecutable: options.ExpectedExecutable,
            ProcessNames: options.ProcessNames,
            StopOrder: options.StopOrder,
            StartOrder: options.StartOrder);
    }

    /// <summary>
    /// Checks that each component's executable exists in its payload folder and throws at the first
    /// one that is missing. A blank ExpectedExecutable falls back to the product name, plus ".exe"
    /// on Windows. Example: "MivaNiaAgent" with no executable set needs MivaNiaAgent.exe in the
    /// payload on Windows.
    /// </summary>
    private static void ValidatePayload(IReadOnlyList<ComponentUpdate> components)
    {
        foreach (var component in components)
        {
            var expectedExecutable = string.IsNullOrWhiteSpace(component.ExpectedExecutable)
                ? OperatingSystem.IsWindows() ? component.Product + ".exe" : component.Product
                : component.ExpectedExecutable;
            var executable = Path.Combine(component.PayloadDir, expectedExecutable);
            if (!File.Exists(executable))
            {
                throw new InvalidOperationException($"Pacote invalido: {expectedExecutable} nao encontrado em {component.PayloadDir}.");
            }
        }
    }

    /// <summary>
    /// Service names in ascending StopOrder, with blank names dropped and duplicates removed
    /// case-insensitively; OrderBy is stable and Distinct keeps the first, so a shared service
    /// keeps the lowest order's position.
    /// </summary>
    private string[] StopOrder(IReadOnlyList<ComponentUpdate> components)
    {
        return components
            .OrderBy(component => component.StopOrder)
            .Select(ServiceNameFor)
            .Where(service => !string.IsNullOrWhiteSpace(service))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Same shaping as StopOrder but by StartOrder, so with the fixed values Core's service
    /// precedes the engine's.
    /// </summary>
    private string[] StartOrder(IReadOnlyList<ComponentUpdate> components)
    {
        return components
            .OrderBy(component => component.StartOrder)
            .Select(ServiceNameFor)
            .Where(service => !string.IsNullOrWhiteSpace(service))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Stops each distinct service in stop order. A service that does not exist is skipped and its
    /// component stays updatable. A stop failure gets one forced retry; if that fails too, the
    /// service is blocked and its components are left out of this cycle. Only cancellation or a
    /// telemetry failure escapes the loop, and then services stopped so far are restarted before
    /// rethrowing.
    /// </summary>
    private async Task<ServiceStopOutcome> StopServicesAsync(
        IReadOnlyList<ComponentUpdate> components,
        CancellationToken cancellationToken)
    {
        var orderedServices = StopOrder(components);
        var stoppedServices = new List<string>();
        var blockedServices = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
        foreach (var service in orderedServices)
        {
            var component = ComponentForService(components, service);
            // A missing service is not a block, so a component can be installed before its service
            // exists; EnsureInstalledAsync creates it after the files are in place.
            if (!await _serviceControl.ExistsAsync(service, cancellationToken))
            {
                _logger.LogInformation("Servico {ServiceName} ainda nao existe; parada ignorada no ciclo de update.", service);
                await _telemetry.SendAsync(
                    "service_stop_skipped",
                    "success",
                    "service_stop",
                    service,
                    component?.Product,
                    component?.Version,
                    $"Servico {service} ainda nao existe; nada para parar neste ciclo.",
                    null,
                    cancellationToken);
                continue;
            }

            await _telemetry.SendAsync(
                "service_stop_started",
                "in_progress",
                "service_stop",
                service,
                component?.Product,
                component?.Version,
                $"Parando servico {service} para atualizar {component?.Product ?? "runtime Garrobex"}.",
                null,
                cancellationToken);
            try
            {
                await _serviceControl.StopAsync(service, cancellationToken);
                stoppedServices.Add(service);
                await _telemetry.SendAsync(
                    "service_stop_completed",
                    "success",
                    "service_stop",
                    service,
                    component?.Product,
                    component?.Version,
                    $"Servico {service} parado.",
                    null,
                    cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                if (await TryForceStopServiceAsync(service, component, ex, cancellationToken))
                {
                    stoppedServices.Add(service);
                    await _telemetry.SendAsync(
                        "service_stop_completed",
                        "success",
                        "service_stop",
                        service,
                        component?.Product,
                        component?.Version,
                        $"Servico {service} parado apos encerrar processo residual.",
                        null,
                        cancellationToken);
                    continue;
                }

                // Blocking the service rather than throwing lets the rest of the components go
                // ahead in this cycle.
                blockedServices.Add(service);
                _logger.LogWarning(
                    ex,
                    "Servico {ServiceName} nao parou; componente {Product} sera ignorado neste ciclo.",
                    service,
                    component?.Product);
                await _telemetry.SendAsync(
                    "service_stop_failed",
                    "warning",
                    "service_stop",
                    service,
                    component?.Product,
                    component?.Version,
                    $"Servico {service} nao parou; {component?.Product ?? "componente"} sera tentado novamente em outro ciclo.",
                    ex,
                    CancellationToken.None);
            }
        }
        }
        catch (Exception ex)
        {
            await TryStartStoppedServicesAsync(stoppedServices, components, "service_stop", ex, CancellationToken.None);
            throw;
        }

        // Keeps components with no service or whose service was not blocked. Example: engine
        // stopped and core blocked keeps only the engine; a component without a service is always
        // kept.
        var updatableComponents = components
            .Where(component => string.IsNullOrWhiteSpace(ServiceNameFor(component))
                || !blockedServices.Contains(ServiceNameFor(component)))
            .ToArray();

        return new ServiceStopOutcome(components.ToArray(), updatableComponents, stoppedServices.ToArray());
    }

    /// <summary>
    /// Returns false at once off Windows or when no component owns the service. Otherwise it ends
    /// every process running from the component's install folder and retries the stop once,
    /// returning true only when that retry succeeds. Cancellation is rethrown.
    /// </summary>
    private async Task<bool> TryForceStopServiceAsync(
        string service,
        ComponentUpdate? component,
        Exception stopException,
        CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows() || component is null)
        {
            return false;
        }

        _logger.LogWarning(
            stopException,
            "Servico {ServiceName} nao parou no prazo. Tentando encerrar processo residual de {Product}.",
            service,
            component.Product);
        await _telemetry.SendAsync(
            "service_stop_forced",
            "warning",
            "service_stop",
            service,
            component.Product,
            component.Version,
            $"Servico {service} nao parou no prazo. Encerrando processo residual de {component.Product}.",
            stopException,
            CancellationToken.None);

        TerminateProcessesUsingInstallDir(component);
        try
        {
            await _serviceControl.StopAsync(service, cancellationToken);
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception retryEx)
        {
            _logger.LogWarning(
                retryEx,
                "Servico {ServiceName} continuou ativo apos tentativa de encerramento forcado de {Product}.",
                service,
                component.Product);
            return false;
        }
    }

    /// <summary>
    /// Starts the union of the given services and the components' own services, deduplicated
    /// case-insensitively and ordered by the owning component's StartOrder, with 50 for services no
    /// component owns. Example: stopped engine and core services give core (10) then engine (20). A
    /// service created by EnsureInstalledAsync in this run is started even though it was never
    /// stopped. Missing services are skipped, and the first StartAsync failure stops the loop and
    /// propagates.
    /// </summary>
    private async Task StartServicesAsync(
        IReadOnlyList<string> servicesToStart,
        IReadOnlyList<ComponentUpdate> components,
        CancellationToken cancellationToken)
    {
        var orderedStartServices = servicesToStart
            .Concat(StartOrder(components))
            .Where(service => !string.IsNullOrWhiteSpace(service))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(service => ComponentForService(components, service)?.StartOrder ?? 50)
            .ToArray();
        foreach (var service in orderedStartServices)
        {
            var component = ComponentForService(components, service);
            if (!await _serviceControl.ExistsAsync(service, cancellationToken))
            {
                _logger.LogInformation("Servico {ServiceName} ainda nao existe; inicio ignorado no ciclo de update.", service);
                await _telemetry.SendAsync(
                    "service_start_skipped",
                    "success",
                    "service_start",
                    service,
                    component?.Product,
                    component?.Version,
                    $"Servico {service} ainda nao existe; nada para iniciar neste ciclo.",
                    null,
                    cancellationToken);
                continue;
            }

            await _telemetry.SendAsync("service_start_started", "in_progress", "service_start", service, component?.Product, component?.Version, $"Iniciando servico {service}.", null, cancellationToken);
            await _serviceControl.StartAsync(service, cancellationToken);
            await _telemetry.SendAsync("service_start_completed", "success", "service_start", service, component?.Product, component?.Version, $"Servico {service} iniciado.", null, cancellationToken);
        }
    }

    /// <summary>
    /// Best-effort restart used during recovery. It does nothing when the list is empty, and any
    /// start failure other than cancellation is logged and reported together with the original
    /// cause instead of being thrown.
    /// </summary>
    private async Task TryStartStoppedServicesAsync(
        IReadOnlyList<string> stoppedServices,
        IReadOnlyList<ComponentUpdate> components,
        string phase,
        Exception cause,
        CancellationToken cancellationToken)
    {
        if (stoppedServices.Count == 0)
        {
            return;
        }

        try
        {
            await StartServicesAsync(stoppedServices, components, cancellationToken);
        }
        catch (Exception startEx) when (startEx is not OperationCanceledException)
        {
            _logger.LogError(startEx, "Falha ao recuperar servicos Garrobex parados apos erro em {Phase}.", phase);
            await _telemetry.SendAsync(
                "service_recovery_failed",
                "error",
                phase,
                null,
                null,
                null,
                "Falha ao religar servicos Garrobex apos erro no updater.",
                new AggregateException(cause, startEx),
                CancellationToken.None);
        }
    }

    /// <summary>
    /// Replaces one component's files in the order preserve, back up, end processes, replace,
    /// restore preserved files, post-install. The backedUp flag makes a failure restore the backup
    /// only after the backup copy finished, so a failure while preserving or backing up leaves the
    /// install folder as it was.
    /// </summary>
    private async Task InstallComponentPayloadAsync(
        ComponentUpdate component,
        string preserveRoot,
        string backupRoot,
        CancellationToken cancellationToken)
    {
        var backedUp = false;
        try
        {
            await _telemetry.SendAsync("component_update_started", "in_progress", "replace_files", ServiceNameFor(component), component.Product, component.Version, $"Comecando update de {component.Product} {component.Version}.", null, cancellationToken);
            // Preserved files are copied out first because the replace step deletes the install
            // folder's contents.
            PreserveLocalFiles(component, Path.Combine(preserveRoot, component.Name));
            BackupCurrentInstall(component, Path.Combine(backupRoot, component.Name));
            backedUp = true;
            // Processes still running from the install folder are ended before deletion so that
            // locked files do not stop the replace.
            TerminateProcessesUsingInstallDir(component);
            await ReplaceInstallFilesAsync(component, cancellationToken);
            // Preserved files go back over the new payload so local settings survive the update.
            RestoreLocalFiles(component, Path.Combine(preserveRoot, component.Name));
            await ApplyPostInstallActionsAsync(component, cancellationToken);
            await _telemetry.SendAsync("component_update_completed", "success", "replace_files", ServiceNameFor(component), component.Product, component.Version, $"{component.Product} {component.Version} atualizado.", null, cancellationToken);
        }
        catch (Exception ex)
        {
            if (backedUp)
            {
                // Only this component is restored; earlier ones are handled by the caller through
                // installedComponents.
                TryRestoreBackups(new[] { component }, backupRoot);
            }

            await _telemetry.SendAsync("component_update_failed", "error", "replace_files", ServiceNameFor(component), component.Product, component.Version, $"Falha ao atualizar {component.Product} {component.Version}.", ex, CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Registers or updates the service to point at the installed executable, for components that
    /// have a service. For TorveRa on Windows only it then requires TorveRa.exe, writes the startup
    /// Run entry, reports it and tries to launch the tray. A missing executable throws and so rolls
    /// this component back.
    /// </summary>
    private async Task ApplyPostInstallActionsAsync(ComponentUpdate component, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(component.ServiceName))
        {
            var executable = string.IsNullOrWhiteSpace(component.ExpectedExecutable)
                ? OperatingSystem.IsWindows() ? component.Product + ".exe" : component.Product
                : component.ExpectedExecutable;
            var imagePath = Path.Combine(component.InstallDir, executable);
            await _serviceControl.EnsureInstalledAsync(component.ServiceName, imagePath, component.Product, cancellationToken);
        }

        if (!component.Product.Equals(OneTrayProduct, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        var trayExe = Path.Combine(component.InstallDir, "TorveRa.exe");
        if (!File.Exists(trayExe))
        {
            throw new InvalidOperationException("TorveRa atualizado, mas executavel nao encontrado em " + trayExe + ".");
        }

        RegisterOneTrayStartup(trayExe);
        await _telemetry.SendAsync(
            "component_post_install_completed",
            "success",
            "startup_registration",
            serviceName: null,
            component.Product,
            component.Version,
            "Garrobex One bandeja registrado para iniciar com o Windows.",
            null,
            cancellationToken);
        TryStartOneTrayInteractive(component, trayExe);
    }

    /// <summary>
    /// Writes to the machine-wide Run key, opening it writable or creating it when absent; the
    /// value is replaced on every install.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void RegisterOneTrayStartup(string trayExe)
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", writable: true)
            ?? Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
        // The path is quoted so a folder with spaces is read as one command.
        key?.SetValue(OneTrayRunValueName, QuotePath(trayExe), RegistryValueKind.String);
    }

    /// <summary>
    /// Launches the tray only in an interactive session and only when no TorveRa process is already
    /// running from the install folder; launch errors are logged at debug level and do not fail the
    /// update.
    /// </summary>
    private void TryStartOneTrayInteractive(ComponentUpdate component, string trayExe)
    {
        if (!Environment.UserInteractive || IsProcessRunningFromPath(component.InstallDir, "TorveRa"))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(trayExe)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = component.InstallDir
            });
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Nao foi possivel iniciar TorveRa em sessao interativa.");
        }
    }

    /// <summary>
    /// Sends one event for the whole cycle with products and versions joined by ", ", skipping
    /// blank versions. Example: engine "2.1.0" and core "" give products "GarrobexEngineV2, Core"
    /// and version "2.1.0".
    /// </summary>
    private async Task SendCycleTelemetryAsync(
        string eventType,
        string status,
        string phase,
        IReadOnlyList<ComponentUpdate> components,
        string message,
        CancellationToken cancellationToken,
        Exception? exception = null)
    {
        await _telemetry.SendAsync(
            eventType,
            status,
            phase,
            serviceName: null,
            productCode: string.Join(", ", components.Select(component => component.Product)),
            version: string.Join(", ", components.Select(component => component.Version).Where(version => !string.IsNullOrWhiteSpace(version))),
            message,
            exception,
            cancellationToken);
    }

    private string? ServiceNameFor(ComponentUpdate component)
    {
        return component.ServiceName;
    }

    /// <summary>
    /// Returns the first component whose service name matches case-insensitively, or null for a
    /// service no component owns.
    /// </summary>
    private ComponentUpdate? ComponentForService(IReadOnlyList<ComponentUpdate> components, string serviceName)
    {
        return components.FirstOrDefault(component => serviceName.Equals(ServiceNameFor(component), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Copies each preserve entry that exists in the install folder into the preserve folder under
    /// the same relative path; entries not present are skipped.
    /// </summary>
    private void PreserveLocalFiles(ComponentUpdate component, string preservePath)
    {
        foreach (var file in component.PreserveFiles)
        {
            var source = Path.Combine(component.InstallDir, file);
            if (!File.Exists(source))
            {
                continue;
            }

            var target = Path.Combine(preservePath, file);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(source, target, overwrite: true);
        }
    }

    /// <summary>
    /// Copies everything in the preserve folder back into the install folder by relative path; a
    /// missing preserve folder means nothing was kept.
    /// </summary>
    private void RestoreLocalFiles(ComponentUpdate component, string preservePath)
    {
        if (!Directory.Exists(preservePath))
        {
            return;
        }

        foreach (var source in Directory.EnumerateFiles(preservePath, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(preservePath, source);
            var target = Path.Combine(component.InstallDir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(source, target, overwrite: true);
        }
    }

    /// <summary>
    /// Copies the whole install folder into the backup folder; on a first install there is no
    /// folder and so no backup, and later restores find nothing.
    /// </summary>
    private static void BackupCurrentInstall(ComponentUpdate component, string backupPath)
    {
        if (!Directory.Exists(component.InstallDir))
        {
            return;
        }

        CopyDirectory(component.InstallDir, backupPath, overwrite: true);
    }

    /// <summary>
    /// Deletes every top-level entry in the install folder whose name is not in PreserveFiles, then
    /// copies the payload while skipping files whose relative path is in PreserveFiles. Example:
    /// PreserveFiles ["appsettings.json"] leaves that file in place and does not copy the payload's
    /// copy over it. Each delete retries and ends processes from the install folder between
    /// attempts.
    /// </summary>
    private async Task ReplaceInstallFilesAsync(ComponentUpdate component, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(component.InstallDir);
        foreach (var entry in Directory.EnumerateFileSystemEntries(component.InstallDir))
        {
            var name = Path.GetFileName(entry);
            if (component.PreserveFiles.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            await DeleteFileSystemEntryWithRetryAsync(
                entry,
                () => TerminateProcessesUsingInstallDir(component),
                cancellationToken);
        }

        CopyDirectory(component.PayloadDir, component.InstallDir, overwrite: true, skipRelativeFiles: component.PreserveFiles);
    }

    /// <summary>
    /// Windows only. It checks the component's named processes first, then every process on the
    /// machine, ending any whose main module lies under the install folder. Names default to the
    /// executable name without extension, and the visited set keeps a process from being handled
    /// twice.
    /// </summary>
    private void TerminateProcessesUsingInstallDir(ComponentUpdate component)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        var processNames = component.ProcessNames.Length == 0
            ? new[] { Path.GetFileNameWithoutExtension(component.ExpectedExecutable) }
            : component.ProcessNames;
        var visitedProcessIds = new HashSet<int>();
        foreach (var processName in processNames)
        {
            foreach (var process in Process.GetProcessesByName(processName))
            {
                TryTerminateProcessUsingInstallDir(process, component, visitedProcessIds, processName);
            }
        }

        foreach (var process in Process.GetProcesses())
        {
            TryTerminateProcessUsingInstallDir(process, component, visitedProcessIds, process.ProcessName);
        }
    }

    /// <summary>
    /// Disposes the process in every path. Reading Id or MainModule can throw for exited or
    /// protected processes, so such failures are logged at debug level and the process is left
    /// alone. A match has its whole tree killed, followed by a wait of up to 10 seconds for exit.
    /// </summary>
    private void TryTerminateProcessUsingInstallDir(
        Process process,
        ComponentUpdate component,
        ISet<int> visitedProcessIds,
        string processName)
    {
        using (process)
        {
            try
            {
                if (!visitedProcessIds.Add(process.Id))
                {
                    return;
                }

                var path = process.MainModule?.FileName;
                if (string.IsNullOrWhiteSpace(path) || !IsUnderDirectory(path, component.InstallDir))
                {
                    return;
                }

                _logger.LogWarning(
                    "Encerrando processo residual {ProcessName} ({ProcessId}) em {Path}.",
                    process.ProcessName,
                    process.Id,
                    path);
                process.Kill(entireProcessTree: true);
                process.WaitForExit(10_000);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Nao foi possivel encerrar processo residual {ProcessName}.", processName);
            }
        }
    }

    /// <summary>
    /// Reports whether a process with the given name runs from inside the folder; a missing folder
    /// returns false, and processes whose path cannot be read are not counted.
    /// </summary>
    private static bool IsProcessRunningFromPath(string directory, string processName)
    {
        if (!Directory.Exists(directory))
        {
            return false;
        }

        foreach (var process in Process.GetProcessesByName(processName))
        {
            using (process)
            {
                try
                {
                    var path = process.MainModule?.FileName;
                    if (!string.IsNullOrWhiteSpace(path) && IsUnderDirectory(path, directory))
                    {
                        return true;
                    }
                }
                catch
                {
                    // Senha/elevacao/processo encerrado pode impedir leitura do caminho; tratar como nao verificavel.
                }
            }
        }

        return false;
    }

    private static string QuotePath(string path)
    {
        return "\"" + path + "\"";
    }

    /// <summary>
    /// Deletes one file or folder, making up to 12 attempts. Only IOException and
    /// UnauthorizedAccessException are retried; between attempts attributes are cleared again and
    /// beforeRetry runs. The wait is 1 second after attempts 1 to 3 and 2 seconds after 4 to 11, up
    /// to 19 seconds in all. A failure on attempt 12 propagates, and an entry already gone returns
    /// without error.
    /// </summary>
    private static async Task DeleteFileSystemEntryWithRetryAsync(
        string entry,
        Action beforeRetry,
        CancellationToken cancellationToken)
    {
        const int maxAttempts = 12;
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                PrepareFileSystemEntryForDelete(entry);
                if (Directory.Exists(entry))
                {
                    Directory.Delete(entry, recursive: true);
                    return;
                }

                if (File.Exists(entry))
                {
                    File.Delete(entry);
                }

                return;
            }
            catch (Exception ex) when (IsRetriableFileSystemException(ex) && attempt < maxAttempts)
            {
                PrepareFileSystemEntryForDelete(entry);
                beforeRetry();
                var delaySeconds = attempt <= 3 ? 1 : 2;
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds), cancellationToken);
            }
        }
    }

    /// <summary>
    /// Windows only, and errors are ignored: clears blocking attributes on a file, or on a folder
    /// and all its descendants, so the delete that follows is not refused.
    /// </summary>
    private static void PrepareFileSystemEntryForDelete(string entry)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            if (File.Exists(entry))
            {
                ClearDeleteBlockingAttributes(entry);
                return;
            }

            if (!Directory.Exists(entry))
            {
                return;
            }

            ClearDeleteBlockingAttributes(entry);
            foreach (var child in Directory.EnumerateFileSystemEntries(entry, "*", SearchOption.AllDirectories))
            {
                ClearDeleteBlockingAttributes(child);
            }
        }
        catch
        {
        }
    }

    private static void ClearDeleteBlockingAttributes(string path)
    {
        try
        {
            var attributes = File.GetAttributes(path);
            // Clears read-only, system and hidden while keeping other bits. Example: ReadOnly plus
            // Archive becomes Archive, and attributes are written only when they changed.
            var cleaned = attributes & ~FileAttributes.ReadOnly & ~FileAttributes.System & ~FileAttributes.Hidden;
            if (cleaned != attributes)
            {
                File.SetAttributes(path, cleaned);
            }
        }
        catch
        {
        }
    }

    private static bool IsRetriableFileSystemException(Exception ex)
    {
        return ex is IOException || ex is UnauthorizedAccessException;
    }

    /// <summary>
    /// Appending a separator keeps a sibling folder with a longer name from matching. Example: a
    /// folder "…\App" does not contain "…\AppData\x.exe", and the folder itself is not counted as
    /// under itself. Case is ignored only on Windows.
    /// </summary>
    private static bool IsUnderDirectory(string path, string directory)
    {
        var fullPath = Path.GetFullPath(path);
        var fullDirectory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return fullPath.StartsWith(fullDirectory + Path.DirectorySeparatorChar, OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal);
    }

    /// <summary>
    /// Deletes the current install folder and copies the backup in its place; with no backup folder
    /// nothing changes, so a first-install failure keeps the partly copied files.
    /// </summary>
    private static void RestoreBackup(ComponentUpdate component, string backupPath)
    {
        if (!Directory.Exists(backupPath))
        {
            return;
        }

        if (Directory.Exists(component.InstallDir))
        {
            Directory.Delete(component.InstallDir, recursive: true);
        }

        CopyDirectory(backupPath, component.InstallDir, overwrite: true);
    }

    /// <summary>
    /// Restores each component on its own and logs failures, so one failed restore does not keep
    /// the others from running.
    /// </summary>
    private void TryRestoreBackups(IEnumerable<ComponentUpdate> components, string backupRoot)
    {
        foreach (var component in components)
        {
            try
            {
                RestoreBackup(component, Path.Combine(backupRoot, component.Name));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Falha ao restaurar backup de {Product}.", component.Product);
            }
        }
    }

    /// <summary>
    /// Writes the version marker and an indented copy of the manifest to InstallDir, and to
    /// CoreInstallDir as well when that path differs as a case-insensitive string.
    /// </summary>
    private void WriteInstalledVersion(UpdateManifest manifest)
    {
        Directory.CreateDirectory(_options.InstallDir);
        File.WriteAllText(Path.Combine(_options.InstallDir, _options.CurrentVersionFile), manifest.Version);
        File.WriteAllText(
            Path.Combine(_options.InstallDir, "last-update-manifest.json"),
            JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));

        if (!string.Equals(_options.CoreInstallDir, _options.InstallDir, StringComparison.OrdinalIgnoreCase))
        {
            Directory.CreateDirectory(_options.CoreInstallDir);
            File.WriteAllText(Path.Combine(_options.CoreInstallDir, _options.CurrentVersionFile), manifest.Version);
            File.WriteAllText(
                Path.Combine(_options.CoreInstallDir, "last-update-manifest.json"),
                JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    /// <summary>
    /// Each component gets its own version marker and manifest copy in its InstallDir. MivaNia
    /// products also get the legacy marker unless it has the same name as CurrentVersionFile, so
    /// older readers still find a version.
    /// </summary>
    private void WriteInstalledComponentVersions(IReadOnlyList<ComponentUpdate> components, UpdateManifest manifest)
    {
        foreach (var component in components)
        {
            Directory.CreateDirectory(component.InstallDir);
            File.WriteAllText(Path.Combine(component.InstallDir, _options.CurrentVersionFile), component.Version);
            if (IsMivaNiaComponent(component.Product)
                && !string.Equals(_options.CurrentVersionFile, LegacyMivaNiaVersionFile, StringComparison.OrdinalIgnoreCase))
            {
                File.WriteAllText(Path.Combine(component.InstallDir, LegacyMivaNiaVersionFile), component.Version);
            }

            File.WriteAllText(
                Path.Combine(component.InstallDir, "last-update-manifest.json"),
                JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    /// <summary>
    /// Returns the trimmed marker text, then the legacy marker when allowed, else "0.0.0", so a
    /// component never installed always compares as older.
    /// </summary>
    private string ReadVersionMarker(string installDir, bool allowLegacyMivaNiaMarker = false)
    {
        var markerPath = Path.Combine(installDir, _options.CurrentVersionFile);
        if (File.Exists(markerPath))
        {
            return File.ReadAllText(markerPath).Trim();
        }

        if (allowLegacyMivaNiaMarker)
        {
            var legacyMarkerPath = Path.Combine(installDir, LegacyMivaNiaVersionFile);
            if (File.Exists(legacyMarkerPath))
            {
                return File.ReadAllText(legacyMarkerPath).Trim();
            }
        }

        return "0.0.0";
    }

    private static bool IsMivaNiaComponent(string product)
    {
        return product.StartsWith("MivaNia", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the grandparent of the first MivaNia install folder whose parent is named
    /// "services". Example: ".../root/services/agent" returns ".../root"; null means no recovery
    /// session is begun.
    /// </summary>
    private static string? ResolveMivaNiaBackendRoot(IEnumerable<ComponentUpdate> components)
    {
        foreach (var component in components.Where(component => IsMivaNiaComponent(component.Product)))
        {
            var agentDir = Directory.GetParent(component.InstallDir);
            if (agentDir is not null
                && agentDir.Name.Equals("services", StringComparison.OrdinalIgnoreCase)
                && agentDir.Parent is not null)
            {
                return agentDir.Parent.FullName;
            }
        }

        return null;
    }

    /// <summary>
    /// Reads "version" from wwwroot/version.json and appends "+build_number" when present. Example:
    /// version "1.8.0" and build "42" give "1.8.0+42", which compares as 1.8.0.42. A missing file
    /// or field, or malformed JSON, gives null, so the marker is used instead.
    /// </summary>
    private string? TryReadCoreAppVersion()
    {
        var versionPath = Path.Combine(_options.CoreInstallDir, "wwwroot", "version.json");
        if (!File.Exists(versionPath))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(versionPath));
            var root = document.RootElement;
            if (!root.TryGetProperty("version", out var versionElement))
            {
                return null;
            }

            var version = versionElement.GetString();
            if (string.IsNullOrWhiteSpace(version))
            {
                return null;
            }

            if (root.TryGetProperty("build_number", out var buildElement))
            {
                var build = buildElement.GetString();
                if (!string.IsNullOrWhiteSpace(build))
                {
                    return version + "+" + build;
                }
            }

            return version;
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Nao foi possivel ler a versao atual do CORE em {Path}.", versionPath);
            return null;
        }
    }

    /// <summary>
    /// Creates every subfolder first so empty folders are copied too, then copies files by relative
    /// path. The skip set matches whole relative paths, ignoring case only on Windows.
    /// </summary>
    private static void CopyDirectory(
        string sourceDir,
        string targetDir,
        bool overwrite,
        IEnumerable<string>? skipRelativeFiles = null)
    {
        var skip = new HashSet<string>(skipRelativeFiles ?? Array.Empty<string>(), OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal);

        foreach (var directory in Directory.EnumerateDirectories(sourceDir, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Path.Combine(targetDir, Path.GetRelativePath(sourceDir, directory)));
        }

        foreach (var file in Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(sourceDir, file);
            if (skip.Contains(relative))
            {
                continue;
            }

            var target = Path.Combine(targetDir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite);
        }
    }

    private static void DeleteDirectory(string path)
    {
        if (Directory.Exists(path))
        {
            Directory.Delete(path, recursive: true);
        }
    }

    /// <summary>
    /// Compares numerically when both strings parse and falls back to ordinal case-insensitive text
    /// otherwise. Example: "1.10.0" against "1.9.0" is positive numerically, where text alone would
    /// put it lower.
    /// </summary>
    private static int CompareVersions(string left, string right)
    {
        if (TryParseComparableVersion(left, out var leftVersion) && TryParseComparableVersion(right, out var rightVersion))
        {
            return leftVersion.CompareTo(rightVersion);
        }

        return string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryParseComparableVersion(string version, out Version parsed)
    {
        var parts = version.Split('-', '+')[0].Split('.', StringSplitOptions.RemoveEmptyEntries).ToList();
        while (parts.Count < 3)
        {
            parts.Add("0");
        }

        var build = version.Contains('+', StringComparison.Ordinal)
            ? version[(version.IndexOf('+') + 1)..].Split('-', '.')[0]
            : "0";
        parts.Add(int.TryParse(build, out var buildNumber)
            ? buildNumber.ToString(CultureInfo.InvariantCulture)
            : "0");
        return Version.TryParse(string.Join('.', parts), out parsed);
    }

    /// <summary>
    /// Prefix test used only to spot a runtime-style "2." marker left in the Core folder.
    /// </summary>
    private static bool LooksLikeRuntimeVersion(string version)
    {
        return version.StartsWith("2.", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Prefix test on the incoming Core version; together with the test above it decides whether
    /// the Core marker is ignored.
    /// </summary>
    private static bool LooksLikeCoreAppVersion(string version)
    {
        return version.StartsWith("1.", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Gives the folder name used for payload lookup, backup and preserve subfolders: "core" and
    /// "engine" for the two fixed products, otherwise the trimmed lowercase product name.
    /// </summary>
    private static string ComponentName(string product)
    {
        if (product.Equals("Core", StringComparison.OrdinalIgnoreCase))
        {
            return "core";
        }

        if (product.Equals("GarrobexEngineV2", StringComparison.OrdinalIgnoreCase))
        {
            return "engine";
        }

        return product.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Replaces characters invalid in file names, and whitespace, with '-'. Example: "Miva Nia"
    /// gives "Miva-Nia".
    /// </summary>
    private static string SafeFileSegment(string value)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        return new string(value.Trim().Select(character => invalidChars.Contains(character) || char.IsWhiteSpace(character) ? '-' : character).ToArray());
    }

    /// <summary>
    /// Pairs a component description with the path of its downloaded archive, one per entry passed
    /// to InstallComponentsAsync.
    /// </summary>
    public sealed record ComponentPackage(UpdateComponent Component, string PackagePath);

    /// <summary>
    /// One component's working description for a cycle. Name names its backup and preserve
    /// subfolders, PreserveFiles are relative paths kept across the replace, and lower StopOrder
    /// and StartOrder values run first.
    /// </summary>
    private sealed record ComponentUpdate(
        string Product,
        string Version,
        string Name,
        string PayloadDir,
        string InstallDir,
        string[] PreserveFiles,
        string? ServiceName,
        string ExpectedExecutable,
        string[] ProcessNames,
        int StopOrder,
        int StartOrder);

    /// <summary>
    /// OriginalComponents is every component asked for, Components those still updatable after
    /// stopping, and StoppedServices the services this cycle must restart.
    /// </summary>
    private sealed record ServiceStopOutcome(
        IReadOnlyList<ComponentUpdate> OriginalComponents,
        ComponentUpdate[] Components,
        string[] StoppedServices);
}
