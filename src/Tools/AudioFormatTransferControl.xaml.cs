/*
 * Converts a list of audio files to a single chosen export format and saves the results. Files
 * come in through the open dialog, drag-and-drop or a restored last selection, and all of them
 * pass through AddFiles, which filters, de-duplicates and resets earlier results. OnConvert
 * decodes and encodes every item synchronously and stores the bytes on the item, and OnDownload
 * writes those bytes out. Any change to the file list or the format calls ResetResults. That keeps
 * every stored output in the format that is currently selected, which is the format OnDownload
 * takes its extension from.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using JallaVo.Audio;
using JallaVo.Core;

namespace JallaVo.Tools;

/// <summary>
/// 音频多格式转换：多文件导入 → 选目标格式与码率 → 逐个转换 → 单文件/批量保存。
/// </summary>
public partial class AudioFormatTransferControl : UserControl
{
    // 支持导入的音频扩展名
    private static readonly string[] _audioExts =
        [".mp3", ".wav", ".ogg", ".oga", ".m4a", ".aac", ".flac", ".opus", ".wma", ".aiff", ".aif"];

    /// <summary>
    /// Bound as the list's ItemsSource. Any add, remove or clear refreshes the empty-state hint
    /// through CollectionChanged.
    /// </summary>
    private readonly ObservableCollection<AudioTransferItem> _items = new();

    /// <summary>
    /// Set only by OnFormatChanged. Encoding and the saved file extension both read it.
    /// </summary>
    private AudioExportFormat _format;
    private int _bitrate = 192;
    /// <summary>
    /// True only after a conversion in which at least one item succeeded. It gates the download and
    /// the visibility of the result list.
    /// </summary>
    private bool _hasResults;

    // 状态样式画笔
    private static readonly System.Windows.Media.Brush OkBrush =
        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x16, 0xA3, 0x4A));
    private static readonly System.Windows.Media.Brush FailBrush =
        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xDC, 0x26, 0x26));

    /// <summary>
    /// Guards OnFormatChanged, which can fire while the XAML is still being built, before the named
    /// controls exist.
    /// </summary>
    private bool _uiReady;   // XAML 控件就绪后才允许 SelectionChanged 做事，避免构造竞态

    public AudioFormatTransferControl()
    {
        InitializeComponent();
        FileList.ItemsSource = _items;
        _items.CollectionChanged += (_, _) => UpdateEmpty();

        // The flag is set before the combo is filled, so the SelectionChanged raised by choosing
        // index 0 is handled and _format is set from the first export format.
        _uiReady = true;   // 到这里 XAML 控件已全部创建
        foreach (var (_, tag, label, _, _) in AudioEngine.ExportFormats)
            TargetFormat.Items.Add(new ComboBoxItem { Tag = tag, Content = label });
        TargetFormat.SelectedIndex = 0;
        BitrateWrap.Visibility = Visibility.Collapsed;    // 初始隐藏码率
        UpdateEmpty();
        SyncConvertEnabled();

        // 二次再入：列表空时取「上次所选」填入（核心层 LastSelection）。不改转换/导出逻辑
        SelectionRestore.Attach(this,
            () => _items.Count > 0,
            RestoreLastSelection);
    }

    private void RestoreLastSelection()
    {
        // Only one path is remembered. AddFiles still drops it if the file no longer exists or has
        // an unsupported extension.
        string? last = LastSelection.GetAudio();
        if (last != null)
            AddFiles(new[] { last });
    }

    /// <summary>供页面读取条目。</summary>
    public ObservableCollection<AudioTransferItem> Items => _items;

    // ---- 添加 ----

    private void OnPick(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "选择音频",
            Multiselect = true,
            Filter = "音频文件|*.mp3;*.wav;*.ogg;*.oga;*.m4a;*.aac;*.flac;*.opus;*.wma;*.aiff;*.aif" +
                     "|所有文件|*.*",
        };
        // Cancelling the dialog adds nothing and leaves the current results untouched.
        if (dlg.ShowDialog() != true)
            return;
        AddFiles(dlg.FileNames);
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Only file drops show the copy cursor. Marking the event handled stops the default
        // text-box style handling.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            return;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] dropped)
            return;

        var paths = new System.Collections.Generic.List<string>();
        foreach (string p in dropped)
        {
            if (File.Exists(p))
                paths.Add(p);
            else if (Directory.Exists(p))
                paths.AddRange(Directory.GetFiles(p).Where(x =>
                    _audioExts.Contains(Path.GetExtension(x).ToLowerInvariant())));
        }

        if (paths.Count > 0)
            AddFiles(paths.ToArray());
    }

    /// <summary>
    /// Keeps only existing files with a listed extension, compared in lower case. It adds them
    /// sorted by file name and skips any path already in the list, ignoring case. For example,
    /// dropping b.wav and a.mp3 adds a.mp3 and then b.wav, and b.wav is recorded as the last
    /// selection.
    /// </summary>
    private void AddFiles(string[] paths)
    {
        int added = 0;
        foreach (string path in paths.Where(x =>
            File.Exists(x) && _audioExts.Contains(Path.GetExtension(x).ToLowerInvariant()))
            .OrderBy(Path.GetFileName))
        {
            if (_items.Any(f => string.Equals(f.FilePath, path, StringComparison.OrdinalIgnoreCase)))
                continue;   // 去重
            var fi = new FileInfo(path);
            _items.Add(new AudioTransferItem
            {
                FilePath  = path,
                FileName  = Path.GetFileName(path),
                SizeText  = FmtSize(fi.Length) + " · " +
                            Path.GetExtension(path).TrimStart('.').ToUpperInvariant(),
            });
            added++;
        }

        // New input makes any earlier conversion stale, so all outputs are cleared. A batch that
        // was entirely duplicates keeps its results.
        if (added > 0) ResetResults();
        if (added > 0)
            LastSelection.SetAudio(_items[_items.Count - 1].FilePath);   // 记录「上次所选」
        UpdateEmpty();
        SyncConvertEnabled();
    }

    private void OnRemoveOne(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: AudioTransferItem item })
        {
            _items.Remove(item);
            // Outputs are cleared even when items remain, because the summary and download state
            // describe the whole list.
            if (_items.Count == 0) ResetAll(); else ResetResults();
            UpdateEmpty();
            SyncConvertEnabled();
        }
    }

    private void OnClear(object sender, RoutedEventArgs e)
    {
        if (_items.Count == 0) return;
        _items.Clear();
        ResetAll();
        UpdateEmpty();
        SyncConvertEnabled();
    }

    // ---- 参数 ----

    private void OnFormatChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_uiReady)
            return;   // 控件尚未全部就绪（构造期），暂不处理

        // With no selection or no tag, this falls back to "wav". If the tag matches no entry,
        // _format keeps its previous value.
        string tag = (TargetFormat.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "wav";
        foreach (var (f, t, _, _, _) in AudioEngine.ExportFormats)
            if (t == tag)
            {
                _format = f;
                break;
            }

        // 仅有损格式显示码率，其余隐藏
        bool lossy = AudioEngine.ExportFormats.First(x => x.Fmt == _format).NeedsDialog;
        BitrateWrap.Visibility = lossy ? Visibility.Visible : Visibility.Collapsed;

        ResetResults();
        SyncConvertEnabled();
    }

    // 取码率选项：未选或无法解析时默认 192
    private int CurrentBitrate()
    {
        // The bitrate lives in the item's Tag, for example a Tag of "320" gives 320.
        if (BitrateSelect.SelectedItem is ComboBoxItem { Tag: var t } && int.TryParse(t?.ToString(), out int v))
            return v;
        return 192;
    }

    // ---- 转换 ----

    /// <summary>
    /// 供截图测试：添加文件并触发转换，随后刷新布局。
    /// </summary>
    internal void PrepareForSnapshot(string path)
    {
        AddFiles(new[] { path });
        // Runs the same synchronous conversion as the button, so the snapshot shows finished
        // results.
        OnConvert(this, new RoutedEventArgs());
        UpdateLayout();
    }

    private void OnConvert(object sender, RoutedEventArgs e)
    {
        if (_items.Count == 0) return;
        // The bitrate is read once, so every file in the run uses the same value.
        _bitrate = CurrentBitrate();

        int ok = 0;
        // Items are processed one by one on the UI thread. A failure sets that item's status from
        // the exception and moves on to the next item.
        foreach (var item in _items)
        {
            try
            {
                AudioBuffer buf = AudioEngine.Decode(item.FilePath);
                byte[] data = AudioEngine.Encode(buf, _format, _bitrate);
                item.Output = data;
                item.MetaText = MetaOf(buf);
                item.OutSizeText = FmtSize(data.Length);
                item.Progress = 1;
                item.Status = "完成";
                item.StatusBrush = OkBrush;
                ok++;
            }
            catch (Exception ex)
            {
                item.Output = null;
                item.OutSizeText = "";
                item.Progress = 0;
                item.Status = "失败：" + ex.Message;
                item.StatusBrush = FailBrush;
            }
        }

        _hasResults = ok > 0;
        RefreshList();
        DownloadBtn.IsEnabled = ok > 0;
        DownloadBtn.Opacity = ok > 0 ? 1 : .5;
        // For example, with 3 items of which 2 succeed, the summary reports 2 done and 1 failed.
        SummaryText.Text = ok == _items.Count
            ? $"转换完成，共 {ok} 个文件"
            : $"转换完成 {ok} 个，{_items.Count - ok} 个失败（见列表说明）";
    }

    private static string MetaOf(AudioBuffer buf)
    {
        // One channel is mono, two is stereo, and any other count is shown as a number.
        string ch = buf.ChannelCount == 1 ? "单声道" : buf.ChannelCount == 2 ? "立体声" : $"{buf.ChannelCount} 声道";
        string dur = FormatTime(buf.Duration);
        return $"{dur} · {ch} · {buf.SampleRate} Hz";
    }

    // ---- 下载 ----

    private void OnDownload(object sender, RoutedEventArgs e)
    {
        if (!_hasResults) return;
        // Failed items have a null Output and are skipped. Only successful conversions are saved.
        var ready = _items.Where(x => x.Output != null).ToList();
        if (ready.Count == 0) return;

        // Output was produced with the current _format, because changing the format clears it, so
        // this extension matches the bytes.
        string ext = AudioEngine.ExtOf(_format);

        // A single result opens a save-file dialog. Several results go through a folder choice
        // instead.
        if (ready.Count == 1)
        {
            var only = ready[0];
            string file = ExportTarget.BuildFileName(only.FileName, ext);
            string? save = ExportTarget.SinglePath(only.FilePath, file, ext, "保存音频", FilterFor(ext));
            if (save == null) return;
            try
            {
                File.WriteAllBytes(save, only.Output!);
                SummaryText.Text = "已保存 1 个文件";
            }
            catch (Exception ex)
            {
                SummaryText.Text = "保存失败：" + ex.Message;
            }
            return;
        }

        string[]? targets = ExportTarget.BatchDirectories(
            ready.Select(x => x.FilePath).ToList(), "选择保存转换结果的文件夹");
        if (targets == null) return;

        int done = 0;
        // targets is indexed in parallel with ready, so targets[k] is the folder for ready[k].
        for (int k = 0; k < ready.Count; k++)
        {
            var item = ready[k];
            string file = ExportTarget.BuildFileName(item.FileName, ext);
            string save = ExportTarget.UniqueFilePath(targets[k], file);
            try
            {
                File.WriteAllBytes(save, item.Output!);
                done++;
            }
            catch
            {
                // 单个失败不阻断后续
            }
        }
        // Files that failed to write are silently left out of this count.
        SummaryText.Text = $"已保存 {done} 个文件";
    }

    /// <summary>
    /// Only mp3 and aiff get their own filter. Every other extension falls back to the WAV filter
    /// text.
    /// </summary>
    private static string FilterFor(string ext) => ext.ToLowerInvariant() switch
    {
        "mp3"  => "MP3 音频|*.mp3|所有文件|*.*",
        "aiff" => "AIFF 音频|*.aiff|所有文件|*.*",
        _      => "WAV 音频|*.wav|所有文件|*.*",
    };

    // ---- UI 状态 ----

    private void UpdateEmpty()
    {
        bool any = _items.Count > 0;
        FilesEmpty.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
    }

    private void SyncConvertEnabled()
    {
        bool any = _items.Count > 0;
        ConvertBtn.IsEnabled = any;
        ConvertBtn.Opacity = any ? 1 : .5;
        ClearBtn.IsEnabled = any;
        ClearBtn.Opacity = any ? 1 : .5;
    }

    private void ResetResults()
    {
        foreach (var item in _items)
        {
            item.Output = null;
            item.MetaText = "";
            item.OutSizeText = "";
            item.Progress = 0;
            item.Status = "";
            item.StatusBrush = null;
        }
        _hasResults = false;
        DownloadBtn.IsEnabled = false;
        DownloadBtn.Opacity = .5;
        RefreshList();
        SummaryText.Text = "就绪";
    }

    private void ResetAll()
    {
        ResetResults();
    }

    private void RefreshList()
    {
        // The result list is shown only when at least one conversion succeeded. Otherwise the
        // empty placeholder is shown.
        bool any = _hasResults && _items.Count > 0;
        EmptyList.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
        ListScroll.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        ListCount.Text = _items.Count > 0 ? $"（{_items.Count}）" : "";
    }

    // ---- 工具 ----

    private static string FmtSize(long bytes)
    {
        if (bytes <= 0) return "0 B";
        double v = bytes;
        string[] units = { "B", "KB", "MB", "GB" };
        int i = 0;
        // Divides by 1024 until the value drops below 1024 or the unit reaches GB. For example,
        // 1536 bytes becomes "1.5 KB".
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        return $"{v:F1} {units[i]}";
    }

    private static string FormatTime(double sec)
    {
        // NaN, infinite and negative durations are shown as zero.
        if (!double.IsFinite(sec) || sec < 0) sec = 0;
        int ms = (int)Math.Round(sec * 1000);
        int m = ms / 60000;
        int s = (ms % 60000) / 1000;
        int r = ms % 1000;
        // The minutes part appears only when it is non-zero. For example, 75.5 s gives 75500 ms,
        // which becomes "1:15.500", and 5.25 s becomes "05.250".
        return (m > 0 ? m + ":" : "") + $"{s:D2}.{r:D3}";
    }
}
