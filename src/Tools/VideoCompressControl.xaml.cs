/*
 * Lists video files that the user picks or drops, compresses them one at a time through
 * Core.VideoCompress into .mp4 files in a temp folder, and afterwards lets the user copy the
 * results to chosen locations. Each VideoJob holds the state of one file and is shown in both
 * FileList and ResultList. OnStart pairs every job with a unique temp target, runs the encoder on
 * a worker task and receives progress back through Progress<double>. A 500 ms DispatcherTimer
 * reads the shared timing fields (_itemP, _doneMediaSec, _doneWallSec, _current) to estimate the
 * remaining time and to move the overall bar. _running blocks removal and restarts during a run,
 * and _cts lets Stop cancel it.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace JallaVo.Tools;

/// <summary>
/// Per-file row model. Only Percent, RatioText, DetailText and Status raise change notifications,
/// so the plain auto-properties are expected to be set before the job is added to the list.
/// </summary>
public class VideoJob : INotifyPropertyChanged
{
    public string FilePath { get; set; } = "";
    public string FileName { get; set; } = "";
    public string SizeText { get; set; } = "";
    public long OriginalBytes { get; set; }                 // 原文件大小（用于汇总对比）
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// An empty property name tells WPF bindings that every property may have changed, so any one
    /// setter refreshes the whole row.
    /// </summary>
    private void OnChanged() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(""));

    private double _percent;
    public double DurationSec { get; set; }                // 源时长（秒），用于按时间预估
    /// <summary>
    /// Stays null until compression of this file succeeds. The ETA queue, UpdateBar's count
    /// fallback and OnDownload all treat a non-null value as "done".
    /// </summary>
    public string? OutputPath { get; set; }                 // 临时产物，全压完再选存放位置
    public double Percent { get => _percent; set { _percent = value; OnChanged(); } }
    private string _ratioText = "";
    public string RatioText { get => _ratioText; set { _ratioText = value; OnChanged(); } }    // 进度条上的 ↓23% / ↑5%（带方向）
    private string _detailText = "";
    public string DetailText { get => _detailText; set { _detailText = value; OnChanged(); } }  // 右侧 原 → 结果
    private string _status = "";
    public string Status { get => _status; set { _status = value; OnChanged(); } }
}

public partial class VideoCompressControl : UserControl
{
    /// <summary>
    /// Lower-case entries; AddFiles and folder drops compare them against ToLowerInvariant
    /// extensions, so ".MP4" is accepted too.
    /// </summary>
    private static readonly string[] _exts = { ".mp4", ".mov", ".mkv", ".avi", ".webm", ".flv", ".m4v", ".ts", ".wmv" };
    private readonly ObservableCollection<VideoJob> _items = new();
    /// <summary>
    /// Runs parallel to _items and is used for the case-insensitive duplicate check and to pick the
    /// path handed to LastSelection.
    /// </summary>
    private readonly List<string> _originalPaths = new();
    private bool _uiReady;
    private bool _running;
    private CancellationTokenSource? _cts;
    private readonly string _tempDir = Path.Combine(Path.GetTempPath(), "JallaVo", "video");

    // ===== 剩余时间预估（总时长按"媒体秒"预估，压哪个预估哪个）=====
    private readonly Stopwatch _sw = new();          // 全程计时
    private readonly Stopwatch _itemSw = new();      // 当前文件计时（用于线速）
    private double _itemP;                           // 当前文件进度 0..1
    private double _doneMediaSec;                    // 已完成文件的媒体时长之和
    private double _doneWallSec;                     // 已完成文件的真实耗时之和（自适应线速的样本）
    /// <summary>
    /// -1 means no estimate yet, so the next tick takes the raw value instead of blending with an
    /// old one.
    /// </summary>
    private double _smoothRemain = -1;               // EWMA 平滑后的剩余秒
    private VideoJob? _current;
    private DispatcherTimer? _eta;

    public VideoCompressControl()
    {
        InitializeComponent();
        FileList.ItemsSource = _items;
        ResultList.ItemsSource = _items;
        // Set before UpdateEmpty runs so the empty placeholder follows every add and remove,
        // including Clear-free removals from OnRemoveOne.
        _items.CollectionChanged += (_, _) => UpdateEmpty();
        _uiReady = true;
        UpdateEmpty();
        SyncEnabled();

        if (!Core.Ffmpeg.Available)
            StatusText.Text = Core.Ffmpeg.MissingHint;

        // Passes a check for whether the list already has items, plus RestoreLastSelection as the
        // callback.
        Core.SelectionRestore.Attach(this, () => _items.Count > 0, RestoreLastSelection);
    }

    /// <summary>切回工具时把上次那份重新放回列表。下次进入只是回显，没有任何引擎在后台跑。</summary>
    private void RestoreLastSelection()
    {
        var v = Core.LastSelection.GetVideo();
        if (v != null) AddFiles(new[] { v });
    }

    // ---------- 选项 ----------
    private int Mode => int.Parse((ModeBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "4");
    private int Resolution => int.Parse((ResBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "0");
    private string H265Tag => (TagBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "hvc1";

    private void OnModeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_uiReady) return;
        // Only mode 2 shows the H.265 tag choice; the switch's default branch supplies the hint
        // for mode 2 and any other unlisted value.
        TagPanel.Visibility = Mode == 2 ? Visibility.Visible : Visibility.Collapsed;
        ModeHint.Text = Mode switch
        {
            4 => "画质/体积最均衡，新旧设备都能放。",
            3 => "体积更小，细节略糊；适合纯色/动效素材。",
            1 => "码率恒定 2000k，体积可预估；高动态素材可能糊。",
            _ => "画质/体积最优，但部分老设备（尤其旧安卓）不支持 H.265。"
        };
    }

    // ---------- 选择 / 拖入 ----------
    private void OnPick(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择视频",
            Multiselect = true,
            Filter = "视频文件|*.mp4;*.mov;*.mkv;*.avi;*.webm;*.flv;*.m4v;*.ts;*.wmv|所有文件|*.*"
        };
        if (dlg.ShowDialog() != true) return;
        AddFiles(dlg.FileNames);
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        var dropped = e.Data.GetData(DataFormats.FileDrop) as string[];
        if (dropped == null) return;
        var files = new List<string>();
        foreach (var p in dropped)
        {
            // Files dropped directly pass unfiltered here because AddFiles filters them. Dropped
            // folders are scanned one level deep only, keeping entries with a listed extension.
            if (File.Exists(p)) files.Add(p);
            else if (Directory.Exists(p))
                files.AddRange(Directory.GetFiles(p).Where(x => _exts.Contains(Path.GetExtension(x).ToLowerInvariant())));
        }
        if (files.Count > 0) AddFiles(files.ToArray());
    }

    private void AddFiles(string[] paths)
    {
        int added = 0;
        // Filters out missing files and unlisted extensions, then sorts by file name within this
        // call only, so earlier batches keep their place.
        foreach (var p in paths.Where(x => File.Exists(x) && _exts.Contains(Path.GetExtension(x).ToLowerInvariant())).OrderBy(Path.GetFileName))
        {
            // Skips a path already listed, ignoring case, so dropping the same file twice adds one
            // row.
            if (_originalPaths.Any(f => string.Equals(f, p, StringComparison.OrdinalIgnoreCase))) continue;
            var fi = new FileInfo(p);
            _originalPaths.Add(p);
            _items.Add(new VideoJob { FilePath = p, FileName = Path.GetFileName(p), SizeText = FmtSize(fi.Length), OriginalBytes = fi.Length });
            added++;
        }
        // 连续追加多次时，只记最后一份，避免把历次一起攒成列表
        if (added > 0) Core.LastSelection.SetVideo(_originalPaths[^1]);
        UpdateEmpty();
        SyncEnabled();
        // During a run the status line keeps showing the current file instead of this prompt.
        if (added > 0 && !_running) StatusText.Text = "点击「开始压缩」";
    }

    private void OnRemoveOne(object sender, RoutedEventArgs e)
    {
        // Removal is refused while running because OnStart zips _items with a target list built in
        // the same order.
        if (sender is FrameworkElement fe && fe.Tag is VideoJob job && !_running)
        {
            _items.Remove(job);
            _originalPaths.Remove(job.FilePath);
            UpdateEmpty();
            SyncEnabled();
        }
    }

    // ---------- 压缩 ----------
    private async void OnStart(object sender, RoutedEventArgs e)
    {
        // Guards against re-entry and an empty list.
        if (_running || _items.Count == 0) return;
        if (!JallaVo.Core.Ffmpeg.Available)
        {
            StatusText.Text = JallaVo.Core.Ffmpeg.MissingHint;
            return;
        }
        Directory.CreateDirectory(_tempDir);
        // Deletes temp .mp4 files last written more than a day ago and ignores any error, so
        // outputs from earlier runs that were never saved do not pile up.
        CleanOldTemp();

        // 压前各扫一次源时长（就地缓存到 job.DurationSec，给 ETA 用；按选完算一次，压的时候不再算）
        if (_items.Any(x => x.DurationSec <= 0))
        {
            StatusText.Text = "正在读取视频信息…";
            // Probing runs on the UI thread before the run starts. Durations are cached in the
            // job, so later runs only probe newly added files.
            foreach (var x in _items)
                if (x.DurationSec <= 0) x.DurationSec = JallaVo.Core.VideoCompress.ProbeDuration(x.FilePath);
        }

        // 1) 临时产物路径：压缩格式固定 .mp4；保存到哪在压完后再选
        var targets = new List<string>();
        foreach (var it in _items)
        {
            // Targets are made unique inside the temp folder and against the targets already
            // chosen (none exists on disk yet), so two sources with the same name do not
            // overwrite each other's output.
            var name = Core.ExportTarget.BuildFileName(it.FileName, ".mp4");
            var target = Core.ExportTarget.UniqueFilePath(_tempDir, name);
            // When UniqueFilePath returns a path already taken by an earlier job in this run, the
            // loop tries "name (1).mp4", then "name (2).mp4", and so on, until the path is unused.
            for (int n = 1; targets.Contains(target); n++)
                target = Core.ExportTarget.UniqueFilePath(_tempDir, $"{Path.GetFileNameWithoutExtension(name)} ({n}).mp4");
            targets.Add(target);
        }

        // 2) 压缩全部
        _running = true;
        _cts = new CancellationTokenSource();
        StartBtn.IsEnabled = false;
        DownloadBtn.IsEnabled = false;
        StopBtn.Visibility = Visibility.Visible;
        BusyBar.Visibility = Visibility.Visible;
        BusyBar.Value = 0;
        // Options are read once, so changing the combo boxes mid-run does not affect later files.
        var mode = Mode; var res = Resolution; var tag = H265Tag;
        int ok = 0;

        _sw.Restart();
        _doneMediaSec = 0; _doneWallSec = 0;
        // Clearing old outputs makes the ETA queue and the count fallback treat every file as
        // pending again.
        foreach (var x in _items) x.OutputPath = null;
        StartEta();

        // Zip pairs each job with the target built for it above in the same order. Because of this
        // the list must not change during a run, which OnRemoveOne enforces through _running. The
        // pairs are copied first, so files added during a run wait for the next one.
        foreach (var (it, outPath) in _items.Zip(targets).ToList())
        {
            // Cancellation is checked between files; inside a file it comes through the token as
            // OperationCanceledException.
            if (_cts.IsCancellationRequested) break;
            it.Percent = 0; it.RatioText = ""; it.DetailText = ""; it.Status = "压缩中…";
            // Resets per-file timing. _smoothRemain = -1 restarts smoothing, so the previous
            // file's estimate does not bleed into this one.
            _itemSw.Restart(); _itemP = 0; _smoothRemain = -1; _current = it;
            StatusText.Text = "正在压缩：" + it.FileName;
            try
            {
                // Created on the UI thread, so the callback posts back to it. Values are clamped
                // to 0..1 before they feed both the row and the ETA.
                var progress = new Progress<double>(v => { _itemP = Math.Clamp(v, 0, 1); it.Percent = _itemP * 100; });
                long newBytes = await Task.Run(() => JallaVo.Core.VideoCompress.Compress(it.FilePath, outPath, mode, res, tag, progress, _cts.Token, it.DurationSec));
                // Math.Max(1, …) avoids dividing by zero for a zero-byte source. Example: 100 MB
                // to 77 MB gives 0.77 and "↓ 23%"; 105 MB gives 1.05 and "↑ 5%".
                var ratio = (double)newBytes / Math.Max(1, it.OriginalBytes);
                it.Percent = 100;
                it.OutputPath = outPath;
                // 方向：<1 为省下的（↓%），>1 为涨回来的（↑%）
                it.RatioText = ratio < 1 ? $"↓ {Math.Round((1 - ratio) * 100)}%" : $"↑ {Math.Round((ratio - 1) * 100)}%";
                it.DetailText = FmtSize(it.OriginalBytes) + " → " + FmtSize(newBytes);
                it.Status = ratio < 1 ? "完成" : "完成（比原文件大，建议换更高压缩率）";
                ok++;
            }
            catch (OperationCanceledException) { it.Status = "已停止"; break; }
            catch (Exception ex) { it.Status = ex.Message; }
            // Only successful files feed the speed sample. A failed or stopped file adds neither
            // media seconds nor wall time.
            if (it.OutputPath != null) { _doneMediaSec += it.DurationSec; _doneWallSec += _itemSw.Elapsed.TotalSeconds; }
        }
        StopEta();

        // Read before disposal, because the token source is released on the next line.
        var stopped = _cts.IsCancellationRequested;
        _cts.Dispose(); _cts = null;
        _running = false;
        StartBtn.IsEnabled = _items.Count > 0;
        DownloadBtn.IsEnabled = ok > 0;
        StopBtn.Visibility = Visibility.Collapsed;
        ResultList.Items.Refresh();

        // 有压过才给压后视频预览；压前视频（FileList）始终保留，两者对照看
        var anyDone = _items.Any(x => x.Percent > 0 || !string.IsNullOrEmpty(x.DetailText));
        EmptyPreview.Visibility = anyDone ? Visibility.Collapsed : Visibility.Visible;
        ResultScroll.Visibility = anyDone ? Visibility.Visible : Visibility.Collapsed;

        SummaryText.Text = stopped ? $"已停止（完成 {ok} 个）" : $"完成 {ok} / {_items.Count} 个";
        StatusText.Text = stopped ? "已停止" : (ok > 0 ? $"完成，共 {ok} 个；点右下角「保存压缩后的视频」选择存放位置" : "压缩失败");
    }

    // ---------- 剩余时间（ETA） ----------
    // 逐文件顺序压 ⇒ 剩余 ≈ 当前文件剩余 + 其后未开始文件时长 × 线速（秒/秒）。
    // 线速 = 已完成文件「真实耗时/媒体秒」的平均；尚无足够样本时用当前文件的实测线速。
    // 当前文件进度不足 2% 时不给倒计时；剩余时间做 EWMA 平滑。
    // 下载不进这里：只是读文件/写文件，塞进文案会误导。
    private void StartEta()
    {
        // The timer is created once and reused. Unsubscribing before subscribing keeps repeated
        // runs from stacking Tick handlers.
        _eta ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _eta.Tick -= OnEtaTick; _eta.Tick += OnEtaTick;
        EtaText.Visibility = Visibility.Visible;
        _eta.Start();
        // Fires once immediately, so the text appears without waiting for the first 500 ms tick.
        OnEtaTick(this, EventArgs.Empty);
    }

    private void StopEta()
    {
        _eta?.Stop();
        // Null checks allow the call before the named elements exist.
        if (EtaText != null) EtaText.Visibility = Visibility.Collapsed;
        if (BusyBar != null) { BusyBar.Visibility = Visibility.Collapsed; BusyBar.Value = 0; }
    }

    private void OnEtaTick(object? sender, EventArgs e)
    {
        if (!_running) return;

        var totalElapsed = _sw.Elapsed.TotalSeconds;      // 全程真实耗时
        var itemSpan    = _itemSw.Elapsed.TotalSeconds;
        var p           = _itemP;

        if (p < 0.02)                                     // 进度不足 2% 时不亮倒计时
        {
            EtaText.Text = "已用 " + Core.EtaModel.Clock(totalElapsed) + " · 正在估算剩余时间…";
            UpdateBar(0);
            return;
        }

        // Extrapolates from the current file's own pace. Example: 30 s spent at p = 0.25 gives 30
        // × 0.75 / 0.25 = 90 s left.
        double itemRemain   = itemSpan * (1 - p) / p;
        double currentCoeff = 0;
        // Uses the average once completed files total more than 3 media seconds. Otherwise it uses
        // the current file's rate, e.g. 20 s spent on a 60 s clip at p = 0.5 gives 20 / 30 ≈ 0.67.
        // With neither, the coefficient stays 0 and the queue adds nothing.
        if (_doneMediaSec > 3)
            currentCoeff = _doneWallSec / _doneMediaSec;  // 平均线速（秒/秒）：已完成文件的这台机器环境
        else if (_current is { DurationSec: > 1 } && itemSpan > .5)
            currentCoeff = itemSpan / (_current.DurationSec * p);

        // 未开始队列 = 后续文件媒体时长之和 × 平均线速
        double queueRemain = 0;
        bool after = false;
        // Only jobs listed after _current that have no output yet count as queued; earlier ones
        // are finished or failed.
        foreach (var x in _items)
        {
            if (object.ReferenceEquals(x, _current)) { after = true; continue; }
            if (after && x.OutputPath == null) queueRemain += x.DurationSec * currentCoeff;
        }

        double total = itemRemain + queueRemain;
        // Blends 60% old with 40% new. Example: previous 100 s and new 80 s give 0.6 × 100 + 0.4 ×
        // 80 = 92 s.
        _smoothRemain = _smoothRemain < 0 ? total : 0.6 * _smoothRemain + 0.4 * total;

        // IndexOf is zero-based, so +1 gives the "2/5" style position.
        int idx = _items.IndexOf(_current!) + 1;
        var batchInfo = _items.Count > 1 ? $"（{idx}/{_items.Count}）" : "";
        EtaText.Text = $"已用 {Core.EtaModel.Clock(totalElapsed)} · 大约还要 {Core.EtaModel.Human(_smoothRemain)}{batchInfo}";
        UpdateBar(p);
    }

    // 有证据才亮条：媒体时长用完成文件媒体时长之和 + 当前文件进度算，其余回退到按文件个数
    private void UpdateBar(double currentP)
    {
        // Progress is weighted by media time when durations are known; if they total 0.5 s or
        // less, it falls back to counting files.
        double totalMedia = _items.Sum(x => x.DurationSec);
        if (totalMedia > 0.5)
        {
            double doneMedia = _doneMediaSec + (_current?.DurationSec ?? 0) * currentP;
            BusyBar.Value = Math.Clamp(doneMedia / totalMedia * 100, 0, 100);
            return;
        }
        int doneCount = _items.Count(x => x.OutputPath != null);
        // Example: 3 files, 1 finished, current at 0.5 gives (1 + 0.5) / 3 = 50%.
        BusyBar.Value = Math.Clamp((doneCount + currentP) / Math.Max(1, _items.Count) * 100, 0, 100);
    }

    // ---------- 保存到 ----------
    private void OnDownload(object sender, RoutedEventArgs e)
    {
        // Only outputs that still exist on disk are offered, since the temp folder can be cleaned
        // between runs.
        var done = _items.Where(x => x.OutputPath != null && File.Exists(x.OutputPath)).ToList();
        if (done.Count == 0) return;
        if (done.Count == 1)
        {
            var it = done[0];
            var path = Core.ExportTarget.SinglePath(it.FilePath, it.FileName, ".mp4", "保存压缩后的视频", "MP4 视频|*.mp4|所有文件|*.*");
            // A null path is treated as the user backing out of the dialog.
            if (path == null) return;
            try { File.Copy(it.OutputPath!, path, true); SummaryText.Text = "已保存 1 个"; }
            catch (Exception ex) { StatusText.Text = "保存失败：" + ex.Message; }
            return;
        }
        var dirs = Core.ExportTarget.BatchDirectories(done.Select(x => x.FilePath).ToList(), "选择保存压缩视频的文件夹");
        if (dirs == null) return;
        var n = 0;
        // Pairs outputs with the returned folders by index and stops at the shorter list. A failed
        // copy is skipped silently and left out of the saved count.
        for (int i = 0; i < done.Count && i < dirs.Length; i++)
        {
            var it = done[i];
            var name = Core.ExportTarget.BuildFileName(it.FileName, ".mp4");
            var dest = Core.ExportTarget.UniqueFilePath(dirs[i], name);
            try { File.Copy(it.OutputPath!, dest, true); n++; } catch { }
        }
        SummaryText.Text = $"已保存 {n} 个";
    }

    /// <summary>
    /// Only requests cancellation; the running loop reacts through the token or at its next
    /// per-file check.
    /// </summary>
    private void OnStop(object sender, RoutedEventArgs e) { _cts?.Cancel(); StatusText.Text = "正在停止…"; }

    // ---------- 内部 ----------
    private void CleanOldTemp()
    { try { foreach (var f in Directory.GetFiles(_tempDir, "*.mp4")) if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-1)) File.Delete(f); } catch { } }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or GB is reached. Example: 1536 gives "1.5
    /// KB"; zero or negative sizes give "0 B".
    /// </summary>
    private static string FmtSize(long bytes)
    { if (bytes <= 0) return "0 B"; double v = bytes; string[] u = { "B", "KB", "MB", "GB" }; int i = 0; while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; } return $"{v:F1} {u[i]}"; }

    private void UpdateEmpty()
    {
        // 左侧始终保留视频列表（压前视频不当空状态处理）；压完作品在 ResultScroll/预览区
        FilesEmpty.Visibility = _items.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
    }
    /// <summary>
    /// Start is allowed only with at least one file and no run in progress.
    /// </summary>
    private void SyncEnabled() => StartBtn.IsEnabled = _items.Count > 0 && !_running;


    // ---------- 截图模式 ----------

    /// <summary>
    /// 截图模式：加载一条演示视频；截图流程要求忙碌态时再开始压缩。
    /// </summary>
    internal void PrepareForSnapshot(string samplePath)
    {
        // 必须加载视频（用于 ffmpeg 压缩）
        var videoPath = Core.VideoInfoCore.IsVideo(samplePath)
            ? samplePath
            : null;
        // When the sample is not a video, the first video in the same folder, ordered
        // case-insensitively, is used instead.
        if (videoPath == null)
        {
            // sample 不是视频时，自动找同目录的视频文件
            // 纯文件名时 Path.GetDirectoryName 返回空串，Directory.GetFiles 会抛异常，所以这里先校验一遍。
            var sampleDir = Path.GetDirectoryName(samplePath);
            if (string.IsNullOrEmpty(sampleDir) || !Directory.Exists(sampleDir))
            {
                // 保持空态截图，不抛异常
                return;
            }
            videoPath = System.IO.Directory.GetFiles(sampleDir)
                .Where(Core.VideoInfoCore.IsVideo)
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();

            if (videoPath == null) return;
        }

        // Goes through AddFiles, so the extension filter and duplicate check apply. When the busy
        // flag is set, the following OnStart call returns to this method at its first await.
        AddFiles(new[] { videoPath });
        // 加载完成后刷新一次布局
        base.UpdateLayout();

        // 只有截图要求忙碌态时才启动压缩
        if (Core.SnapshotFlags.Busy)
            OnStart(StartBtn, new System.Windows.RoutedEventArgs());
    }
}
