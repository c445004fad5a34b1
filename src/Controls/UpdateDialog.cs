/*
 * Shows a modal update prompt. On request it downloads the installer for the latest version into a
 * per-version temp file, checks its first bytes, launches it through the shell and shuts the
 * application down. Show builds the dialog and runs it modally; for a forced update the
 * constructor swaps the close and later buttons for an exit button. _downloading blocks a second
 * download, the Enter shortcut and closing while a transfer runs, and _allowClose is set just
 * before shutdown so OnClosing lets the dialog go. On failure the partial file is deleted and the
 * dialog returns to idle with a warning.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JallaVo.Core;

namespace JallaVo.Controls;

/// <summary>
/// 软件更新弹窗。不做静默替换（自更新）那一套 ——
/// 把安装包下到临时目录、校验确实是安装包、启动安装程序，然后让当前程序退出；
/// 真正的升级交给安装程序处理。
/// 非强更时可以"以后再说"；强更时只能下载或退出。
/// </summary>
public partial class UpdateDialog : ModalDialogBase
{
    private readonly UpdateClient.UpdateInfo _info;
    private readonly bool _force;
    /// <summary>
    /// Set only on the two paths that shut the application down; without it OnClosing would cancel
    /// the dialog's close during a forced update or a download.
    /// </summary>
    private bool _allowClose;
    private bool _downloading;

    private UpdateDialog(UpdateClient.UpdateInfo info, bool force)
    {
        InitializeComponent();
        _info = info;
        _force = force;
        VersionText.Text = $"当前版本 {info.CurrentVersion}  →  最新版本 {info.LatestVersion}"
            + (force ? "（此版本必须更新后才能继续使用）" : "");
        // Null, empty or whitespace notes show a fixed placeholder; otherwise surrounding
        // whitespace is trimmed.
        NotesText.Text = string.IsNullOrWhiteSpace(info.Notes) ? "本次更新未提供说明。" : info.Notes.Trim();

        if (force)
        {
            Title = "需要更新";
            TitleText.Text = "当前版本已停止服务";
            CloseButton.Visibility = Visibility.Collapsed;
            LaterButton.Visibility = Visibility.Collapsed;
            ExitButton.Visibility = Visibility.Visible;
        }

        // Enter is always marked handled so it goes no further, and it does nothing during a
        // download or in forced mode.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            if (_downloading) return;
            // 非强更：回车 = 以后再说（默认不更新继续用）；强更没有这条路，不放。
            if (!_force) CloseWithAnimation(false);
        };
    }

    internal static void Show(Window? owner, UpdateClient.UpdateInfo info, bool force)
    {
        var dlg = new UpdateDialog(info, force);
        dlg.RunModal(owner);
    }

    /// <summary>下载并运行安装程序；成功后退出当前程序。</summary>
    private async void OnDownload(object sender, RoutedEventArgs e)
    {
        // Ignores a second click while a download is running.
        if (_downloading) return;
        // Only https addresses are downloaded; anything else stops here with a warning, and no
        // file is touched.
        if (!_info.DownloadUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            SetHint("下载地址无效，请稍后再试。", true);
            return;
        }

        // Computed before the try so the catch can delete whatever was written to this path.
        var path = UpdateFileFor(_info.LatestVersion);
        SetDownloading(true);
        DownloadBar.Value = 0;
        SetHint("正在下载安装包…", false);

        try
        {
            await DownloadAsync(_info.DownloadUrl, path);
            // Runs after DownloadAsync has closed the file, so the header check reads the finished
            // download.
            EnsureInstaller(path);
        }
        catch (Exception ex)
        {
            // Removes a partial or rejected file so a retry starts clean; deletion errors are
            // ignored.
            TryDelete(path);
            SetDownloading(false);
            SetHint($"下载失败：{ex.Message}\n请检查网络后重试。", true);
            return;
        }

        // 到这里已经是安装包了。启动它之后直接退出程序，不等安装程序的任何事件。
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // If the launch fails, the downloaded file is kept and its path is shown so it can be
            // started by hand.
            SetDownloading(false);
            SetHint($"安装包已下载到 {path}，但没能启动它：{ex.Message}", true);
            return;
        }
        // Set before Shutdown so OnClosing lets this dialog close, even though _downloading is
        // still true.
        _allowClose = true;
        Application.Current.Shutdown();
    }

    /// <summary>每个版本独立文件，升级失败后重试也不会顶到上一轮的残留。</summary>
    private static string UpdateFileFor(string version)
    {
        // Characters that are not allowed in file names are removed; a version such as 2.1.0 stays
        // as it is, and one made only of such characters becomes latest.
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(version.Where(c => !invalid.Contains(c)).ToArray());
        if (safe.Length == 0)
        {
            safe = "latest";
        }
        // The installer goes into a subfolder of the user's temp directory, with one file per
        // version.
        return Path.Combine(Path.GetTempPath(), "TalroRia-Update", $"TalroRia-Setup-{safe}.exe");
    }

    /// <summary>流式下载：进度都报得出来；不整文件读进内存。</summary>
    private async Task DownloadAsync(string url, string path)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        // ResponseHeadersRead returns once the headers arrive, so the loop below reads the body in
        // chunks instead of buffering it whole.
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        // A non-success status code throws here, before any file is created.
        resp.EnsureSuccessStatusCode();
        // ContentLength is null when the server sends no length; the download then still runs, but
        // no progress is reported.
        var total = resp.Content.Headers.ContentLength;
        // The temp subfolder may not exist yet; CreateDirectory does nothing if it already does.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        TryDelete(path);

        await using var src = await resp.Content.ReadAsStreamAsync();
        await using var dst = File.Create(path);
        var buffer = new byte[81920];
        long done = 0;
        int read;
        // The awaits resume on the UI thread that started the download, which lets the loop update
        // DownloadBar and the hint directly.
        while ((read = await src.ReadAsync(buffer)) > 0)
        {
            await dst.WriteAsync(buffer.AsMemory(0, read));
            done += read;
            if (total is > 0)
            {
                // Example: 12,582,912 of 50,331,648 bytes gives 25% and 12.0 / 48.0 MB; Math.Min
                // keeps the bar at 100 if more bytes arrive than announced.
                var pct = Math.Min(100.0, done * 100.0 / total.Value);
                DownloadBar.Value = pct;
                SetHint($"正在下载安装包… {pct:F0}%（{done / 1048576.0:F1} / {total.Value / 1048576.0:F1} MB）", false);
            }
        }
    }

    /// <summary>确认下到的是可执行的安装包（PE 头）。</summary>
    private static void EnsureInstaller(string path)
    {
        using var fs = File.OpenRead(path);
        var head = new byte[2];
        // Windows executables begin with the bytes MZ; a file shorter than two bytes, or a
        // returned HTML page, fails this check.
        if (fs.Read(head, 0, 2) != 2 || head[0] != (byte)'M' || head[1] != (byte)'Z')
        {
            throw new InvalidDataException("下载到的内容不是安装包（可能被网络拦截或服务端返回了错误页）。");
        }
    }

    /// <summary>
    /// Best-effort delete: every exception is swallowed, so a locked file simply stays behind.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Keeps the busy flag and the download, later and close buttons in step, so one call switches
    /// the dialog between idle and busy.
    /// </summary>
    private void SetDownloading(bool busy)
    {
        _downloading = busy;
        DownloadButton.IsEnabled = !busy;
        LaterButton.IsEnabled = !busy;
        CloseButton.IsEnabled = !busy;
        DownloadButton.Content = busy ? "正在下载…" : "下载并安装";
        DownloadBar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnLater(object sender, RoutedEventArgs e)
    {
        if (_force) return;
        CloseWithAnimation(false);
    }

    private void OnExit(object sender, RoutedEventArgs e)
    {
        _allowClose = true;
        Application.Current.Shutdown();
    }

    private void SetHint(string text, bool warn)
    {
        HintText.Text = text;
        // Uses a resource reference rather than a fixed brush, so the color follows later changes
        // to that resource.
        HintText.SetResourceReference(TextBlock.ForegroundProperty,
            warn ? "WarningBrush" : "TextTertiaryBrush");
    }

    private void OnHeaderDrag(object sender, MouseButtonEventArgs e)
    {
        // DragMove is called only while the button is still down, which WPF requires.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // 正在下载不能随手关掉（Alt+F4 之类的路子也挡住）。
        if (_downloading && !_allowClose)
        {
            e.Cancel = true;
            return;
        }
        // 强更：只能下载安装或退出程序，任何其它关闭路线（Alt+F4、任务栏右键关闭）一律挡回去。
        // 放行的口只剩「退出程序」与下载安装成功两处，它们都会置 _allowClose。
        if (_force && !_allowClose)
        {
            e.Cancel = true;
            return;
        }
        // Reached for a non-forced dialog when idle, or for any dialog once _allowClose is set.
        base.OnClosing(e);
    }
}
