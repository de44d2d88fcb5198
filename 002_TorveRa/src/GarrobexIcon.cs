/*
 * Loads the application icon by trying, in order, an embedded resource ending in GarrobexOne.ico,
 * that file beside the executable, then a PNG beside it scaled to 32 by 32. Any exception in these
 * steps is swallowed, and the standard application icon is returned when nothing loads.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;

namespace TorveRa;

internal static class GarrobexIcon
{
    public static Icon Load()
    {
        try
        {
            // The match is a case-insensitive suffix test, so a namespace-prefixed resource name
            // is found, and the first match wins.
            var manifestIconName = Assembly.GetExecutingAssembly()
                .GetManifestResourceNames()
                .FirstOrDefault(name => name.EndsWith("GarrobexOne.ico", StringComparison.OrdinalIgnoreCase));

            if (manifestIconName is not null)
            {
                using var iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(manifestIconName);
                if (iconStream is not null)
                {
                    return new Icon(iconStream);
                }
            }

            var baseIconPath = Path.Combine(AppContext.BaseDirectory, "GarrobexOne.ico");
            if (File.Exists(baseIconPath))
            {
                return new Icon(baseIconPath);
            }

            // Runtime fallback for when tray resources still use the Garrobex One PNG.
            var pngPath = Path.Combine(AppContext.BaseDirectory, "GarrobexOne.png");
            if (File.Exists(pngPath))
            {
                using var source = new Bitmap(pngPath);
                using var resized = new Bitmap(source, new Size(32, 32));
                return Icon.FromHandle(resized.GetHicon());
            }
        }
        catch
        {
        }

        // Reached when no source exists or any step threw.
        return SystemIcons.Application;
    }
}
