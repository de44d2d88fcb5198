/*
 * Replaces a file by writing a sibling ".tmp" file and moving it over the target, with a static
 * semaphore letting one replacement run at a time.
 */
namespace MivaNia.Api.Services;

internal static class CurrentOperationalReportFile
{
    private static readonly SemaphoreSlim Gate = new(1, 1);

    internal static async Task ReplaceAsync(string path, byte[] content, CancellationToken ct)
    {
        // If this wait is cancelled, the exception is thrown before the try, so Release never runs
        // for a gate that was not taken.
        await Gate.WaitAsync(ct);
        var temporary = path + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Write the replacement before the rename.
            await File.WriteAllBytesAsync(temporary, content, ct);
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            try
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
            finally
            {
                Gate.Release();
            }
        }
    }
}
