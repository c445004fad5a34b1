using System;
using System.Text.Json.Serialization;

namespace JallaVo.Core;

/// <summary>License state as cached locally and exchanged with the core.</summary>
internal sealed class LicenseState
{
    [JsonPropertyName("token")]
    public string Token { get; set; } = "";

    [JsonPropertyName("license_no")]
    public string LicenseNo { get; set; } = "";

    [JsonPropertyName("plan")]
    public string Plan { get; set; } = "";

    /// <summary>Expiry time (yyyy-MM-dd HH:mm:ss, local); null for permanent licenses.</summary>
    [JsonPropertyName("expires_at")]
    public string? ExpiresAt { get; set; }

    [JsonPropertyName("permanent")]
    public bool Permanent { get; set; }

    [JsonPropertyName("device_code")]
    public string DeviceCode { get; set; } = "";

    [JsonPropertyName("rebind_count")]
    public int RebindCount { get; set; }

    /// <summary>Time the state was created; defaults to now.</summary>
    [JsonPropertyName("saved_at")]
    public DateTime SavedAt { get; set; } = DateTime.Now;

    /// <summary>Last time the cache was written (used by the clock gate).</summary>
    [JsonPropertyName("last_check_at")]
    public DateTime LastCheckAt { get; set; }

    /// <summary>Proof value carried with the cached token.</summary>
    [JsonPropertyName("proof")]
    public string Proof { get; set; } = "";

    [JsonIgnore]
    public bool HasToken => !string.IsNullOrEmpty(Token);

    [JsonIgnore]
    public bool IsTrial => string.Equals(Plan, "trial", StringComparison.OrdinalIgnoreCase);

    /// <summary>Parsed ExpiresAt (local time); null when permanent or unparseable.</summary>
    [JsonIgnore]
    public DateTime? ExpiresAtTime =>
        !Permanent && !string.IsNullOrEmpty(ExpiresAt) && DateTime.TryParse(ExpiresAt, out var dt) ? dt : null;

    [JsonIgnore]
    public string ExpireText => !Permanent && !string.IsNullOrEmpty(ExpiresAt) ? $"{ExpiresAt} 到期" : "永久有效";
}
