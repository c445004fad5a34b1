/*
 * Hosts a small audio editor: a file decoded by AudioEngine becomes an AudioBuffer, which is drawn
 * as a waveform with a time ruler inside a zoomable window, played back whole or by selection, cut
 * by crop or delete with an undo stack, and encoded for export. The fields _buffer, _duration,
 * _view, _selStart/_selEnd and _playhead are shared by every handler, and all drawing converts
 * between seconds and pixels through _view with TimeToX and XToTime. LoadFile and AfterEdit reset
 * duration, selection, playhead and view before calling RenderAll, because every render reads
 * those values. Drawing is skipped while the canvas is under 2 px in either direction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using JallaVo.Audio;
using JallaVo.Core;

namespace JallaVo.Tools;

public partial class AudioClipControl : UserControl
{
    private AudioBuffer? _buffer;          // 当前编辑后的音频
    private AudioBuffer? _original;        // 原始音频
    /// <summary>
    /// Holds the buffers that existed before each crop or delete; OnUndo pops one, while OnReset
    /// and LoadFile empty it.
    /// </summary>
    private readonly Stack<AudioBuffer> _history = new();
    private string _sourcePath = "";       // 当前文件路径（导出默认文件夹）
    private string _baseName = "audio";    // 当前文件名（不含扩展名）
    /// <summary>
    /// Cached length of _buffer in seconds; it must be refreshed whenever _buffer is replaced,
    /// because view clamping, selection and the transport text all read it.
    /// </summary>
    private double _duration;
    /// <summary>
    /// Both null means no selection; HasSelection also requires a width over MIN_SEL, so the
    /// zero-width pair set at the start of a drag does not count as a selection yet.
    /// </summary>
    private double? _selStart, _selEnd;    // 独立的左右边界（秒）
    private double _playhead;
    private AudioPlayer? _player;
    private DispatcherTimer? _timer;
    /// <summary>
    /// Visible time window as a start and a length in seconds; SetView keeps the length between
    /// 0.02 s and the duration and keeps the window inside the file.
    /// </summary>
    private (double Start, double Seconds) _view = (0, 1);   // 时间视窗
    /// <summary>
    /// Null while no drag is active; "start" and "end" move one edge, "new" spans from _dragAnchor
    /// to the pointer.
    /// </summary>
    private string? _dragMode;             // start / end / new
    private double _dragAnchor;
    /// <summary>
    /// Lets OnFormatChanged ignore combo changes made while the constructor is still filling the
    /// export list.
    /// </summary>
    private bool _uiReady;
    /// <summary>
    /// Selections of 0.01 s or shorter count as none; the same margin makes playback restart from 0
    /// when the playhead sits at the end.
    /// </summary>
    private const double MIN_SEL = 0.01;
    private const double RULER_H = 22;     // 标尺带高度
    private const double EDGE_HIT = 6;     // 边缘命中像素

    /// <summary>
    /// Emptied and rebuilt on every RenderWave call.
    /// </summary>
    private readonly Canvas _gridLayer = new();   // 标尺 + 网格，真实布局刻度
    private readonly System.Windows.Shapes.Path _wavePath = new();
    /// <summary>
    /// The two dim rectangles shade the time outside the selection, and the highlight tints the
    /// time inside it.
    /// </summary>
    private readonly Rectangle _dimLeft = new(), _dimRight = new(), _highlight = new();
    private readonly Ellipse _handleL = new(), _handleR = new();
    private readonly Line _playheadLine = new();

    public AudioClipControl()
    {
        InitializeComponent();
        // 波形画布里的图形必须按顺序画：网格 → 波形 → 灰遮罩 → 高亮 → 手柄 → 播放头
        WaveCanvas.Children.Add(_gridLayer);
        WaveCanvas.Children.Add(_wavePath);
        foreach (var r in new[] { _dimLeft, _dimRight, _highlight })
        { r.RadiusX = r.RadiusY = 0; WaveCanvas.Children.Add(r); }
        WaveCanvas.Children.Add(_handleL);
        WaveCanvas.Children.Add(_handleR);
        WaveCanvas.Children.Add(_playheadLine);
        // Every overlay starts hidden and only appears once RenderSelection or RenderPlayhead
        // finds something to show.
        _dimLeft.Visibility = _dimRight.Visibility = _highlight.Visibility =
            _handleL.Visibility = _handleR.Visibility = Visibility.Hidden;
        _playheadLine.Visibility = Visibility.Hidden;
        _playheadLine.Stroke = new SolidColorBrush(Colors.OrangeRed);
        _playheadLine.StrokeThickness = 2;
        _handleL.Fill = _handleR.Fill = (Brush)FindResource("AccentBrush");
        _handleL.Width = _handleR.Width = _handleL.Height = _handleR.Height = 8;

        // Each item's Tag holds the format key that CurrentFormat later matches against.
        foreach (var f in AudioEngine.ExportFormats)
            ExportFormat.Items.Add(new ComboBoxItem { Tag = f.Key, Content = f.Name });
        ExportFormat.SelectedIndex = 0;

        // A resize redraws only the wave and grid layer.
        WaveCanvas.SizeChanged += (_, _) => { if (_buffer != null) RenderWave(); };
        // The flag is set only after SelectedIndex has been assigned, so SyncExportUI runs once
        // here instead of through the change handler.
        _uiReady = true;          // Combo 项目都就绪后才响应格式切换
        SyncExportUI();
        // The predicate passed here is true once a file has been loaded.
        SelectionRestore.Attach(this, () => _sourcePath != "", RestoreLastSelection);
    }

    private void RestoreLastSelection()
    {
        // A null path means no audio file has been remembered, and then nothing is loaded.
        var path = LastSelection.GetAudio();
        if (path != null) LoadFile(path);
    }

    // ----------------------------------------------------------- 文件
    private void OnPick(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "选择音频",
            Filter = "音频文件|*.mp3;*.wav;*.ogg;*.oga;*.m4a;*.aac;*.flac;*.opus;*.wma;*.wav|所有文件|*.*"
        };
        // ShowDialog returns a nullable bool that is true only when the user confirms.
        if (dlg.ShowDialog() == true) LoadFile(dlg.FileName);
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Only file drops show the copy cursor; any other data shows none.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop) ||
            e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
        // The first dropped path that is an existing file wins; directories fail File.Exists and
        // the other files are ignored.
        var f = Array.Find(paths, File.Exists);
        if (f != null) LoadFile(f);
    }

    /// <summary>截图用：加载文件、算好游标位置后立刻画一遍。</summary>
    internal void PrepareForSnapshot(string path)
    {
        // The first UpdateLayout gives the canvas a real ActualWidth and ActualHeight so the
        // under-2-px guards do not skip drawing; the second lays out the shapes RenderAll has just
        // placed.
        LoadFile(path);
        UpdateLayout();
        RenderAll();
        UpdateLayout();
    }

    private void LoadFile(string path)
    {
        try
        {
            // Decoding runs before any state changes, so a decode failure only writes the error
            // text and leaves the previous file open.
            var buffer = AudioEngine.Decode(path);
            // The old player is released before the new buffer replaces the one it was built on.
            _player?.Dispose();
            _player = null;
            StopTimer();

            _original = buffer;
            _buffer = buffer;
            _history.Clear();
            _sourcePath = path;
            LastSelection.SetAudio(path);
            _baseName = System.IO.Path.GetFileNameWithoutExtension(path) ?? "audio";
            _duration = buffer.Duration;
            _selStart = 0; _selEnd = _duration;
            _playhead = 0;
            // A zero-length file still gets a 1-second window, so later divisions by the window
            // length stay finite.
            _view = (0, _duration <= 0 ? 1 : _duration);

            FileName.Text = System.IO.Path.GetFileName(path);
            UpdateFileMeta();
            UploadCard.Visibility = Visibility.Collapsed;
            Editor.Visibility = Visibility.Visible;
            ExportStatus.Text = "";

            RenderAll();
            UpdateTransport();
            UpdateSelectionUI();
            UpdatePlayUI();
        }
        catch (Exception ex)
        {
            // Any exception from decoding or from the UI updates lands here as a status message.
            ExportStatus.Text = "加载失败：" + ex.Message;
        }
    }

    private void RenderAll()
    {
        RenderWave();
        RenderSelection();
        RenderPlayhead();
    }

    // ----------------------------------------------------------- 波形
    private void RenderWave()
    {
        double W = WaveCanvas.ActualWidth, H = WaveCanvas.ActualHeight;
        if (W < 2 || H < 2 || _buffer == null) return;

        var accent = (Brush)FindResource("AccentBrush");
        var border = (Brush)FindResource("BorderBrush");
        var tertiary = (Brush)FindResource("TextTertiaryBrush");

        // Requests one bucket per whole pixel of width over the visible window, and receives a
        // peak array and an RMS array.
        AudioEngine.ComputePeaks(_buffer, Math.Max(1, (int)W), _view.Start, _view.Seconds, out var peaks, out var rms);
        double WAVE_Y = RULER_H;               // 波形区从标尺下方开始
        double WAVE_H = H - RULER_H;
        double mid = WAVE_Y + WAVE_H / 2;
        // Leaves a 3 px margin at the band edges; for example H = 222 gives a 200 px band, mid =
        // 122 and amp = 97.
        double amp = WAVE_H / 2 - 3;

        // 标尺 + 网格
        _gridLayer.Children.Clear();
        // Ticks begin at the step multiple at or before the window start and run one step past its
        // end. For example, a start of 12.3 s with a 0.5 s step begins at 12.0 s, whose x is
        // negative and is culled if below -1.
        double step = NiceStep();
        double pxPerSec = W / Math.Max(_view.Seconds, 1e-9);
        double tStart = Math.Floor(_view.Start / step) * step;
        // Steps below one second need millisecond labels to tell the ticks apart.
        bool withMs = step < 1;
        for (double t = tStart; t <= _view.Start + _view.Seconds + step; t += step)
        {
            double x = (t - _view.Start) * pxPerSec;
            if (x < -1 || x > W + 1) continue;
            _gridLayer.Children.Add(new Line { X1 = x, Y1 = RULER_H, X2 = x, Y2 = H, Stroke = border, StrokeThickness = 1 });
            var label = new TextBlock
            {
                Text = FormatTime(t, withMs), FontSize = 10, Foreground = tertiary,
                FontFamily = new FontFamily("Consolas, Microsoft YaHei UI")
            };
            Canvas.SetLeft(label, x + 3);
            Canvas.SetTop(label, 4);
            _gridLayer.Children.Add(label);
        }
        // These are the centre line of the wave band and the baseline under the ruler.
        _gridLayer.Children.Add(new Line { X1 = 0, Y1 = mid, X2 = W, Y2 = mid, Stroke = border, StrokeThickness = 1 });
        _gridLayer.Children.Add(new Line { X1 = 0, Y1 = RULER_H, X2 = W, Y2 = RULER_H, Stroke = border, StrokeThickness = 1 });

        // The outline runs left to right through the RMS heights, then back right to left through
        // the peak heights, so the fill covers the band between the two curves.
        var geo = new StreamGeometry();
        using (var g = geo.Open())
        {
            bool start = true;
            for (int i = 0; i < peaks.Length; i++)
            {
                // Each bucket is drawn at its centre; with 800 buckets on an 800 px canvas, bucket
                // i sits at x = i + 0.5.
                double x = (i + 0.5) * (W / peaks.Length);
                double y = mid - rms[i] * amp;
                if (start) { g.BeginFigure(new Point(x, y), true, false); start = false; }
                else g.LineTo(new Point(x, y), true, false);
            }
            for (int i = peaks.Length - 1; i >= 0; i--)
            {
                double x = (i + 0.5) * (W / peaks.Length);
                double y = mid - peaks[i] * amp;
                g.LineTo(new Point(x, y), true, false);
            }
            g.Close();
        }
        _wavePath.Data = geo;
        _wavePath.Fill = accent;
    }

    private void RenderSelection()
    {
        double W = WaveCanvas.ActualWidth, H = WaveCanvas.ActualHeight;
        if (W < 2 || H < 2) return;
        double top = RULER_H, height = H - RULER_H;

        if (!HasSelection())
        {
            _dimLeft.Visibility = _dimRight.Visibility = _highlight.Visibility =
                _handleL.Visibility = _handleR.Visibility = Visibility.Hidden;
            return;
        }

        // Edge positions can fall outside the canvas when the selection reaches past the window,
        // so the widths below are clamped at zero and the right shade starts no later than W.
        double sx = TimeToX(_selStart!.Value), ex = TimeToX(_selEnd!.Value);

        // 选区外压暗
        _dimLeft.Fill = _dimRight.Fill = (Brush)FindResource("AppPageBrush");
        _dimLeft.Opacity = _dimRight.Opacity = 0.72;
        _dimLeft.Width = Math.Max(0, sx);
        _dimLeft.Height = height;
        Canvas.SetLeft(_dimLeft, 0);
        Canvas.SetTop(_dimLeft, top);
        _dimRight.Width = Math.Max(0, W - ex);
        _dimRight.Height = height;
        Canvas.SetLeft(_dimRight, Math.Min(W, ex));
        Canvas.SetTop(_dimRight, top);

        // 选区内高亮
        _highlight.Fill = (Brush)FindResource("AccentBrush");
        _highlight.Opacity = 0.14;
        _highlight.Width = Math.Max(0, ex - sx);
        _highlight.Height = height;
        Canvas.SetLeft(_highlight, sx);
        Canvas.SetTop(_highlight, top);

        _dimLeft.Visibility = _dimRight.Visibility = _highlight.Visibility =
            _handleL.Visibility = _handleR.Visibility = Visibility.Visible;
        // The handles are 8 px wide, so shifting them 4 px centres them on the edges.
        Canvas.SetLeft(_handleL, sx - 4);
        Canvas.SetTop(_handleL, top + 2);
        Canvas.SetLeft(_handleR, ex - 4);
        Canvas.SetTop(_handleR, top + 2);
    }

    private void RenderPlayhead()
    {
        double W = WaveCanvas.ActualWidth, H = WaveCanvas.ActualHeight;
        if (W < 2 || H < 2) { _playheadLine.Visibility = Visibility.Hidden; return; }
        double x = TimeToX(_playhead);
        // The line is hidden once it falls more than 2 px outside the window.
        if (x < -2 || x > W + 2) { _playheadLine.Visibility = Visibility.Hidden; return; }
        _playheadLine.X1 = x;
        _playheadLine.X2 = x;
        _playheadLine.Y1 = 0;
        _playheadLine.Y2 = H;
        _playheadLine.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// For example, view (10 s, 5 s) on a 500 px canvas maps t = 12 s to x = 200; the 1e-9 floor
    /// avoids division by zero.
    /// </summary>
    private double TimeToX(double t) =>
        (t - _view.Start) / Math.Max(_view.Seconds, 1e-9) * WaveCanvas.ActualWidth;

    /// <summary>
    /// This is the inverse of TimeToX, with the width floored at 1 px.
    /// </summary>
    private double XToTime(double x) =>
        _view.Start + x / Math.Max(WaveCanvas.ActualWidth, 1) * _view.Seconds;

    /// <summary>根据视窗密度挑一个好读的网格间距（秒）。</summary>
    private double NiceStep()
    {
        // Aims for about 70 px between grid lines: a 30 s window over 600 px is 0.05 s/px, the
        // target is 3.5 s, and the first step not below it is 5. Very sparse windows fall back to
        // 600 s.
        double[] steps = { 0.001, 0.002, 0.005, 0.01, 0.02, 0.05, 0.1, 0.2, 0.5, 1, 2, 5, 10, 15, 30, 60, 120, 300, 600 };
        double secPerPx = _view.Seconds / Math.Max(WaveCanvas.ActualWidth, 1);
        double target = secPerPx * 70;
        foreach (var s in steps) if (s >= target) return s;
        return steps[^1];
    }

    /// <summary>
    /// The buttons zoom by 1.5 about the selection centre, or about the playhead when there is no
    /// selection.
    /// </summary>
    private void OnZoomIn(object sender, RoutedEventArgs e) => ZoomAt(FocusX(), 1.5);
    private void OnZoomOut(object sender, RoutedEventArgs e) => ZoomAt(FocusX(), 1 / 1.5);
    private void OnFit(object sender, RoutedEventArgs e) => SetView(0, _duration);

    private double FocusX()
    {
        if (HasSelection())
        {
            double mid = ((_selStart ?? 0) + (_selEnd ?? _duration)) / 2;
            return TimeToX(mid);
        }
        return TimeToX(_playhead);
    }

    /// <summary>
    /// Keeps the time under centerX at the same fraction of the window. For example, view (0, 10)
    /// with t = 4 gives ratio 0.4; factor 2 gives newSec 5 and start 2, so 4 s stays at 40 %.
    /// </summary>
    private void ZoomAt(double centerX, double factor)
    {
        if (_buffer == null) return;
        double t = XToTime(centerX);
        double newSec = Clamp(_view.Seconds / factor, 0.02, _duration);
        double ratio = _view.Seconds > 0 ? (t - _view.Start) / _view.Seconds : 0.5;
        SetView(t - ratio * newSec, newSec);
    }

    /// <summary>
    /// Converts a pixel offset into seconds at the current scale before shifting the window.
    /// </summary>
    private void PanBy(double pixels)
    {
        if (_buffer == null) return;
        double pxPerSec = WaveCanvas.ActualWidth / Math.Max(_view.Seconds, 1e-9);
        SetView(_view.Start + pixels / pxPerSec, _view.Seconds);
    }

    /// <summary>
    /// The length is clamped first and the start second, so the window stays inside the file; with
    /// a 60 s file, start 58 and length 5 become start 55.
    /// </summary>
    private void SetView(double start, double seconds)
    {
        double duration = Math.Max(_duration, 1e-6);
        double sec = Clamp(seconds, 0.02, duration);
        double st = Clamp(start, 0, Math.Max(0, duration - sec));
        _view = (st, sec);
        RenderWave();
        RenderSelection();
        // The window label shows milliseconds only for windows under 10 s.
        ZoomLabel.Text = "视窗 " + FormatTime(sec, sec < 10);
    }

    private void OnWaveWheel(object sender, MouseWheelEventArgs e)
    {
        if (_buffer == null) return;
        // The wheel does nothing on its own; Ctrl zooms about the pointer, and Shift pans.
        if (Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            ZoomAt(e.GetPosition(WaveCanvas).X, e.Delta < 0 ? 1 / 1.25 : 1.25);
        }
        else if (Keyboard.Modifiers == ModifierKeys.Shift)
        {
            e.Handled = true;
            // The delta is negated, so scrolling down (for example -120) moves the window 120 px
            // later in time.
            PanBy(-e.Delta);
        }
    }

    // ----------------------------------------------------------- 选区交互
    private void OnWaveDown(object sender, MouseButtonEventArgs e)
    {
        if (_buffer == null) return;
        // Capturing the mouse keeps Move and Up events arriving after the pointer leaves the
        // canvas.
        WaveCanvas.CaptureMouse();
        double x = e.GetPosition(WaveCanvas).X;
        double t = XToTime(x);
        // The hit test must run before the selection changes, since it reads the current edges.
        var hit = HitTest(x);
        _dragMode = hit ?? "new";
        _dragAnchor = t;
        // A new selection starts with zero width, so HasSelection stays false until the drag
        // passes MIN_SEL.
        if (hit == null) { _selStart = t; _selEnd = t; }   // 新选区：起点=终点
        RenderSelection();
        UpdateSelectionUI();
    }

    private void OnWaveMove(object sender, MouseEventArgs e)
    {
        if (_buffer == null) return;
        double x = e.GetPosition(WaveCanvas).X;
        // With no drag active, the move only sets the cursor: resize near an edge, crosshair
        // elsewhere.
        if (_dragMode == null) { WaveCanvas.Cursor = HitTest(x) != null ? Cursors.SizeWE : Cursors.Cross; return; }
        double t = XToTime(x);
        // An edge cannot cross the other: dragging the start past the end pins it to the end,
        // leaving zero width until it is pulled back.
        if (_dragMode == "new") { _selStart = Math.Min(_dragAnchor, t); _selEnd = Math.Max(_dragAnchor, t); }
        else if (_dragMode == "start") _selStart = Math.Min(t, _selEnd!.Value);
        else _selEnd = Math.Max(t, _selStart!.Value);
        RenderSelection();
        UpdateSelectionUI();
    }

    private void OnWaveUp(object sender, MouseButtonEventArgs e)
    {
        if (_dragMode == null) return;
        WaveCanvas.ReleaseMouseCapture();
        // 单击空白：只移动播放头，选区清掉
        if (_dragMode == "new" && !HasSelection())
        {
            // _selStart still holds the time of the press from OnWaveDown.
            double target = _selStart ?? _playhead;
            _player?.Pause();
            StopTimer();
            _playhead = target;
            _selStart = _selEnd = null;
            RenderPlayhead();
            UpdateTransport();
        }
        _dragMode = null;
        RenderSelection();
        UpdateSelectionUI();
    }

    /// <summary>EDGE_HIT 像素内才算命中边缘手柄，否则是新选区。</summary>
    private string? HitTest(double x)
    {
        if (!HasSelection()) return null;
        double sx = TimeToX(_selStart!.Value), ex = TimeToX(_selEnd!.Value);
        if (Math.Abs(x - sx) <= EDGE_HIT) return "start";
        if (Math.Abs(x - ex) <= EDGE_HIT) return "end";
        return null;
    }

    // ----------------------------------------------------------- 播放
    private void OnPlay(object sender, RoutedEventArgs e)
    {
        if (_buffer == null) return;
        // Pressing Play while playing acts as pause.
        if (_player is { IsPlaying: true })
        {
            _player.Pause();
            StopTimer();
            UpdatePlayUI();
            return;
        }
        double from, to;
        // Without a selection, play runs from the playhead to the end, or from 0 when the playhead
        // is within MIN_SEL of the end; for example, 29.995 s in a 30 s file starts at 0.
        if (HasSelection()) { from = _selStart!.Value; to = _selEnd!.Value; }
        else { from = _playhead >= _duration - MIN_SEL ? 0 : _playhead; to = _duration; }

        // A paused or finished player still holds its output device, so it is released first.
        _player?.Dispose();
        _player = new AudioPlayer(_buffer)
        {
            LoopSelection = LoopSwitch.IsChecked == true && HasSelection(),
            RegionStart = from,
            RegionEnd = to
        };
        // The finish handler is marshalled onto the UI thread with Dispatcher.Invoke before it
        // touches controls, and it leaves the playhead at the region end.
        _player.PlaybackFinished += () => Dispatcher.Invoke(() =>
        {
            _playhead = to;
            StopTimer();
            UpdateTransport();
            UpdatePlayUI();
            RenderPlayhead();
        });
        _player.Play(from);
        StartTimer();
        UpdatePlayUI();
    }

    private void OnStop(object sender, RoutedEventArgs e)
    {
        // Stop returns the playhead to the selection start, or to 0 without a selection.
        _player?.Stop();
        StopTimer();
        _playhead = HasSelection() ? _selStart!.Value : 0;
        UpdateTransport();
        UpdatePlayUI();
        RenderPlayhead();
    }

    private void OnLoopLabel(object sender, MouseButtonEventArgs e)
    {
        // Clicking the label flips the switch and pushes the new loop setting to a player that
        // already exists.
        LoopSwitch.IsChecked = !(LoopSwitch.IsChecked == true);
        if (_player != null) _player.LoopSelection = LoopSwitch.IsChecked == true && HasSelection();
    }

    private void StartTimer()
    {
        // The timer ticks at about 30 per second and is created once and reused. StartTimer
        // attaches Tick and StopTimer detaches it, so the two must alternate or Tick runs more
        // than once per interval.
        _timer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _timer.Tick += Tick;
        _timer.Start();
    }

    private void StopTimer()
    {
        if (_timer == null) return;
        _timer.Stop();
        _timer.Tick -= Tick;
    }

    private void Tick(object? sender, EventArgs e)
    {
        // The playhead is refreshed from the player only while it is playing.
        if (_player is { IsPlaying: true })
        {
            _playhead = _player.PositionSec;
            RenderPlayhead();
            UpdateTransport();
        }
    }

    // ----------------------------------------------------------- 编辑
    private void OnCrop(object sender, RoutedEventArgs e)
    {
        if (!HasSelection()) return;
        _player?.Stop();
        StopTimer();
        // Crop keeps only the selected span, and an empty slice leaves everything unchanged.
        var next = AudioEngine.Slice(_buffer!, _selStart!.Value, _selEnd!.Value);
        if (next.SampleCount == 0) return;
        // The current buffer is pushed before it is replaced, so undo returns to it.
        PushHistory();
        _buffer = next;
        AfterEdit(0);
    }

    private void OnDelete(object sender, RoutedEventArgs e)
    {
        if (!HasSelection()) return;
        _player?.Stop();
        StopTimer();
        // Delete joins the audio before the selection to the audio after it.
        var head = AudioEngine.Slice(_buffer!, 0, _selStart!.Value);
        var tail = AudioEngine.Slice(_buffer!, _selEnd!.Value, _duration);
        var next = AudioEngine.Concat(new[] { head, tail });
        if (next == null || next.SampleCount == 0) { ExportStatus.Text = "删除后没有剩余音频"; return; }
        PushHistory();
        _buffer = next;
        // The playhead goes to where the cut was, and AfterEdit clamps it into the new length.
        AfterEdit(_selStart!.Value);
    }

    private void OnSelectAll(object sender, RoutedEventArgs e)
    {
        if (_buffer == null) return;
        _selStart = 0; _selEnd = _duration;
        RenderSelection();
        UpdateSelectionUI();
    }

    private void OnClearSel(object sender, RoutedEventArgs e)
    {
        _selStart = _selEnd = null;
        RenderSelection();
        UpdateSelectionUI();
    }

    private void OnUndo(object sender, RoutedEventArgs e)
    {
        if (_history.Count == 0) return;
        _player?.Stop();
        StopTimer();
        // Undo restores the previous buffer but does not push the current one, so a redo is not
        // possible.
        _buffer = _history.Pop();
        AfterEdit(0);
    }

    private void OnReset(object sender, RoutedEventArgs e)
    {
        // Reset does nothing when the current buffer is already the original instance.
        if (_original == null || ReferenceEquals(_buffer, _original)) return;
        _player?.Stop();
        StopTimer();
        _buffer = _original;
        _history.Clear();
        AfterEdit(0);
    }

    private void PushHistory()
    {
        _history.Push(_buffer!);
    }

    /// <summary>切除/删除后把可见信息全部换成新音频。</summary>
    private void AfterEdit(double nextPlayhead)
    {
        _duration = _buffer!.Duration;
        _selStart = 0; _selEnd = _duration;
        _playhead = Clamp(nextPlayhead, 0, _duration);
        _view = (0, _duration <= 0 ? 1 : _duration);
        // A fresh player is built on the new buffer.
        _player = new AudioPlayer(_buffer);
        UpdateFileMeta();
        RenderAll();
        UpdateTransport();
        UpdateSelectionUI();
        UpdatePlayUI();
    }

    // ----------------------------------------------------------- 导出 / UI
    private void OnFormatChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_uiReady) return;
        SyncExportUI();
    }

    private void SyncExportUI()
    {
        var f = CurrentFormat();
        // The bitrate picker is shown only for formats whose Bitrate flag is set.
        ExportBitrate.Visibility = f.Bitrate ? Visibility.Visible : Visibility.Collapsed;
        BtnExport.Content = "导出 " + f.Label;
    }

    private (AudioExportFormat Format, string Key, string Label, string Ext, bool Bitrate) CurrentFormat()
    {
        // An unknown or missing tag falls back to "wav", and then to the first listed format.
        var tag = (ExportFormat.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "wav";
        foreach (var f in AudioEngine.ExportFormats)
            if (f.Key == tag) return f;
        return AudioEngine.ExportFormats[0];
    }

    private void OnExport(object sender, RoutedEventArgs e)
    {
        if (_buffer == null) return;
        try
        {
            var f = CurrentFormat();
            // The bitrate stays at 192 unless the format uses one and the chosen item's Tag parses
            // as an int.
            int bitrate = 192;
            if (f.Bitrate && ExportBitrate.SelectedItem is ComboBoxItem bi &&
                int.TryParse(bi.Tag?.ToString(), out var b)) bitrate = b;

            // Encoding happens before the save dialog, so an encoding error is reported without
            // asking for a path.
            var bytes = AudioEngine.Encode(_buffer, f.Format, bitrate);
            string defExt = "." + f.Ext;
            string filter = f.Label + " 音频|*." + f.Ext + "|所有文件|*.*";
            var path = ExportTarget.SinglePath(_sourcePath, _baseName + defExt, defExt, "保存音频", filter);
            // A null path ends the export without writing anything.
            if (path == null) return;
            File.WriteAllBytes(path, bytes);
            ExportStatus.Text = "已导出：" + System.IO.Path.GetFileName(path) + "（" + FormatSize(bytes.Length) + "）";
        }
        catch (Exception ex)
        {
            ExportStatus.Text = "导出失败：" + ex.Message;
        }
    }

    // ----------------------------------------------------------- UI 辅助
    private void UpdateFileMeta()
    {
        if (_buffer == null) return;
        // Channel counts other than 1 or 2 are shown as a number.
        string ch = _buffer.ChannelCount == 1 ? "单声道" : _buffer.ChannelCount == 2 ? "立体声" : _buffer.ChannelCount + " 声道";
        FileMeta.Text = FormatTime(_duration) + " · " + ch + " · " + _buffer.SampleRate + " Hz";
    }

    private void UpdateTransport()
    {
        TimeTotal.Text = FormatTime(_duration);
        // While playing, the time comes from the player; otherwise it comes from the stored
        // playhead.
        TimeCur.Text = FormatTime(Playing ? _player!.PositionSec : _playhead);
    }

    private void UpdateSelectionUI()
    {
        if (!HasSelection())
        {
            SelStart.Text = SelEnd.Text = SelLen.Text = "--";
            SelState.Text = "未选择";
            return;
        }
        double a = _selStart!.Value, b = _selEnd!.Value;
        SelStart.Text = FormatTime(a);
        SelEnd.Text = FormatTime(b);
        SelLen.Text = FormatTime(b - a);
        // The status text shows the length without milliseconds.
        SelState.Text = "已选 " + FormatTime(b - a, false);
    }

    private void UpdatePlayUI()
    {
        PlayGlyph.Text = Playing ? "⏸" : "▶";
    }

    private bool Playing => _player != null && _player.IsPlaying;
    private bool HasSelection() => _selStart.HasValue && _selEnd.HasValue && _selEnd - _selStart > MIN_SEL;

    /// <summary>
    /// The minimum is checked first, so if min exceeds max the result is min.
    /// </summary>
    private static double Clamp(double v, double min, double max) => v < min ? min : v > max ? max : v;

    /// <summary>
    /// Negative or non-finite input becomes 0. The value is rounded to whole milliseconds: 75.4567
    /// becomes 75457 ms, which prints as "1:15.457", and minutes are omitted when they are zero.
    /// </summary>
    private static string FormatTime(double sec, bool ms = true)
    {
        if (!double.IsFinite(sec) || sec < 0) sec = 0;
        int total = (int)Math.Round(sec * 1000);
        int m = total / 60000, s = total % 60000 / 1000, milli = total % 1000;
        string body = (m > 0 ? m + ":" : "") + s.ToString("D2");
        return ms ? body + "." + milli.ToString("D3") : body;
    }

    private static string FormatSize(long bytes)
    {
        // Sizes are divided by 1024 until they fall below it, stopping at GB, so 1536 bytes prints
        // as "1.5 KB".
        if (bytes <= 0) return "0 B";
        string[] u = { "B", "KB", "MB", "GB" };
        double v = bytes; int i = 0;
        while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
        return $"{v:F1} {u[i]}";
    }
}
