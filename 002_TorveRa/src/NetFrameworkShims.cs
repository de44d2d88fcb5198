using System.Runtime.InteropServices;

namespace TorveRa;

// What net48 lacks of the newer .NET calls this program makes.
internal static class NetFrameworkShims
{
    extension(File)
    {
        public static void Move(string source, string destination, bool overwrite)
        {
            if (overwrite && File.Exists(destination)) File.Delete(destination);
            File.Move(source, destination);
        }
    }

    extension(Path)
    {
        public static bool IsPathFullyQualified(string path) =>
            Environment.OSVersion.Platform == PlatformID.Win32NT
                ? path.Length >= 3 && path[1] == ':' && (path[2] == '\\' || path[2] == '/') || path.StartsWith(@"\\", StringComparison.Ordinal)
                : path.StartsWith("/", StringComparison.Ordinal);
    }

    extension(TextBox box)
    {
        // EM_SETCUEBANNER is a Windows edit-control message; Mono's text box has no cue banner.
        public string PlaceholderText
        {
            set { if (Environment.OSVersion.Platform == PlatformID.Win32NT) SendMessage(box.Handle, 0x1501, (IntPtr)1, value); }
        }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
}
