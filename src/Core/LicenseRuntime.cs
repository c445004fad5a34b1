using System;

namespace JallaVo.Core;

/// <summary>
/// License state machine. Gate every paid feature through here.
///
/// Status flow: initialize → (cached token? verify : fetch trial). On-demand guards use
/// EnsureUsable / CheckExpiry (local cache + clock gate). Status changes fire <see cref="StateChanged"/>.
/// </summary>
internal static class LicenseRuntime
{
    static LicenseState? _state;

    public static LicenseState? State => _state;
    public static LicenseStatusKind Status { get; private set; }

    /// <summary>Fires after the license state changes.</summary>
    public static event Action? StateChanged;

    /// <summary>Status text: 试用中 / 已激活 / 未激活.</summary>
    public static string StatusText => Status switch
    {
        LicenseStatusKind.Trial => "试用中",
        LicenseStatusKind.Active => "已激活",
        _ => "未激活"
    };

    /// <summary>Last dropped license (for a renewal notice).</summary>
    public static LicenseState? LastExpired { get; private set; }

    /// <summary>
    /// True only when the last dropped license was not a trial, so a renewal notice can tell paid
    /// from trial expiry.
    /// </summary>
    public static bool ExpiredWasPaid
    {
        get
        {
            var last_exp_var = LastExpired;
            return last_exp_var is not null && !last_exp_var.IsTrial;
        }
    }

    /// <summary>Step 1: cached token → cloud verify; online success adopts the state; 401–403 drops; other failures use the cache; no cache → trial.</summary>
    public static async System.Threading.Tasks.Task<LicenseStatusKind> InitializeAsync()
    {
        var cached = LicenseStore.Load();
        if (cached is null)
        {
            // With no cache, a failed trial request leaves the app Unlicensed via Adopt(null).
            var (trial_ok, _, tr_state, _) = await LicenseClient.TrialAsync();
            Adopt(trial_ok ? tr_state : null);
            return Status;
        }

        var (ok, reason, state, status) = await LicenseClient.VerifyAsync();
        if (ok && state is not null)
        {
            Adopt(state);
        }
        else if (status is >= 401 and <= 403)
        {
            // Genuine revocation; network/server errors are treated as offline.
            Drop(cached);
        }
        else
        {
            // Offline/server error: use local cache, under EnsureUsable gate.
            Adopt(cached);
        }

        return Status;
    }

    /// <summary>Step 3: any action gate; expired or clock rollback → Drop, otherwise → Unlicensed.</summary>
    public static bool EnsureUsable()
    {
        if (_state is null || !_state.HasToken)
        {
            return false;
        }

        var verdict = LicenseStore.Evaluate(_state);
        if (verdict.Ok)
        {
            return true;
        }

        // Expiry and clock rollback also clear the cache and record LastExpired; any other failed
        // verdict only resets the in-memory status.
        if (verdict.Reason is "expired" or "clock_rollback")
        {
            Drop();
        }
        else
        {
            SetUnlicensed();
        }

        return false;
    }

    /// <summary>Step 4: local time gate; drops the state on any failed verdict; true when it expired or the clock rolled back.</summary>
    public static bool CheckExpiry()
    {
        if (_state is null || !_state.HasToken)
        {
            return false;
        }

        var verdict = LicenseStore.Evaluate(_state);
        if (verdict.Ok)
        {
            return false;
        }

        // Unlike EnsureUsable, every failed verdict clears the cache here; the return value
        // reports only expiry or rollback.
        var removed = verdict.Reason is "expired" or "clock_rollback";
        Drop();
        return removed;
    }

    /// <summary>Paid-feature gate: passes only when EnsureUsable does.</summary>
    public static bool AllowFeature()
    {
        return EnsureUsable();
    }

    /// <summary>
    /// Adopt verified state: Status trial/active. License fields (license_no / plan / permanent /
    /// device_code / expires_at) come from the Rust evaluate verdict; the remaining
    /// token / saved_at / proof remain as State cache.
    /// </summary>
    public static void Adopt(LicenseState? state)
    {
        // A state without a token is treated the same as null.
        var next = state is not null && state.HasToken ? state : null;
        if (next is null)
        {
            SetUnlicensed();
            return;
        }

        var verdict = LicenseStore.Evaluate(next);
        if (!verdict.Ok)
        {
            if (verdict.Reason is "expired" or "clock_rollback")
            {
                Drop(next);
            }
            else
            {
                SetUnlicensed();
            }

            return;
        }

        // Verdict fields overwrite the state before it becomes current, so State always reflects
        // the core's verdict.
        ApplyVerdict(next, verdict);
        _state = next;
        Status = verdict.Trial ? LicenseStatusKind.Trial : LicenseStatusKind.Active;
        NotifyStateChanged();
    }

    /// <summary>Drop session (clear cache, fall to Unlicensed). Records LastExpired for a renewal notice.</summary>
    public static void Drop(LicenseState? lastKnown = null)
    {
        // Captured before clearing so StateChanged fires only when something was actually set;
        // dropping twice notifies once.
        var prev_was_set = _state is not null || Status != LicenseStatusKind.Unlicensed;
        // An explicit lastKnown wins over the in-memory state, so InitializeAsync can record the
        // cached license it never adopted.
        if (lastKnown is not null)
        {
            LastExpired = lastKnown;
        }
        else if (_state is not null)
        {
            LastExpired = _state;
        }

        // The store is cleared even when nothing was set, so a revoked cache is not reloaded on
        // the next start.
        LicenseStore.Clear();
        _state = null;
        Status = LicenseStatusKind.Unlicensed;
        if (prev_was_set)
        {
            NotifyStateChanged();
        }
    }

    static void ApplyVerdict(LicenseState state, LicenseStore.Verdict verdict)
    {
        state.LicenseNo = verdict.LicenseNo;
        state.Plan = verdict.Plan;
        state.Permanent = verdict.Permanent;
        state.DeviceCode = verdict.DeviceCode;
        // Example: ExpiresAtMs 0 or a permanent license yields null ExpiresAt, shown as "永久有效".
        state.ExpiresAt = !verdict.Permanent && verdict.ExpiresAtMs > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(verdict.ExpiresAtMs).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")
            : null;
    }

    static void SetUnlicensed()
    {
        var prev_was_set = _state is not null || Status != LicenseStatusKind.Unlicensed;
        _state = null;
        Status = LicenseStatusKind.Unlicensed;
        if (prev_was_set)
        {
            NotifyStateChanged();
        }
    }

    /// <summary>Isolate handler exceptions to avoid aborting other subscribers.</summary>
    static void NotifyStateChanged()
    {
        // Copied to a local so handlers added or removed during notification do not change this
        // pass.
        var handlers = StateChanged;
        if (handlers is null)
        {
            return;
        }

        foreach (Action handler in handlers.GetInvocationList())
        {
            try
            {
                handler();
            }
            catch
            {
                // Ignore single subscriber errors.
            }
        }
    }
}
