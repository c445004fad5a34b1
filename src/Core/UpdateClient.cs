/*
 * Asks the core, through RustApi.ApiCall with "update.check", whether a newer build exists, and
 * turns the JSON reply into an UpdateInfo. Any exception, a code other than 200 or a missing data
 * object yields null, so callers need only a null check.
 */
using System.Text.Json;

namespace JallaVo.Core;

/// <summary>
/// 检查更新（update.check）。
/// 只接受 https:// 下载链接；失败返回 null。
/// </summary>
internal static class UpdateClient
{
    /// <summary>
    /// Missing or non-string fields become empty strings, except CurrentVersion and LatestVersion,
    /// which fall back to AppInfo.Version.
    /// </summary>
    public sealed record UpdateInfo(
        string CurrentVersion,
        string LatestVersion,
        string MinVersion,
        bool HasUpdate,
        bool Force,
        string DownloadUrl,
        string Notes,
        string PublishedAt);

    public static async Task<UpdateInfo?> CheckAsync()
    {
        // The architecture is the runtime enum name lower-cased, e.g. "x64" or "arm64".
        var req = new { os = "windows", os_version = AppInfo.OsName, arch = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant(), app_version = AppInfo.Version };
        string json;
        try
        {
            var plain = System.Text.Json.JsonSerializer.Serialize(req);
            // The call runs on the thread pool so the blocking request does not hold the caller's
            // thread.
            json = await System.Threading.Tasks.Task.Run(() => RustApi.ApiCall("update.check", plain, null, AppInfo.Version));
        }
        catch { return null; }

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("code", out var codeEl) || codeEl.ValueKind != JsonValueKind.Number || codeEl.GetInt32() != 200)
                return null;
            if (!root.TryGetProperty("data", out var dataEl) || dataEl.ValueKind != JsonValueKind.Object) return null;

            // Str yields "" for absent, null or non-string values. Bool is true only for a literal
            // JSON true, so the string "true" counts as false.
            string Str(string name, JsonElement el) =>
                el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            bool Bool(string name, JsonElement el) =>
                el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

            string? latest = Str("latest_version", dataEl);
            string? current = Str("current_version", dataEl);
            string? url = Str("download_url", dataEl);
            bool hasUpdate = Bool("has_update", dataEl);
            // 仅接受 https:// 下载链接，得不到安全链接就不提示更新
            if (hasUpdate && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) hasUpdate = false;

            // Force can only be true when HasUpdate is, including after the https check above
            // clears it.
            return new UpdateInfo(
                CurrentVersion: string.IsNullOrEmpty(current) ? AppInfo.Version : current!,
                LatestVersion: string.IsNullOrEmpty(latest) ? AppInfo.Version : latest!,
                MinVersion: Str("min_version", dataEl),
                HasUpdate: hasUpdate,
                Force: hasUpdate && Bool("force", dataEl),
                DownloadUrl: url,
                Notes: Str("notes", dataEl),
                PublishedAt: Str("published_at", dataEl));
        }
        catch { return null; }
    }
}
