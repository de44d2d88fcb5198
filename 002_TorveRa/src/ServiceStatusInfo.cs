/*
 * Describes one service's install state, status, version and executable path.
 */
namespace TorveRa;

internal sealed record ServiceStatusInfo(
    string ServiceName,
    string DisplayName,
    bool Installed,
    string Status,
    string Version,
    string ExecutablePath)
{
    /// <summary>
    /// Uninstalled services never count as running.
    /// </summary>
    public bool IsRunning => Installed && Status.Equals("Running", StringComparison.OrdinalIgnoreCase);
}
