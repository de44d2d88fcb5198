/*
 * Builds "<os>-<arch>" for the running process, for example "linux-x64" or "win-arm64". It throws
 * outside Windows, Linux and macOS; unlisted architectures use their lower-case enum name.
 */
using System.Runtime.InteropServices;

namespace VallaNix;

public static class RuntimeId
{
    public static string Current()
    {
        var os = OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsLinux() ? "linux" : OperatingSystem.IsMacOS() ? "osx" : throw new PlatformNotSupportedException("Sistema operacional nao suportado pelo updater.");
        var arch = RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X64 => "x64",
            Architecture.Arm64 => "arm64",
            Architecture.X86 => "x86",
            Architecture.Arm => "arm",
            _ => RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant()
        };

        return $"{os}-{arch}";
    }
}
