/*
 * Keeps one process-wide set of recently chosen image, folder, video and audio paths behind a
 * single lock. Setters store cleaned values, and getters check them against the disk at read time,
 * so a deleted path reads back as missing but is not removed from storage.
 */
using System.IO;

namespace JallaVo.Core;

/// <summary>
/// Shared "last selection" of images, folder, video and audio paths.
/// Getters only return paths that still exist on disk.
/// </summary>
public static class LastSelection
{
    /// <summary>
    /// One lock guards all four fields, so Clear resets them together for any getter.
    /// </summary>
    private static readonly object Gate = new();
    private static IReadOnlyList<string> _images = Array.Empty<string>();

    public static void SetImages(IEnumerable<string> paths)
    {
        // Blank entries are dropped and case-insensitive duplicates keep the first spelling, so
        // {"a.png","A.PNG"," "} stores only "a.png". The array is built before locking.
        var v = paths.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        lock (Gate) _images = v;
    }

    public static IReadOnlyList<string> GetImages()
    {
        // Returns a new filtered copy each call. Missing files are skipped but stay stored, so
        // they reappear if the file is recreated.
        lock (Gate) return _images.Where(File.Exists).ToArray();
    }

    private static string? _folder;

    public static void SetFolder(string dir)
    {
        // Whitespace-only input is stored as null, the same as clearing the folder.
        lock (Gate) _folder = string.IsNullOrWhiteSpace(dir) ? null : dir;
    }

    public static string? GetFolder()
    {
        lock (Gate) return !string.IsNullOrEmpty(_folder) && Directory.Exists(_folder) ? _folder : null;
    }

    private static string? _video;

    public static void SetVideo(string path)
    {
        lock (Gate) _video = string.IsNullOrWhiteSpace(path) ? null : path;
    }

    public static string? GetVideo()
    {
        lock (Gate) return !string.IsNullOrEmpty(_video) && File.Exists(_video) ? _video : null;
    }

    private static string? _audio;

    public static void SetAudio(string path)
    {
        lock (Gate) _audio = string.IsNullOrWhiteSpace(path) ? null : path;
    }

    public static string? GetAudio()
    {
        lock (Gate) return !string.IsNullOrEmpty(_audio) && File.Exists(_audio) ? _audio : null;
    }

    public static void Clear()
    {
        lock (Gate)
        {
            _images = Array.Empty<string>();
            _folder = null;
            _video = null;
            _audio = null;
        }
    }
}
