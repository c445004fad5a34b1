/*
 * Turns a folder of image frames into an animated WebP or APNG, written to a temp folder and
 * copied elsewhere only on download. A folder comes from the picker, a drop or the last stored
 * selection. Loading it filters and naturally sorts the frame files, fills the thumbnails and the
 * canvas size, and starts a looping source preview. OnStart reads the settings once, runs
 * MediaCore.ComposeAnimation on a worker thread with a stopwatch-driven ETA, then previews the
 * output. _frames, _outputPath and _outExt are shared by generation, download and open, and
 * ResetResult nulls _outputPath so a stale result can't be saved or opened.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JallaVo.Core;

namespace JallaVo.Tools
{
    /// <summary>序列帧（文件夹）→ 动态 WebP / APNG。生成在临时目录，下载才落盘。</summary>
    public partial class WebpApngControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// _uiReady is set only after InitializeComponent, so change handlers that fire while the
        /// XAML loads return early. The hint and enable calls then run once against the finished
        /// controls. SelectionRestore gets a check for already-loaded frames plus
        /// RestoreLastSelection as its callback.
        /// </summary>
        public WebpApngControl()
        {
            InitializeComponent();
            _playTimer.Tick += OnPlayTick;
            _uiReady = true;
            SyncEnabled();
            UpdateModeHint();
            UpdateStrengthHint();
            SelectionRestore.Attach(this, () => _frames.Count > 0, RestoreLastSelection);
        }

        /// <summary>
        /// Reloads the folder that LoadFolder stored through LastSelection.SetFolder; a null result
        /// leaves the view empty.
        /// </summary>
        private void RestoreLastSelection()
        {
            var d = LastSelection.GetFolder();
            if (d != null) LoadFolder(d);
        }

        /// <summary>
        /// Compared after ToLowerInvariant, so upper-case extensions such as ".PNG" also match.
        /// </summary>
        private static readonly string[] _exts = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".tif", ".tiff" };
        /// <summary>
        /// Each run writes a GUID-named file under this folder, so earlier outputs are never
        /// overwritten.
        /// </summary>
        private readonly string _tempDir = Path.Combine(Path.GetTempPath(), "JallaVo", "anim");
        /// <summary>
        /// Full paths in natural order; OnStart passes the folder of the first entry to the
        /// composer, not this list.
        /// </summary>
        private List<string> _frames = new List<string>();
        private string _outputPath;
        private string _outExt = ".webp";
        private bool _uiReady;
        private bool _running;
        /// <summary>
        /// Width/height ratio used while LockAspect is checked; 0 until a size is known, which
        /// turns the sync off.
        /// </summary>
        private double _aspect;
        /// <summary>
        /// Set while code itself writes CanvasW/CanvasH, so the TextChanged handlers don't react
        /// and bounce values back and forth.
        /// </summary>
        private bool _syncing;
        private double _estSec;
        /// <summary>
        /// Pixel count of the first frame, used as the ETA fallback when no canvas size applies.
        /// </summary>
        private long _framePixels;
        private readonly Stopwatch _sw = new Stopwatch();
        /// <summary>
        /// Created lazily by StartEta and reused across runs.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _eta;
        private readonly System.Windows.Threading.DispatcherTimer _playTimer = new System.Windows.Threading.DispatcherTimer();
        private List<BitmapSource> _playFrames = new List<BitmapSource>();
        private int _playIndex;
        private int _playLoops;
        private const int MaxPreviewFrames = 60;

        /// <summary>
        /// A missing selection or tag yields 0; a non-numeric tag makes int.Parse throw.
        /// </summary>
        private int OutFormat => ((FormatBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() is string t) ? int.Parse(t) : 0;
        private int Mode => ((ModeBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() is string t) ? int.Parse(t) : 0;
        private int Strength => ((StrengthBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() is string t) ? int.Parse(t) : 1;
        /// <summary>
        /// Strength picks both the palette colour count and the WebP quality, e.g. Strength 1 gives
        /// 122 colours and quality 72.
        /// </summary>
        private int Colors => Strength == 0 ? 85 : Strength == 1 ? 122 : 160;
        private int Quality => Strength == 0 ? 64 : Strength == 1 ? 72 : 85;
        private int LoopCount => ((LoopBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() is string t) ? int.Parse(t) : 0;
        private int Fit => ((FitBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() is string t) ? int.Parse(t) : 0;
        private int DelayMs
        {
            get
            {
                var t = (DelayBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString();
                // Unparsable tags or values outside 10..60000 fall back to 100 ms, so a tag of "5"
                // yields 100.
                return (t != null && int.TryParse(t, out var d) && d >= 10 && d <= 60000) ? d : 100;
            }
        }
        /// <summary>
        /// Empty, non-numeric or non-positive text gives 0, which OnStart treats as no canvas size.
        /// </summary>
        private int CanvasWidth => int.TryParse((CanvasW.Text ?? "").Trim(), out var w) && w > 0 ? w : 0;
        private int CanvasHeight => int.TryParse((CanvasH.Text ?? "").Trim(), out var h) && h > 0 ? h : 0;

        /// <summary>
        /// A format change drops the current result, so a file made in the old format can't be
        /// saved under the new setting.
        /// </summary>
        private void OnFormatChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { if (!_uiReady) return; UpdateModeHint(); ResetResult(); }
        private void OnModeChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!_uiReady) return;
            // 不压缩直接停用强度，避免误以为强度会生效
            StrengthBox.IsEnabled = Mode != 3;
            // Both hints depend on Mode, so both are refreshed.
            UpdateStrengthHint(); UpdateModeHint();
        }
        private void OnStrengthChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { if (!_uiReady) return; UpdateStrengthHint(); UpdateModeHint(); }

        private void UpdateStrengthHint()
        {
            if (StrengthHint == null) return;
            // Mode 3 overrides the strength text, because strength is ignored in that mode.
            if (Mode == 3)
            {
                StrengthHint.Text = "「不压缩」模式全程无损、不做调色板量化，压缩强度在此模式下不生效。";
                return;
            }
            StrengthHint.Text = Strength == 0 ? "色数 85、WebP 质量 64，体积明显更小。"
                              : Strength == 1 ? "色数 122、WebP 质量 72（与主题工具一致）。"
                              :                  "色数 160、WebP 质量 85，细节和渐变更稳。";
        }

        private void UpdateModeHint()
        {
            if (StatusText == null) return;
            // Priority order: no frames first, then mode 3, then APNG regardless of Mode, then
            // lossy versus auto.
            if (_frames.Count == 0) { StatusText.Text = "请先选择帧文件夹"; return; }
            if (Mode == 3) { StatusText.Text = "不压缩：无损且不做调色板量化，画质与原图一致（体积最大）。"; return; }
            StatusText.Text = OutFormat == 1 ? "APNG 无损直存；透明与细节全保留，体积比 WebP 大。"
                            : Mode == 2 ? "有损 WebP：压缩强度越低体积越小，帧间差异大时可能出现色带。"
                            :              "自动模式：有透明的帧走「调色板量化 + 无损」，全不透明走有损。";
        }

        private void OnDelayChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!_uiReady) return; // InitializeComponent 期间会先触发
            // Only a running preview is retimed; the stride factor keeps a thinned preview at the
            // real total duration.
            if (_playTimer.IsEnabled) _playTimer.Interval = TimeSpan.FromMilliseconds(DelayMs * PreviewStride());
        }

        // ── 文件夹 ───────────────────────────────
        private void OnPickFolder(object sender, RoutedEventArgs e)
        {
            // The WinForms dialog is disposed by the using block; cancelling leaves the current
            // frames loaded.
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "选择序列帧所在的文件夹",
                UseDescriptionForTitle = true,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
            })
            {
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                LoadFolder(dlg.SelectedPath);
            }
        }

        private void OnDragOver(object sender, DragEventArgs e)
        {
            // Only file drops are accepted, and they show the copy cursor.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void OnDrop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            if (!(e.Data.GetData(DataFormats.FileDrop) is string[] paths) || paths.Length == 0) return;
            // A dropped directory wins; otherwise the folder of the first existing dropped file is
            // used, so dropping one frame loads its whole sequence.
            var dir = paths.FirstOrDefault(Directory.Exists);
            if (dir == null)
            {
                var f = paths.FirstOrDefault(File.Exists);
                if (f == null) return;
                dir = Path.GetDirectoryName(f);
            }
            if (!string.IsNullOrEmpty(dir)) LoadFolder(dir);
        }

        private void LoadFolder(string dir)
        {
            List<string> files;
            try
            {
                // Top-level files only. Names starting with "._" are skipped even when their
                // extension matches. An enumeration error is shown and the previous frames stay.
                files = Directory.GetFiles(dir)
                    .Where(f => _exts.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    .Where(f => !Path.GetFileName(f).StartsWith("._"))
                    .ToList();
            }
            catch (Exception ex) { StatusText.Text = "读取文件夹失败：" + ex.Message; return; }

            // Sorting uses file names only, since all paths share one folder.
            files.Sort((a, b) => CompareNatural(Path.GetFileName(a), Path.GetFileName(b)));
            _frames = files;
            // Stored even when no frames were found.
            LastSelection.SetFolder(dir);
            _framePixels = files.Count > 0 ? ProbePixels(files[0]) : 0;
            // Trailing separators are trimmed so the last folder name is found; an empty name
            // shows just the frame count.
            FolderText.Text = Path.GetFileName(dir.TrimEnd('\\', '/')) is string n && n.Length > 0 ? $"{n} · {files.Count} 帧" : $"{files.Count} 帧";

            // 缩略图条（只显示前 12 帧）
            var thumbs = new List<BitmapSource>();
            // Thumbnails are decoded 160 px wide. Unreadable files are dropped, so the strip can
            // hold fewer than 12.
            foreach (var f in files.Take(12))
            {
                var bs = Decode(f, 160);
                if (bs != null) thumbs.Add(bs);
            }
            FrameList.ItemsSource = thumbs;

            // Canvas fields are filled before the result is reset and the source preview starts
            // with the new frames.
            ApplyFrameSize(files);
            ResetResult();
            SyncEnabled();
            UpdateModeHint();
            ShowSourcePreview();
        }

        /// <summary>按首帧预填画布尺寸，探测全帧尺寸：不一致时警示。</summary>
        private void ApplyFrameSize(List<string> files)
        {
            if (files.Count == 0) return;
            var first = ProbeSize(files[0]);
            int w = first.w, h = first.h;
            // An unreadable first frame leaves the canvas fields and the warning as they were.
            if (w <= 0 || h <= 0) return;
            var sizes = new HashSet<(int, int)> { (w, h) };
            // Probing stops once 32 distinct sizes are seen, which caps the work on very mixed
            // folders. Unreadable frames are skipped.
            for (int i = 1; i < files.Count && sizes.Count < 32; i++)
            {
                var s = ProbeSize(files[i]);
                if (s.w > 0 && s.h > 0) sizes.Add(s);
            }
            // _syncing keeps the TextChanged handlers from changing Fit or recomputing the other
            // side. The aspect is taken from the first frame, e.g. 1920×1080 gives about 1.778.
            _syncing = true; CanvasW.Text = w.ToString(); CanvasH.Text = h.ToString(); _syncing = false;
            _aspect = (double)w / h;
            bool mixed = sizes.Count > 1;
            SizeWarning.Visibility = mixed ? Visibility.Visible : Visibility.Collapsed;
            if (mixed)
                SizeWarningText.Text = $"⚠ 检测到帧尺寸不一致（共 {sizes.Count} 种，首帧 {w}×{h}），画布已按首帧尺寸填入";
        }

        private void OnCanvasWChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (!_uiReady || _syncing) return;
            if (!int.TryParse((CanvasW.Text ?? "").Trim(), out var w) || w <= 0) return;
            // Typing a size moves FitBox off tag 0 to the item at index 1.
            if (Fit == 0) FitBox.SelectedIndex = 1;
            if (LockAspect.IsChecked != true || _aspect <= 0) return;
            // Example: an aspect of 1.778 and a width of 1280 give a height of 720; Max keeps at
            // least 1 px for tiny widths.
            var nh = Math.Max(1, (int)Math.Round(w / _aspect));
            // Skipping an identical value avoids a redundant TextChanged round trip.
            if (CanvasH.Text == nh.ToString()) return;
            _syncing = true; CanvasH.Text = nh.ToString(); _syncing = false;
        }

        private void OnCanvasHChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (!_uiReady || _syncing) return;
            if (!int.TryParse((CanvasH.Text ?? "").Trim(), out var h) || h <= 0) return;
            if (Fit == 0) FitBox.SelectedIndex = 1;
            if (LockAspect.IsChecked != true || _aspect <= 0) return;
            // Example: an aspect of 1.778 and a height of 720 give a width of 1280.
            var nw = Math.Max(1, (int)Math.Round(h * _aspect));
            if (CanvasW.Text == nw.ToString()) return;
            _syncing = true; CanvasW.Text = nw.ToString(); _syncing = false;
        }

        private void OnLockAspectChanged(object sender, RoutedEventArgs e)
        {
            if (!_uiReady) return;
            // Re-locking captures the ratio currently typed, not the frame ratio; invalid text
            // keeps the previous ratio.
            if (int.TryParse((CanvasW.Text ?? "").Trim(), out var w) && w > 0 &&
                int.TryParse((CanvasH.Text ?? "").Trim(), out var h) && h > 0)
                _aspect = (double)w / h;
        }

        private void OnLockAspectLabel(object sender, System.Windows.Input.MouseButtonEventArgs e)
            => LockAspect.IsChecked = !(LockAspect.IsChecked == true);

        private void ShowSourcePreview()
        {
            // Plays the source frames at DelayMs before any output exists, titled with the frames'
            // folder name.
            if (_frames.Count == 0) return;
            var folder = Path.GetDirectoryName(_frames[0]);
            ResultTitle.Text = string.IsNullOrEmpty(folder) ? "源帧预览"
                : Path.GetFileName(folder.TrimEnd('\\', '/')) + "（源帧预览）";
            ResultDetail.Text = $"{_frames.Count} 帧 · 还没生成，这里先按 {DelayMs}ms/帧 播放源帧";
            EmptyPreview.Visibility = Visibility.Collapsed;
            ResultPanel.Visibility = Visibility.Visible;
            StartPreview();
        }

        /// <summary>自然排序：frame_1…frame_10 不排成 frame_1、frame_10、frame_2。</summary>
        private static int CompareNatural(string a, string b)
        {
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                // Digit runs are compared as numbers, so "frame_2" sorts before "frame_10".
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    int si = i, sj = j;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (j < b.Length && char.IsDigit(b[j])) j++;
                    int cmp = CompareDigitRuns(a, si, i, b, sj, j);
                    if (cmp != 0) return cmp;
                    continue;
                }
                // Other characters compare case-insensitively.
                char ca = char.ToLowerInvariant(a[i]), cb = char.ToLowerInvariant(b[j]);
                if (ca != cb) return ca.CompareTo(cb);
                i++; j++;
            }
            // When one name runs out, the one with less left over sorts first, e.g. "a" before
            // "a1".
            return (a.Length - i).CompareTo(b.Length - j);
        }

        private static int CompareDigitRuns(string a, int si, int ei, string b, int sj, int ej)
        {
            while (si < ei && char.GetNumericValue(a[si]) == 0) si++;
            while (sj < ej && char.GetNumericValue(b[sj]) == 0) sj++;
            if (ei - si != ej - sj) return (ei - si).CompareTo(ej - sj);
            for (; si < ei; si++, sj++)
            {
                int c = char.GetNumericValue(a[si]).CompareTo(char.GetNumericValue(b[sj]));
                if (c != 0) return c;
            }
            return 0;
        }

        // ── 生成 ───────────────────────────────
        private async void OnStart(object sender, RoutedEventArgs e)
        {
            // Guards against a second run while one is in progress or when no frames are loaded.
            if (_running || _frames.Count == 0) return;
            var folder = Path.GetDirectoryName(_frames[0]);
            if (string.IsNullOrEmpty(folder)) return;
            _running = true;
            StartBtn.IsEnabled = false; DownloadBtn.IsEnabled = false; OpenBtn.IsEnabled = false;

            // Controls are read here on the UI thread, because the worker lambda can't touch them.
            int fmt = OutFormat, mode = Mode, colors = Colors, q = Quality, delay = DelayMs, loop = LoopCount, fit = Fit;
            int cw = CanvasWidth, ch = CanvasHeight;
            if (fit != 0 && (cw == 0 || ch == 0)) fit = 0; // 未填画布尺寸时退回适应全帧
            if (mode == 3) { mode = 1; colors = 0; } // 不压缩 = 无损 + 不量化
            _outExt = fmt == 1 ? ".png" : ".webp";
            // A fresh GUID name per run; _outExt is kept for the save filter and the default name.
            var outPath = Path.Combine(_tempDir, Guid.NewGuid().ToString("N") + _outExt);

            // The ETA uses the canvas area when a canvas fit applies, else the first frame's
            // pixels, else a 1,000,000-pixel default. For example, 1280×720 gives 921,600 pixels
            // per frame.
            _estSec = EtaModel.AnimSeconds(_frames.Count,
                (fit != 0 && cw > 0 && ch > 0) ? (long)cw * ch : (_framePixels > 0 ? _framePixels : 1000000L),
                fmt, mode);
            // The stopwatch restarts before StartEta so the first tick shows near-zero elapsed
            // time.
            _sw.Restart();
            BusyBar.Visibility = Visibility.Visible;
            StartEta();

            StatusText.Text = $"正在合成 {_frames.Count} 帧…";
            try
            {
                Directory.CreateDirectory(_tempDir);
                // Task.Run keeps the UI responsive; the await resumes on the UI thread, so the
                // code below may set controls.
                var r = await System.Threading.Tasks.Task.Run(() =>
                    MediaCore.ComposeAnimation(folder, outPath, fmt, mode, delay, loop, colors, q, cw, ch, fit));
                // On failure, Download and Open stay disabled and the finally block still runs.
                if (!r.Ok) { StatusText.Text = string.IsNullOrEmpty(r.Message) ? "合成失败" : r.Message; return; }
                // Only successful runs feed measured time back into the estimate model.
                EtaModel.Observe("anim", _estSec, _sw.Elapsed.TotalSeconds);
                _outputPath = outPath;

                var outName = Path.GetFileName(folder.TrimEnd('\\', '/')) + _outExt;
                ResultTitle.Text = outName;
                // Example: 24 frames at 100 ms give 2400 ms (2.4 s) at 10 fps.
                int totalMs = r.Frames * delay;
                double fps = 1000.0 / delay;
                ResultDetail.Text = $"{r.Frames} 帧 · {r.Width}×{r.Height} · {FmtSize(r.Bytes)} · {(r.Lossless ? "无损" : "有损")} · " +
                                    $"{delay}ms/帧（{fps:0.##} fps） · " +
                                    $"总时长 {totalMs} ms（{totalMs / 1000.0:0.##} s） · " +
                                    (loop == 0 ? "无限循环" : $"循环 {loop} 次");
                EmptyPreview.Visibility = Visibility.Collapsed;
                ResultPanel.Visibility = Visibility.Visible;
                StartPreview();

                DownloadBtn.IsEnabled = true; OpenBtn.IsEnabled = true;
                SummaryText.Text = "已生成 · " + FmtSize(r.Bytes);
                StatusText.Text = "合成完成，右侧正在按设定帧间隔预览；可保存或「打开」用系统播放器看。";
            }
            catch (Exception ex) { StatusText.Text = ex.Message; }
            finally
            {
                // Runs after success, failure or exception, hiding the ETA and re-enabling Start
                // only if frames exist.
                _running = false;
                StopEta();
                StartBtn.IsEnabled = _frames.Count > 0;
            }
        }

        // ── 好了吗（真实像素 + 实测耗时学习） ─────────────────
        private static long ProbePixels(string path)
        {
            try
            {
                // DelayCreation without caching is enough to read the dimensions; any failure
                // returns 0, which sends the ETA to its default.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var bf = System.Windows.Media.Imaging.BitmapFrame.Create(fs,
                        System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation,
                        System.Windows.Media.Imaging.BitmapCacheOption.None);
                    return (long)bf.PixelWidth * bf.PixelHeight;
                }
            }
            catch { return 0; }
        }

        private static (int w, int h) ProbeSize(string path)
        {
            try
            {
                // Failure returns (0, 0), which ApplyFrameSize ignores.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var bf = System.Windows.Media.Imaging.BitmapFrame.Create(fs,
                        System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation,
                        System.Windows.Media.Imaging.BitmapCacheOption.None);
                    return (bf.PixelWidth, bf.PixelHeight);
                }
            }
            catch { return (0, 0); }
        }

        private void StartEta()
        {
            if (_eta == null) _eta = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            // Removing before adding keeps exactly one handler across repeated runs; the immediate
            // tick shows text before the first 500 ms.
            _eta.Tick -= OnEtaTick; _eta.Tick += OnEtaTick;
            EtaText.Visibility = Visibility.Visible;
            _eta.Start();
            OnEtaTick(this, EventArgs.Empty);
        }

        private void StopEta()
        {
            _eta?.Stop();
            // Null checks let this run even if the named elements are absent.
            if (EtaText != null) EtaText.Visibility = Visibility.Collapsed;
            if (BusyBar != null) BusyBar.Visibility = Visibility.Collapsed;
        }

        private void OnEtaTick(object sender, EventArgs e)
        {
            if (!_running) return;
            double el = _sw.Elapsed.TotalSeconds;
            double left = _estSec - el;
            // Within 0.5 s of the estimate or past it, a fixed "almost done" line replaces a
            // negative countdown.
            EtaText.Text = left > 0.5
                ? "已用 " + EtaModel.Clock(el) + " · 大约还要 " + EtaModel.Human(left)
                : "已用 " + EtaModel.Clock(el) + " · 快好了，稍等…";
        }

        private void OnDownload(object sender, RoutedEventArgs e)
        {
            // Needs a generated file that still exists; ResetResult clears _outputPath.
            if (_outputPath == null || !File.Exists(_outputPath) || _frames.Count == 0) return;
            var folder = Path.GetDirectoryName(_frames[0]);
            var baseName = string.IsNullOrEmpty(folder) ? "动图" : Path.GetFileName(folder.TrimEnd('\\', '/'));
            var filter = _outExt == ".png" ? "APNG 动图|*.png|所有文件|*.*" : "WebP 动图|*.webp|所有文件|*.*";
            // The default name is the frame folder's name plus the output extension; a null target
            // ends without copying.
            var dest = ExportTarget.SinglePath(_frames[0], baseName + _outExt, _outExt, "保存动图", filter);
            if (dest == null) return;
            // Copying rather than moving keeps the temp file for Open and for further saves; an
            // existing target is overwritten.
            try { File.Copy(_outputPath, dest, overwrite: true); SummaryText.Text = "已保存"; }
            catch (Exception ex) { StatusText.Text = "保存失败：" + ex.Message; }
        }

        private void OnOpen(object sender, RoutedEventArgs e)
        {
            if (_outputPath == null || !File.Exists(_outputPath)) return;
            // UseShellExecute opens the file in the system's associated app.
            try { Process.Start(new ProcessStartInfo(_outputPath) { UseShellExecute = true }); }
            catch (Exception ex) { StatusText.Text = "打开失败：" + ex.Message; }
        }

        // 帧很多时抽稀预览：最多解码约 60 帧，播放间隔按步长放大
        private int PreviewStride() => _frames.Count > MaxPreviewFrames
            ? (int)Math.Ceiling(_frames.Count / (double)MaxPreviewFrames) : 1;

        // ── 窗内循环播放 ───────────────────────────────
        private void StartPreview()
        {
            // The timer stops before the list is replaced, so no tick indexes the old frames.
            _playTimer.Stop();
            _playFrames = LoadPreviewFrames();
            _playIndex = 0; _playLoops = 0;
            if (_playFrames.Count == 0) { PreviewImage.Source = null; return; }
            PreviewImage.Source = _playFrames[0];
            // A single frame stays static with no timer.
            if (_playFrames.Count == 1) return;
            // The 20 ms floor bounds the tick rate.
            _playTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(20, DelayMs * PreviewStride()));
            _playTimer.Start();
        }

        private List<BitmapSource> LoadPreviewFrames()
        {
            // Example: 150 frames give a stride of ceil(2.5) = 3. Indices 0, 3, …, 147 are decoded
            // (50 frames), each shown for three delays.
            int stride = PreviewStride();
            var list = new List<BitmapSource>();
            for (int i = 0; i < _frames.Count; i += stride)
            {
                var bs = Decode(_frames[i], 400);
                if (bs != null) list.Add(bs);
            }
            return list;
        }

        private void OnPlayTick(object sender, EventArgs e)
        {
            if (_playFrames.Count == 0) return;
            _playIndex++;
            if (_playIndex >= _playFrames.Count)
            {
                int loop = LoopCount;
                // LoopCount is read live. With 2, the first wrap restarts (_playLoops becomes 1),
                // and the second wrap stops on the last frame; 0 loops forever.
                if (loop > 0 && _playLoops + 1 >= loop) { _playTimer.Stop(); _playIndex = _playFrames.Count - 1; }
                else { _playLoops++; _playIndex = 0; }
            }
            PreviewImage.Source = _playFrames[_playIndex];
        }

        // ── 工具 ───────────────────────────────
        private static BitmapSource Decode(string path, int width = 160)
        {
            // DecodePixelWidth scales down and keeps the aspect. OnLoad caching reads everything
            // before the stream closes, and Freeze lets the bitmap be shared. Failure returns
            // null.
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var bi = new BitmapImage();
                    bi.BeginInit();
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.DecodePixelWidth = width;
                    bi.StreamSource = fs;
                    bi.EndInit();
                    bi.Freeze();
                    return bi;
                }
            }
            catch { return null; }
        }

        private static string FmtSize(long bytes)
        {
            // Divides by 1024 up to GB, e.g. 1536 bytes gives "1.5 KB"; zero or negative gives "0
            // B".
            if (bytes <= 0) return "0 B";
            double v = bytes;
            string[] u = { "B", "KB", "MB", "GB" };
            int i = 0;
            while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
            return $"{v:F1} {u[i]}";
        }

        /// <summary>
        /// Start is enabled only with frames loaded and no run in progress.
        /// </summary>
        private void SyncEnabled() => StartBtn.IsEnabled = _frames.Count > 0 && !_running;

        /// <summary>快照专用：载入样例所在文件夹，需要时生成一次真实输出。</summary>
        internal void PrepareForSnapshot(string samplePath)
        {
            var dir = Path.GetDirectoryName(samplePath);
            // Loads the sample's folder only if it exists; layout is updated before any snapshot.
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) LoadFolder(dir);
            UpdateLayout();
            // Generation starts only when SnapshotFlags.Busy is set; OnStart is async void, so
            // this call returns before composing ends.
            if (SnapshotFlags.Busy) OnStart(StartBtn, new RoutedEventArgs());
        }

        private void ResetResult()
        {
            _playTimer.Stop();
            _playFrames = new List<BitmapSource>();
            _playIndex = 0;
            PreviewImage.Source = null;
            // A null _outputPath makes OnDownload and OnOpen return early, so the old output can't
            // be used.
            _outputPath = null;
            DownloadBtn.IsEnabled = false; OpenBtn.IsEnabled = false;
            EmptyPreview.Visibility = Visibility.Visible;
            ResultPanel.Visibility = Visibility.Collapsed;
            SummaryText.Text = "就绪";
        }
    }
}
