/*
 * Loads one video file, chosen by dialog, drag-and-drop, restore or snapshot call, and shows its
 * header rows as a key/value list, a grabbed cover frame and a playable preview in the Player
 * element. A load runs Reset, then reads the rows and cover through VideoInfoCore, then ApplyRows,
 * ApplyCover and InitPlayer, in that order. _path, _playing and _tick are shared by the loader,
 * the play/pause button and the media events. _seeking marks progress-bar writes made by the timer
 * so that OnSeek does not feed them back into the player.
 */
using Microsoft.Win32;
using JallaVo.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace JallaVo.Tools;

public partial class VideoInfoControl : UserControl
{
    /// <summary>
    /// Wraps each tuple in an object with properties, because WPF data binding reads properties and
    /// a value tuple exposes only fields.
    /// </summary>
    private sealed class Row { public required string Key { get; init; } public required string Value { get; init; } }

    /// <summary>
    /// Non-null once a file is shown; Reset clears it, and OnPlayPause and the restore predicate
    /// check it.
    /// </summary>
    private string? _path;
    /// <summary>
    /// Re-entrancy guard: a second LoadAsync started while one is running returns at once and is
    /// not queued.
    /// </summary>
    private bool _loading;
    private bool _playing;
    /// <summary>
    /// True only while OnTick writes Progress.Value, so OnSeek can tell timer updates from user
    /// drags.
    /// </summary>
    private bool _seeking;
    /// <summary>
    /// Created on first play and reused afterwards; stopped on pause, end, failure and reset.
    /// </summary>
    private DispatcherTimer? _tick;

    public VideoInfoControl()
    {
        InitializeComponent();
        // Passes whether a video is currently shown and the callback that reloads the remembered
        // one.
        SelectionRestore.Attach(this, () => _path != null, RestoreLastSelection);
    }

    private void RestoreLastSelection()
    {
        var p = LastSelection.GetVideo();
        // Fire-and-forget; LoadAsync catches its own exceptions and reports them in the UI.
        if (p != null) _ = LoadAsync(p);
    }

    /// <summary>快照用：同步把样本视频载入本工具，不记入上次选择。</summary>
    /// <param name="samplePath">样本视频/图片路径。不是视频时取同目录下按名称排序的第一个视频</param>
    internal void PrepareForSnapshot(string samplePath)
    {
        // For a non-video sample, picks the first video in its folder, ordered case-insensitively:
        // with B.mp4 and a.mov both counting as videos, a.mov wins. If there is no folder or no
        // video, nothing is loaded.
        var path = VideoInfoCore.IsVideo(samplePath) ? samplePath
            : System.IO.Path.GetDirectoryName(samplePath) is { } dir && System.IO.Directory.Exists(dir)
                ? System.IO.Directory.GetFiles(dir).Where(VideoInfoCore.IsVideo)
                    .OrderBy(p => p, StringComparer.OrdinalIgnoreCase).FirstOrDefault()
                : null;
        if (path == null) return;

        // Runs synchronously on the caller's thread and skips Reset and LastSelection, so an
        // exception from Read reaches the caller.
        var rows = VideoInfoCore.Read(path);
        byte[]? cover = null;
        // A cover failure only leaves cover null, which ApplyCover turns into a hint text.
        try { cover = VideoInfoCore.GrabCover(path); } catch (Exception) { }

        _path = path;
        FileNameText.Text = System.IO.Path.GetFileName(path);
        // Cleared here and filled from the rows by ApplyRows.
        FileSizeText.Text = "";
        FileRow.Visibility = Visibility.Visible;
        ApplyRows(rows);
        ApplyCover(cover);
        InitPlayer(path);
        PickStatus.Text = "已读取；可点下方播放键看画面";
    }

