/*
 * Resolves the directory that holds the settings and key files, creating it if it is missing.
 */
namespace Core.Infrastructure.Settings;

internal static class CoreSettingsPaths
{
    public static string ResolveRoot()
    {
        var configured = Environment.GetEnvironmentVariable("CORE_DATA_DIR");
        // When CORE_DATA_DIR is set, it is used after expanding environment variables and making
        // the path absolute; otherwise a fixed subfolder of the user's application-data folder is
        // used.
        var preferredRoot = string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PelmeTra",
                "Core")
            : Path.GetFullPath(Environment.ExpandEnvironmentVariables(configured));
        Directory.CreateDirectory(preferredRoot);
        return preferredRoot;
    }
}
