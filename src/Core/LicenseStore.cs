/*
 * Maps the license cache between LicenseState objects and JSON strings exchanged with RustApi,
 * whose calls load, save, clear and evaluate the cache. Read and write failures are swallowed and
 * treated as no cache. Evaluate serializes the state, adds LastCheckAt as Unix milliseconds, and
 * turns the returned JSON into a Verdict. Any failure becomes a non-Ok verdict with reason
 * "internal_error" instead of an exception.
 */
using System;
using System.Text.Json;

namespace JallaVo.Core;

/// <summary>
/// Local license cache — storage and the clock verdict are done by the Synera.
/// This class only owns the JSON mapping and the core calls.
/// </summary>
internal static class LicenseStore
{
    /// <summary>
    /// Built only by ParseVerdict or as an "internal_error" fallback, so a missing JSON field
    /// leaves its empty string, false or zero default.
    /// </summary>
    internal sealed class Verdict
    {
        public bool Ok { get; init; }
        public string Reason { get; init; } = "";
        public string LicenseNo { get; init; } = "";
        public string Plan { get; init; } = "";
        public bool Permanent { get; init; }

        /// <summary>Absolute ms; 0 = permanent / not given.</summary>
        public long ExpiresAtMs { get; init; }
        public string DeviceCode { get; init; } = "";
        public bool Trial { get; init; }
    }

    static readonly JsonSerializerOptions JsonOpts = new();

    /// <summary>Read cache; null on failure or no token.</summary>
    public static LicenseState? Load()
    {
        try
        {
            // An empty string means no cache; a cache that parses but has an empty token is also
            // returned as null.
            var json = RustApi.LicenseLoad();
            if (json.Length == 0)
            {
                return null;
            }

            var state = JsonSerializer.Deserialize<LicenseState>(json, JsonOpts);
            return state is not null && state.HasToken ? state : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Write cache, stamping LastCheckAt.</summary>
    public static void Save(LicenseState state)
    {
        try
        {
            // The stamp is set on the passed object before serializing, so the caller's state and
            // the stored JSON carry the same LastCheckAt.
            state.LastCheckAt = DateTime.Now;
            RustApi.LicenseSave(JsonSerializer.Serialize(state, JsonOpts));
        }
        catch
        {
            // Swallow: cache is best-effort.
        }
    }

    /// <summary>Clear cache.</summary>
    public static void Clear()
    {
        try
        {
            RustApi.LicenseClear();
        }
        catch
        {
            // Swallow.
        }
    }

    /// <summary>
    /// Reloads and parses the cache on every read, so it is null whenever Load fails or the cache
    /// holds no token.
    /// </summary>
    public static string? CurrentToken => Load()?.Token;

    /// <summary>Local expiry verdict from the Synera.</summary>
    public static Verdict Evaluate(LicenseState state)
    {
        // A LastCheckAt never stamped by Save is the default DateTime, which ToUnixMs sends as 0.
        var last_check_ms = ToUnixMs(state.LastCheckAt);
        try
        {
            var json = RustApi.LicenseEvaluate(JsonSerializer.Serialize(state, JsonOpts), last_check_ms);
            return ParseVerdict(json);
        }
        catch
        {
            return new Verdict { Ok = false, Reason = "internal_error" };
        }
    }

    static Verdict ParseVerdict(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            return new Verdict
            {
                Ok = root.TryGetProperty("ok", out var ok_v) && ok_v.ValueKind == JsonValueKind.True,
                Reason = Str(root, "reason"),
                LicenseNo = Str(root, "license_no"),
                Plan = Str(root, "plan"),
                Permanent = root.TryGetProperty("permanent", out var per_v) && per_v.ValueKind == JsonValueKind.True,
                ExpiresAtMs = root.TryGetProperty("expires_at_ms", out var exp_v) && exp_v.ValueKind == JsonValueKind.Number
                    ? exp_v.GetInt64()
                    : 0L,
                DeviceCode = Str(root, "device_code"),
                Trial = root.TryGetProperty("trial", out var tri_v) && tri_v.ValueKind == JsonValueKind.True
            };
        }
        catch
        {
            return new Verdict { Ok = false, Reason = "internal_error" };
        }
    }

    /// <summary>
    /// Missing, null or non-string properties all become "", so callers never see null fields.
    /// </summary>
    static string Str(JsonElement root, string name) =>
        root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// An Unspecified-kind value such as one read back from JSON is taken as local time by
    /// ToUniversalTime before the millisecond count is taken.
    /// </summary>
    internal static long ToUnixMs(DateTime time) =>
        time != default ? new DateTimeOffset(time.ToUniversalTime()).ToUnixTimeMilliseconds() : 0L;
}