    // ============================ 选择文件 ============================

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Offers Copy only when at least one dropped path passes IsVideo.
        e.Effects = e.Data.GetData(DataFormats.FileDrop) is string[] p
            && p.Any(VideoInfoCore.IsVideo) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        // Only the first video among the dropped paths is loaded; the rest are ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths
            && paths.FirstOrDefault(VideoInfoCore.IsVideo) is { } path)
            _ = LoadAsync(path);
        e.Handled = true;
    }

    private void OnPickFile(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "选择视频",
            Filter = "视频文件|*.mp4;*.mov;*.m4v;*.m4a;*.3gp;*.webm;*.mkv;*.avi;*.flv;*.wmv;*.ts;*.ogv|所有文件|*.*",
        };
        if (dlg.ShowDialog() == true) _ = LoadAsync(dlg.FileName);
    }

    private void OnClearFile(object sender, RoutedEventArgs e) => Reset();

    private void Reset()
    {
        _path = null;
        _playing = false;
        _tick?.Stop();
        // An InvalidOperationException from Close is ignored so the rest of the reset still runs.
        try { Player.Close(); } catch (InvalidOperationException) { }
        Player.Source = null;
        Player.Visibility = Visibility.Collapsed;
        CoverImage.Source = null;
        CoverImage.Visibility = Visibility.Collapsed;
        PlayError.Visibility = Visibility.Collapsed;
        PreviewHint.Visibility = Visibility.Visible;
        PreviewHint.Text = "导入视频后在这里预览";

        FileRow.Visibility = Visibility.Collapsed;
        PlayBtn.IsEnabled = false;
        PlayBtn.Content = "▶";
        Progress.IsEnabled = false;
        Progress.Value = 0;
        // Placeholder range until a duration is known from the rows or the opened media.
        Progress.Maximum = 1;
        TimeText.Text = "--:-- / --:--";

        InfoList.ItemsSource = null;
        InfoScroll.Visibility = Visibility.Collapsed;
        InfoStatus.Visibility = Visibility.Collapsed;
        EmptyState.Visibility = Visibility.Visible;
        PickStatus.Text = "支持 MP4 / MOV / MKV / AVI / WebM 等常见封装";
    }

    private async System.Threading.Tasks.Task LoadAsync(string path)
    {
        if (_loading) return;
        _loading = true;
        try
        {
            // Reset sets _path to null, so the new path is assigned after it.
            Reset();
            _path = path;
            // Recorded before reading, so a file that then fails to parse is still remembered.
            LastSelection.SetVideo(path);
            FileNameText.Text = System.IO.Path.GetFileName(path);
            FileSizeText.Text = "";
            FileRow.Visibility = Visibility.Visible;
            PickStatus.Text = "正在读取视频信息…";
            EmptyState.Visibility = Visibility.Collapsed;
            InfoStatus.Visibility = Visibility.Visible;
            InfoStatus.Text = "正在解析视频信息…";

            // 读取信息和截首帧都放到线程池里做，不阻塞界面。
            var (rows, cover) = await System.Threading.Tasks.Task.Run(() =>
            {
                // An exception from Read travels through the await into the catch below, whereas a
                // cover failure only yields null.
                var r = VideoInfoCore.Read(path);
                byte[]? c = null;
                try { c = VideoInfoCore.GrabCover(path); } catch (Exception) { }
                return (r, c);
            });

            // Called from UI event handlers, so the await resumes on the dispatcher thread and the
            // controls can be touched here.
            ApplyRows(rows);
            ApplyCover(cover);
            InitPlayer(path);
            PickStatus.Text = "已读取；可点下方播放键看画面";
        }
        catch (Exception ex)
        {
            // InitPlayer is not reached on failure, so the play button stays disabled as Reset
            // left it.
            InfoStatus.Visibility = Visibility.Visible;
            InfoStatus.Text = ex.Message;
            InfoScroll.Visibility = Visibility.Collapsed;
            EmptyState.Visibility = Visibility.Collapsed;
            PickStatus.Text = "读取失败";
            // 解析不到信息不代表画面也播不了，把问题说在播放区。
            PlayErrorText.Text = ex.Message;
            PlayError.Visibility = Visibility.Visible;
            PreviewHint.Visibility = Visibility.Collapsed;
        }
        finally { _loading = false; }
    }

    /// <summary>把头信息排成一张键值表</summary>
    private void ApplyRows(List<(string Key, string Value)> rows)
    {
        InfoStatus.Visibility = Visibility.Collapsed;
        EmptyState.Visibility = Visibility.Collapsed;
        // ToList materializes the rows once, so the bound list does not re-run the projection.
        InfoList.ItemsSource = rows.Select(r => new Row { Key = r.Key, Value = r.Value }).ToList();
        InfoScroll.Visibility = Visibility.Visible;
        InfoScroll.ScrollToTop();

        // Yields an empty string when the rows carry no size entry.
        FileSizeText.Text = ValueOf(rows, "文件大小");
        // 进度条回到时间轴上：没有时长就不给拖，免得"00:00 / 00:00"误导人。
        if (DurationOf(rows) is { } d && d > 0)
        {
            // Duration from the header lets the slider work before the media opens; OnMediaOpened
            // later replaces it with the player's own duration.
            Progress.Maximum = d;
            Progress.Value = 0;
            Progress.IsEnabled = true;
            TimeText.Text = "00:00 / " + Clock(TimeSpan.FromSeconds(d));
        }
    }

    private static string ValueOf(List<(string Key, string Value)> rows, string key)
    {
        foreach (var r in rows)
            if (r.Key == key)
                return r.Value;
        return "";
    }

    private static double? DurationOf(List<(string Key, string Value)> rows)
    {
        // Strips a " s" suffix and parses with the invariant culture: "12.5 s" gives 12.5. A zero,
        // negative or unparsable value makes the loop try the next row with the same key, and the
        // method returns null if none fits.
        foreach (var r in rows)
            if (r.Key == "时长(秒)" && double.TryParse(r.Value.Replace(" s", "", StringComparison.Ordinal).Trim(),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var v)
                && v > 0)
                return v;
        return null;
    }

    private void ApplyCover(byte[]? cover)
    {
        CoverImage.Source = cover == null ? null : FromBytes(cover);
        CoverImage.Visibility = cover == null ? Visibility.Collapsed : Visibility.Visible;
        // 没有画面时留一条提示；有画面就让画面撑开，无需再解释。
        PreviewHint.Visibility = cover == null ? Visibility.Visible : Visibility.Collapsed;
        // Only for a loaded file, so the text Reset sets for the empty state is kept.
        if (cover == null && _path != null) PreviewHint.Text = "未能抽到画面，信息仍可查看";
        PlayError.Visibility = Visibility.Collapsed;
    }

    private static BitmapImage FromBytes(byte[] bytes)
    {
        var bmp = new BitmapImage();
        bmp.BeginInit();
        // OnLoad decodes everything at EndInit so the stream is not needed later; Freeze makes the
        // bitmap immutable and usable from any thread.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = new System.IO.MemoryStream(bytes);
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }

    // ============================ 播放器 ============================

    private void InitPlayer(string path)
    {
        // 本地绝对路径可直接作为 URI；构造失败时播放键置灰。
        try { Player.Source = new Uri(path, UriKind.Absolute); PlayBtn.IsEnabled = true; }
        catch (Exception ex) when (ex is UriFormatException or InvalidOperationException)
        { PlayBtn.IsEnabled = false; }
    }

    private void OnPlayPause(object sender, RoutedEventArgs e)
    {
        // With no file loaded the button does nothing.
        if (_path == null) return;
        if (_playing)
        {
            Player.Pause();
            _playing = false;
            PlayBtn.Content = "▶";
            _tick?.Stop();
        }
        else
        {
            // On play the cover and hint give way to the live player.
            PreviewHint.Visibility = Visibility.Collapsed;
            CoverImage.Visibility = Visibility.Collapsed;
            Player.Visibility = Visibility.Visible;
            Player.Play();
            _playing = true;
            PlayBtn.Content = "❚❚";
            StartTick();
        }
    }

    private void StartTick()
    {
        // A 120 ms interval gives roughly eight progress updates per second.
        _tick ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        if (!_tick.IsEnabled)
        {
            // Removing the handler before adding it keeps exactly one subscription across repeated
            // starts.
            _tick.Tick -= OnTick;
            _tick.Tick += OnTick;
            _tick.Start();
        }
    }

    private void OnTick(object? sender, EventArgs e)
    {
        var total = Player.NaturalDuration;
        // Skips updates until the player reports a positive duration.
        if (!total.HasTimeSpan || total.TimeSpan.TotalSeconds <= 0) return;

        Progress.Maximum = total.TimeSpan.TotalSeconds;
        // The flag brackets the write so that OnSeek ignores the ValueChanged it raises.
        _seeking = true;
        Progress.Value = Player.Position.TotalSeconds;
        _seeking = false;
        TimeText.Text = Clock(Player.Position) + " / " + Clock(total.TimeSpan);
    }

    private void OnMediaOpened(object sender, RoutedEventArgs e)
    {
        var total = Player.NaturalDuration;
        if (total.HasTimeSpan && total.TimeSpan.TotalSeconds > 0)
        {
            Progress.Maximum = total.TimeSpan.TotalSeconds;
            Progress.IsEnabled = true;
            TimeText.Text = "00:00 / " + Clock(total.TimeSpan);
        }
        PlayError.Visibility = Visibility.Collapsed;
    }

    private void OnMediaEnded(object sender, RoutedEventArgs e)
    {
        _playing = false;
        PlayBtn.Content = "▶";
        _tick?.Stop();
        // Rewinds so the next play starts from the beginning; the slider is not moved here.
        Player.Position = TimeSpan.Zero;
    }

    private void OnMediaFailed(object? sender, ExceptionRoutedEventArgs e)
    {
        _playing = false;
        PlayBtn.Content = "▶";
        _tick?.Stop();
        Player.Visibility = Visibility.Collapsed;
        // The cover comes back only if one was grabbed at load time.
        if (CoverImage.Source != null) CoverImage.Visibility = Visibility.Visible;
        PlayErrorText.Text = "本机无法解码这个视频的画面，仅展示其信息";
        PlayError.Visibility = Visibility.Visible;
        // A disabled play button also makes OnSeek ignore the slider.
        PlayBtn.IsEnabled = false;
    }

    private void OnSeek(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Ignores timer-driven changes and changes made while no playable media is loaded.
        if (_seeking || !PlayBtn.IsEnabled) return;
        if (!Player.NaturalDuration.HasTimeSpan) return;
        // A rejected position is ignored, but the time text still follows the slider.
        try { Player.Position = TimeSpan.FromSeconds(e.NewValue); }
        catch (InvalidOperationException) { }
        TimeText.Text = Clock(TimeSpan.FromSeconds(e.NewValue))
                       + " / " + Clock(Player.NaturalDuration.TimeSpan);
    }

    /// <summary>
    /// Switches to hours only from one hour up: 75 s gives "01:15" and 3725 s gives "1:02:05".
    /// </summary>
    private static string Clock(TimeSpan t)
        => t.TotalHours >= 1
            ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
            : $"{t.Minutes:00}:{t.Seconds:00}";
}
