using System;
using System.IO;
using System.Text.Json;

namespace RemoteControl.Shared;

/// <summary>
/// Reads and writes the small files that the setup tool and the Agent share, never through a
/// link.
/// </summary>
internal static class LocalFiles
{
    // Read<T> reads configuration and state files, which are far smaller than this.
    private const int ReadLimit = 1024 * 1024;

    /// <summary>
    /// Refuses a path when it, or any folder above it, is a link or junction. A path that does
    /// not exist passes.
    /// </summary>
    internal static void NoLinks(string path)
    {
        // A link in any parent folder redirects the path as surely as a link at its end.
        for (var current = Path.GetFullPath(path);
             !string.IsNullOrEmpty(current);
             current = Path.GetDirectoryName(current))
        {
            // A missing path reads as attributes -1, which must not count as a link; a dangling
            // link has attributes of its own.
            var attributes = new FileInfo(current).Attributes;
            if ((int)attributes != -1 && (attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("LOCAL_FILE_LINK");
            }
        }
    }

    internal static void PrivateDirectory(string path, bool create)
    {
        NoLinks(path);
        if (create)
            Directory.CreateDirectory(path);
        if (!Directory.Exists(path))
            throw new DirectoryNotFoundException("LOCAL_DIRECTORY");
    }

    internal static byte[] ReadBytes(string path, int limit)
    {
        NoLinks(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > limit)
            throw new InvalidDataException("LOCAL_FILE_SIZE");
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    internal static T Read<T>(string path) where T : class =>
        JsonSerializer.Deserialize<T>(ReadBytes(path, ReadLimit)) ??
        throw new InvalidDataException("LOCAL_FILE_EMPTY");

    /// <summary>
    /// Writes the value as JSON so that a reader sees either the old file or the whole new one.
    /// </summary>
    internal static void Atomic<T>(string path, T value)
    {
        NoLinks(path);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, value);
                stream.Flush(true);
            }
            File.Move(temporary, path, true);
        }
        catch
        {
            File.Delete(temporary);
            throw;
        }
    }
}
