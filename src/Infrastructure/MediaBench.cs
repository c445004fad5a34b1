/*
 * Command-line benchmark that runs every image in a directory through MediaCore.CompressImage
 * three times, once per output format, and writes the outputs plus report.json into the output
 * directory. Each attempt becomes one report entry, whether it succeeded, failed or threw. The
 * fixed compression values passed in the loop are repeated by hand in the report's params block.
 * The return value is the process exit code: 2 for a missing source directory, 1 if any attempt
 * failed, 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using JallaVo.Core;

namespace JallaVo.Infrastructure;

/// <summary>
/// Media writer benchmark.
///
/// For each image in the source directory, writes PNG, JPEG and WebP outputs with fixed parameters
/// and writes report.json with size, PSNR, mode and SHA-256 per output.
/// </summary>
internal static class MediaBench
{
    /// <summary>
    /// Matched against the lowercased extension, so ".PNG" or ".Jpg" files are included too.
    /// </summary>
    static readonly string[] ImageExts = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".tif", ".tiff" };

    /// <returns>Process exit code.</returns>
    public static int Run(string srcDir, string outDir)
    {
        if (!Directory.Exists(srcDir))
        {
            Console.Error.WriteLine($"素材目录不存在：{srcDir}");
            return 2;
        }

        Directory.CreateDirectory(outDir);

        // GetFiles without options lists only the top directory; ordinal sorting by file name
        // keeps report order the same across machines and cultures.
        var sources = Directory.GetFiles(srcDir)
            .Where(f => ImageExts.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal)
            .ToList();

        var report = new List<object>();
        var fails = 0;
        string[] outExts = ["png", "jpeg", "webp"];

        foreach (var src in sources)
        {
            var baseName = Path.GetFileNameWithoutExtension(src);
            for (var fmt = 0; fmt < outExts.Length; fmt++)
            {
                var ext = outExts[fmt];
                // Example: "cat.png" gives cat_png.png, cat_jpeg.jpg and cat_webp.webp, since only
                // the JPEG output gets a different file extension.
                var outPath = Path.Combine(outDir, $"{baseName}_{ext}.{(ext == "jpeg" ? "jpg" : ext)}");
                try
                {
                    // Format index: 0 PNG, 1 JPEG, 2 WebP; PNG size budget 110%.
                    var result = MediaCore.CompressImage(src, outPath,
                        fmt, 122, 72, 0f, fmt == 0 ? 110 : 0, Cjpeg.Path);
                    // Success needs both the core's Ok flag and a non-empty file on disk. A failed
                    // attempt that still left a file reports that file's size and hash with an
                    // empty name.
                    var ok = result.Ok && File.Exists(outPath) && new FileInfo(outPath).Length > 0;
                    if (!ok)
                        fails++;
                    report.Add(new
                    {
                        source = Path.GetFileName(src),
                        ext,
                        ok,
                        size = File.Exists(outPath) ? new FileInfo(outPath).Length : 0,
                        psnr = result.Psnr,
                        mode = result.Mode,
                        sha256 = File.Exists(outPath) ? Sha256(outPath) : "",
                        name = ok ? Path.GetFileName(outPath) : "",
                        error = result.Message
                    });
                }
                catch (Exception e)
                {
                    fails++;
                    report.Add(new
                    {
                        source = Path.GetFileName(src),
                        ext,
                        ok = false,
                        size = 0L,
                        psnr = 0.0,
                        mode = "",
                        sha256 = "",
                        name = "",
                        error = e.Message
                    });
                }
            }
        }

        // These params must match the literal arguments passed to CompressImage above, or the
        // report describes settings that were not used.
        var payload = new
        {
            host = "windows",
            runtime = "JallaVo",
            @params = new
            {
                colors = 122,
                quality = 72,
                dither = 0,
                budgetPct = 110
            },
            cjpeg = Cjpeg.Path ?? "",
            srcDir = Path.GetFullPath(srcDir),
            results = report
        };
        var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
        var reportPath = Path.Combine(outDir, "report.json");
        // UTF8Encoding(false) writes the report without a byte order mark.
        File.WriteAllText(reportPath, json, new System.Text.UTF8Encoding(false));
        Console.WriteLine($"已写入 {reportPath}（{report.Count} 条，失败 {fails}）");
        return fails == 0 ? 0 : 1;
    }

    static string Sha256(string path)
    {
        // Reads the whole output file into memory and returns lowercase hex, for example a
        // 64-character digest per file.
        var bytes = File.ReadAllBytes(path);
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }
}
