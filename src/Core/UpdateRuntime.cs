/*
 * Runs update checks in the background and on demand, sharing one in-flight flag and a set of
 * versions already shown. Start begins a loop of silent checks. CheckManualAsync uses the same
 * CheckAsync, which calls UpdateClient.CheckAsync, skips repeat reminders and opens UpdateDialog
 * on the owner's dispatcher.
 */
using System.Windows;
using System.Windows.Threading;
using JallaVo.Controls;

namespace JallaVo.Core;

/// <summary>
/// 软件内更新运行期：启动 8 秒后静默检查，之后每 60 分钟轮询一次（完全静默
/// ——无更新/网络错误不打扰用户；有更新按需弹 <see cref="UpdateDialog"/>）。
/// 手动检查走 <see cref="CheckManualAsync"/>，会有明确的「已是最新/失败」提示。
/// </summary>
internal static class UpdateRuntime
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(60);
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(8);

    private static readonly object Sync = new();
    /// <summary>
    /// Holds each latest version already shown. It is never cleared, so it grows by one entry per
    /// distinct version.
    /// </summary>
    private static readonly HashSet<string> RemindedVersions = new();
    /// <summary>
    /// Set to 1 while a check runs and swapped atomically, so two checks never overlap.
    /// </summary>
    private static int _checking;
    private static bool _started;

    /// <summary>应用启动后调用一次，开始静默轮询。</summary>
    public static void Start(Window owner)
    {
        lock (Sync)
        {
            if (_started) return;
            _started = true;
        }
        // The loop runs for the life of the process; Start returns without waiting for it.
        _ = LoopAsync(owner);
    }

    private static async Task LoopAsync(Window owner)
    {
        await Task.Delay(StartupDelay);
        while (true)
        {
            await CheckAsync(owner, manual: false);
            await Task.Delay(Interval);
        }
    }

    /// <summary>手动检查更新：结果（含已是最新/失败）都会提示。</summary>
    public static Task CheckManualAsync(Window owner) => CheckAsync(owner, manual: true);

    private static async Task CheckAsync(Window owner, bool manual)
    {
        // A check that finds another in progress returns without clearing the flag, because the
        // running check resets it in its finally block.
        if (Interlocked.Exchange(ref _checking, 1) == 1)
        {
            if (manual) ShowTip(owner, "正在检查更新，请稍候…");
            return;
        }
        try
        {
            var info = await UpdateClient.CheckAsync();
            if (info == null)
            {
                if (manual) ShowTip(owner, "检查更新失败，请检查网络后重试");
                return;
            }
            if (!info.HasUpdate)
            {
                if (manual) ShowTip(owner, $"已是最新版本（{info.CurrentVersion}）");
                return;
            }

            // 同一版本只提醒一次；强制更新每次都提醒
            bool shouldReminded;
            lock (Sync)
            {
                // Add returns false when the version is already present, which means it was shown
                // before.
                shouldReminded = !RemindedVersions.Add(info.LatestVersion);
            }
            // A silent check skips a repeat reminder unless the update is forced; a manual check
            // always shows it.
            if (shouldReminded && !info.Force && !manual) return;

            // The dialog is marshalled to the window's UI thread because this continuation may
            // resume on another thread.
            await owner.Dispatcher.InvokeAsync(() => UpdateDialog.Show(owner, info, info.Force));
        }
        finally
        {
            Interlocked.Exchange(ref _checking, 0);
        }
    }

    /// <summary>
    /// Invoke blocks the caller until the message box is closed.
    /// </summary>
    private static void ShowTip(Window owner, string text) =>
        owner.Dispatcher.Invoke(() => MessageBox.Show(owner, text, "检查更新",
            MessageBoxButton.OK, MessageBoxImage.Information));
}
