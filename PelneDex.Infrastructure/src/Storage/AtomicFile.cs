/*
 * Writes the whole content to a temporary file beside the target, flushes it to disk, then swaps
 * it into place.
 */
namespace PelneDex.Infrastructure.Storage;

using System;

public static class AtomicFile
{
    public static void Write(string path, ReadOnlySpan<byte> content)
    {
        var directory = Path.GetDirectoryName(path) ?? throw new ArgumentException(null, nameof(path));
        Directory.CreateDirectory(directory);

        // A GUID-named temp file in the same directory cannot collide, and CreateNew refuses to
        // overwrite one anyway.
        var temp = Path.Combine(directory, $"{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            stream.Write(content);
            stream.Flush(flushToDisk: true);
        }
        try
        {
            if (File.Exists(path))
            {
                File.Replace(temp, path, destinationBackupFileName: null, ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(temp, path);
            }
        }
        catch
        {
            // A failed swap removes the temp file before rethrowing.
            File.Delete(temp);
            throw;
        }
    }
}
