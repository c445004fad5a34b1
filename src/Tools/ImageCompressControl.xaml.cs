/*
 * Batch-compresses user-chosen images to PNG, JPEG or WebP inside a WPF control. Files come in
 * through the open dialog, drag-and-drop or the shared last selection. They pass through AddFiles,
 * which filters by extension, drops duplicates and decodes a thumbnail, and then land in _items,
 * which both the file list and the preview list display. OnStart reads the current settings once
 * and runs MediaCore.CompressImage for each item with a bounded degree of parallelism, writing
 * into a temp folder and handing every result back to the UI thread, while a DispatcherTimer turns
 * per-image time estimates into an ETA and progress value. OnDownload copies the temp outputs to
 * user-chosen targets, and a format change or any change to the file set clears earlier results
 * through ResetResults.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using JallaVo.Core;

namespace JallaVo.Tools
{
    /// <summary>
    /// 图片压缩 —— 支持 PNG / JPEG / WebP 三种输出格式。
    ///
    /// PNG：量化到固定色数，体积强度决定色数和体积上限。
    /// JPEG：输出由 cjpeg 重新编码，强度不影响结果。
    /// WebP：质量档位由体积强度决定（64/72/85）。
    /// </summary>
    public partial class ImageCompressControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Accepted input extensions, compared against the lower-cased extension both in AddFiles
        /// and in the folder branch of OnDrop; a file with an unlisted extension is skipped without
        /// a message.
        /// </summary>
        private static readonly string[] _exts = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".tif", ".tiff" };
        /// <summary>
        /// Static so that every instance of the control serializes its appends to the one failure
        /// log, since LogFailure is called from parallel compression workers.
        /// </summary>
        private static readonly object _logLock = new();

        /// <summary>
        /// The single source for both FileList and PreviewList; each CompressItem holds the input
        /// data and, after a run, its output path and result texts.
        /// </summary>
        private readonly ObservableCollection<CompressItem> _items = new();
        /// <summary>
        /// Compressed outputs are written here under random GUID names and are only copied
        /// elsewhere on download, so a run never writes to the source files.
        /// </summary>
        private readonly string _tempDir = Path.Combine(Path.GetTempPath(), "JallaVo", "compress");

        private const int BaseColors = 122;    // 固定量化到此色数，压缩率有保障
        private const float Dither = 0f;

        /// <summary>
        /// Set only at the end of the constructor, so selection-changed events raised during
        /// InitializeComponent return early instead of reaching UpdateStrengthHint or ResetResults.
        /// </summary>
        private bool _uiReady;
        /// <summary>
        /// Blocks re-entry into OnStart and makes OnEtaTick stop updating once a run has ended.
        /// </summary>
        private bool _running;
        private readonly System.Diagnostics.Stopwatch _sw = new();
        /// <summary>
        /// Estimated seconds per item, filled in _items order at the start of each run; the ETA
        /// sums the entries from _cursor onward.
        /// </summary>
        private readonly List<double> _est = new();
        /// <summary>
        /// Number of finished items, successful or failed, incremented atomically by workers and
        /// read by the ETA timer.
        /// </summary>
        private int _cursor;
        private System.Windows.Threading.DispatcherTimer? _eta;
        /// <summary>
        /// Degree of parallelism of the current run, also used as the divisor in the ETA and in the
        /// timings fed back to EtaModel.
        /// </summary>
        private int _par = 1;

        public ImageCompressControl()
        {
            InitializeComponent();
            FileList.ItemsSource = _items;
            PreviewList.ItemsSource = _items;
            // Keeps the empty-list hint in step with any add or remove, including removals made in
            // OnRemoveOne.
            _items.CollectionChanged += (_, _) => UpdateEmpty();
            _uiReady = true;
            UpdateEmpty();
            SyncEnabled();
            UpdateStrengthHint();

            // 缺 cjpeg 时直接在状态栏提示。
            if (!Cjpeg.Available)
            {
                // Shown once at startup; SyncEnabled writes the same hint again whenever the list
                // is empty.
                StatusText.Text = "提示：" + Cjpeg.MissingHint;
            }

            // 带入上次选中的图片。
            SelectionRestore.Attach(this,
                () => _items.Count > 0,
                RestoreLastSelection);
        }

        /// <summary>从共享记录带入图片并选中。</summary>
        private void RestoreLastSelection()
        {
            var paths = LastSelection.GetImages();
            // AddFiles already drops missing, unsupported and duplicate paths, so the shared list
            // is passed on unfiltered.
            if (paths.Count > 0) AddFiles(paths.ToArray());
        }

        // ── 设置读取 ───────────────────────────────────────────────────

        private int Format => (FormatBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag is string t ? int.Parse(t) : 0;
        /// <summary>
        /// Tags are parsed as integers; with nothing selected, format falls back to 0 (PNG) and
        /// strength to 1, the middle level, which gives a 110 budget and WebP quality 72.
        /// </summary>
        private int Strength => (StrengthBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag is string t ? int.Parse(t) : 1;

        /// <summary>体积强度决定 PNG 量化色数：少 == 小 == 快。</summary>
        private int EffectiveColors => Strength switch { 0 => 85, _ => BaseColors };

        /// <summary>
        /// PNG「体积上限」：只对 PNG 生效（量化色数决定文件大小），
        /// WebP/JPEG 不看这条 —— 它们的体积已经由质量档位决定。
        /// </summary>
        private int BudgetPct => Format == 0 ? (Strength switch { 0 => 100, 1 => 110, _ => 130 }) : 0;

        /// <summary>WebP 质量：由体积强度决定。</summary>
        private int WebpQuality => Strength switch { 0 => 64, 1 => 72, _ => 85 };

        /// <summary>输出扩展名（保存/缓存都基于它）。</summary>
        private string Ext => Format switch { 1 => ".jpg", 2 => ".webp", _ => ".png" };

        /// <summary>
        /// A format change alters Ext and the meaning of every setting, so earlier outputs are
        /// cleared; OnStrengthChanged, by contrast, only refreshes the hint.
        /// </summary>
        private void OnFormatChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_uiReady) return;
            // JPEG 的输出由 cjpeg 决定，强度字段对它根本不算数。
            StrengthBox.IsEnabled = Format != 1;
            UpdateStrengthHint();
            ResetResults();
        }

        private void OnStrengthChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_uiReady) return;
            UpdateStrengthHint();
        }

        /// <summary>一行提示说清楚当前强度背后的取舍。</summary>
        private void UpdateStrengthHint()
        {
            // Returns quietly if the hint control does not exist yet.
            if (StrengthHint == null) return;

            // Chooses the hint by format first and then by strength; for JPEG the strength is not
            // consulted, matching StrengthBox being disabled in OnFormatChanged.
            StrengthHint.Text = Format switch
            {
                0 => Strength switch
                {
                    0 => "以 85 色为上限，体积明显更小；适合图标、纯色块。",
                    1 => "与主题工具同一套参数，体积通常比原图小。",
                    _ => "色数同上，允许体积上浮 30%，渐变和细节更稳。",
                },
                1 => "JPEG 与原方案用同一套量化表，输出文件逐字节一致，强度不影响结果。",
                _ => Strength switch
                {
                    0 => "质量 64，体积最小。",
                    1 => "质量 72，与主题工具一致（推荐）。",
                    _ => "质量 85，画质更好，体积也更大。",
                },
            };
        }

        // ── 文件选择 / 拖放 ────────────────────────────────────────────

        private void OnPick(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "选择图片",
                Multiselect = true,
                Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.tif;*.tiff|所有文件|*.*",
            };
            // ShowDialog returns a nullable bool, so both cancel and a closed dialog compare
            // unequal to true.
            if (dlg.ShowDialog() != true) return;
            AddFiles(dlg.FileNames);
        }

        private void OnDragOver(object sender, System.Windows.DragEventArgs e)
        {
            // Only file drops get the copy cursor and anything else is refused; setting Handled
            // keeps later default handling from replacing this effect.
            e.Effects = e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)
                ? System.Windows.DragDropEffects.Copy
                : System.Windows.DragDropEffects.None;
            e.Handled = true;
        }

        private void OnDrop(object sender, System.Windows.DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)) return;
            // FileDrop data is expected as a string array; any other payload is ignored.
            if (e.Data.GetData(System.Windows.DataFormats.FileDrop) is not string[] raw) return;

            var paths = new List<string>();
            foreach (var p in raw)
            {
                // Dropped folders are expanded one level only, since GetFiles is not recursive,
                // and pre-filtered by extension; dropped files are passed on as they are and
                // filtered in AddFiles.
                if (File.Exists(p)) paths.Add(p);
                else if (Directory.Exists(p))
                    paths.AddRange(Directory.GetFiles(p).Where(x => _exts.Contains(Path.GetExtension(x).ToLowerInvariant())));
            }
            if (paths.Count > 0) AddFiles(paths.ToArray());
        }

        private void AddFiles(string[] paths)
        {
            int added = 0;
            // Candidates are filtered by existence and extension, then sorted by file name, so
            // dropping b.png and a.jpg adds a.jpg first.
            foreach (var p in paths
                .Where(x => File.Exists(x) && _exts.Contains(Path.GetExtension(x).ToLowerInvariant()))
                .OrderBy(Path.GetFileName))
            {
                // Duplicates are matched by full path ignoring case, so adding the same file twice
                // keeps one entry.
                if (_items.Any(f => string.Equals(f.FilePath, p, StringComparison.OrdinalIgnoreCase))) continue;
                // Decoding doubles as validation: a file that cannot be decoded is skipped without
                // a message.
                var thumb = Decode(p);
                if (thumb == null) continue;
                var fi = new FileInfo(p);
                // Pixels is a long product so large dimensions cannot overflow int; it feeds the
                // per-item time estimate in OnStart.
                _items.Add(new CompressItem
                {
                    FilePath = p,
                    FileName = Path.GetFileName(p),
                    SizeText = $"{thumb.PixelWidth}×{thumb.PixelHeight} | {FmtSize(fi.Length)}",
                    OriginalBytes = fi.Length,
                    Pixels = (long)thumb.PixelWidth * thumb.PixelHeight,
                    Thumbnail = thumb,
                });
                added++;
            }
            // Any addition clears earlier outputs, since the summary and the download cover the
            // whole list.
            if (added > 0) ResetResults();

            // 记下选中的图片，供其他工具带入。
            if (added > 0) LastSelection.SetImages(_items.Select(f => f.FilePath));

            UpdateEmpty();
            SyncEnabled();
        }

        private void OnRemoveOne(object sender, RoutedEventArgs e)
        {
            // The remove button's Tag carries its CompressItem; removing one item also clears the
            // results of all the others.
            if (sender is FrameworkElement fe && fe.Tag is CompressItem it)
            {
                _items.Remove(it);
                ResetResults();
                UpdateEmpty();
                SyncEnabled();
            }
        }

        // ── 压缩（主线程 + Parallel.ForEachAsync）──────────────────────

        /// <summary>底层执行器产出的是文件而非内存，先写临时目录，随后可直接下载原文件。</summary>
        private async void OnStart(object sender, RoutedEventArgs e)
        {
            // Ignores clicks while a run is active or when the list is empty.
            if (_running || _items.Count == 0) return;
            _running = true;
            StartBtn.IsEnabled = false;
            DownloadBtn.IsEnabled = false;
            BusyBar.Visibility = Visibility.Visible;
            BusyBar.Value = 0;
            // A single image gives no useful fraction, so the bar spins; with more images,
            // OnEtaTick sets its value.
            BusyBar.IsIndeterminate = _items.Count <= 1;

            try
            {
                Directory.CreateDirectory(_tempDir);

                // Settings are read once here on the UI thread; the workers use these locals
                // because WPF controls belong to the UI thread and the selection could change
                // mid-run.
                int fmt = Format;
                int colors = EffectiveColors;
                int budget = BudgetPct;
                int q = WebpQuality;
                float dither = Dither;
                string ext = Ext;

                string? cjpeg = Cjpeg.Path;

                int ok = 0, started = 0;
                _est.Clear();
                _cursor = 0;
                foreach (var f in _items) _est.Add(EtaModel.ImageSeconds(f.Pixels, fmt));

                // 单图无收益,别白起线程;多图保留一部分核给系统和界面。
                _par = _items.Count <= 1 ? 1 : Math.Clamp(Environment.ProcessorCount / 2, 2, 4);
                BusyBar.IsIndeterminate = _items.Count <= 1;

                _sw.Restart();
                StartEta();
                // Worked example for _par: 8 logical processors give 8/2 = 4, 2 give 1 clamped up
                // to 2, and 32 give 16 clamped down to 4.
                var options = new ParallelOptions { MaxDegreeOfParallelism = _par };
                // Workers iterate a copied list rather than the observable collection; each item's
                // displayed properties are changed only through Dispatcher.InvokeAsync.
                await Parallel.ForEachAsync(_items.ToList(), options, async (it, _) =>
                {
                    // seq counts items in the order they start, not by their list index, and is
                    // what the status line shows.
                    int seq = Interlocked.Increment(ref started);
                    await Dispatcher.InvokeAsync(
                        () => { it.Status = ""; StatusText.Text = $"正在压缩 {seq}/{_items.Count}：{it.FileName}"; });

                    // Each output gets a fresh GUID name, so parallel workers and repeated runs
                    // never overwrite one another's files.
                    string outPath = Path.Combine(_tempDir, Guid.NewGuid().ToString("N") + ext);
                    string src = it.FilePath;
                    var itemSw = System.Diagnostics.Stopwatch.StartNew();
                    try
                    {
                        // The compression itself runs on the thread pool via Task.Run.
                        var r = await Task.Run(() => MediaCore.CompressImage(
                            src, outPath, fmt, colors, q, dither, budget, cjpeg));

                        if (!r.Ok)
                        {
                            // A failure without a message still gets a readable status, so the
                            // final summary has something to show.
                            string msg = string.IsNullOrEmpty(r.Message) ? "压缩失败" : r.Message;
                            await Dispatcher.InvokeAsync(() => it.Status = msg);
                            LogFailure(src, fmt, msg);
                        }
                        else
                        {
                            // Decoded on the worker side, which works because Decode freezes the
                            // bitmap; if the output cannot be read, the source thumbnail is shown
                            // instead.
                            var preview = Decode(outPath) ?? it.Thumbnail;
                            // Clamped to at least 1 byte so an empty source file cannot divide by
                            // zero in the ratio.
                            long orig = Math.Max(1L, it.OriginalBytes);
                            await Dispatcher.InvokeAsync(() =>
                            {
                                it.OutputPath = outPath;
                                it.OutBytes = r.Bytes;
                                // Example: 200 KB shrinking to 50 KB gives ratio 0.25 and shows ↓
                                // 75%; growing to 218 KB gives 1.09 and shows ↑ 9%.
                                double ratio = (double)r.Bytes / orig;
                                it.RatioText = ratio < 1
                                    ? $"↓ {Math.Round((1 - ratio) * 100)}%　{FmtSize(r.Bytes)}"
                                    // 1.09 这类数字非常容易让「没压缩」和「被放大」被混淆。
                                    : $"↑ {Math.Round((ratio - 1) * 100)}%　{FmtSize(r.Bytes)}";
                                // PSNR and palette count are appended only when they are positive.
                                it.DetailText = FmtSize(orig) + " → " + FmtSize(r.Bytes)
                                    + (r.Psnr > 0 ? $" · {r.Psnr:F1} dB" : "")
                                    + (r.Palette > 0 ? $" · {r.Palette} 色" : "");
                                it.Preview = preview;
                            });
                            Interlocked.Increment(ref ok);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception in one item is reported on that item and does not stop the
                        // others; the log gets the full exception text.
                        string msg = ex.Message;
                        await Dispatcher.InvokeAsync(() => it.Status = msg);
                        LogFailure(src, fmt, ex.ToString());
                    }

                    // 喂模型:实测的是 wall/并行度,和 ETA 算式里的除法对齐。
                    // 低于 0.3 秒的一张不计入,免得把估时拉歪。
                    double secs = itemSw.Elapsed.TotalSeconds / Math.Max(1, _par);
                    // Example: 1.2 s of item time with _par 4 gives 0.3 s, which is not fed in
                    // because the test is strictly greater than 0.3. The estimate paired with it
                    // is looked up by start order, clamped to the last entry.
                    if (secs > 0.3) EtaModel.Observe(fmt switch { 1 => "jpeg", 2 => "webp", _ => "png" }, _est[Math.Min(seq - 1, _est.Count - 1)], secs);
                    // Counts the item as done for the ETA whether it succeeded or failed.
                    Interlocked.Increment(ref _cursor);
                });
                StopEta();

                DownloadBtn.IsEnabled = ok > 0;
                // Makes the preview list re-render its items once the run has finished.
                PreviewList.Items.Refresh();
                bool has = ok > 0;
                EmptyPreview.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
                PreviewScroll.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
                SummaryText.Text = $"成功压缩 {ok} / {_items.Count} 张";
                // Any item left with a non-empty Status counts as failed; the first such message
                // in list order is added to the status line.
                if (ok == _items.Count)
                {
                    StatusText.Text = $"完成，共 {ok} 张";
                }
                else
                {
                    // 把第一条失败原因带到状态栏
                    string msg = _items.FirstOrDefault(x => !string.IsNullOrEmpty(x.Status))?.Status ?? "";
                    StatusText.Text = $"完成 {ok} 张，{_items.Count - ok} 张失败" + (msg.Length > 0 ? "：" + msg : "");
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = "压缩出错：" + ex.Message;
                // Failures outside the per-item handler, such as creating the temp folder, end the
                // run here and are written to the crash log.
                CrashLog.Write(ex, "ImageCompress.OnStart");
            }
            finally
            {
                // Runs on every exit path; resetStatus is false so the result or error message
                // stays visible.
                _running = false;
                StopEta();
                BusyBar.Visibility = Visibility.Collapsed;
                // Returns the bar to its indeterminate starting state for the next run.
                BusyBar.IsIndeterminate = true;
                BusyBar.Value = 0;
                SyncEnabled(resetStatus: false);
            }
        }

        // ── ETA ───────────────────────────────────────────────────────

        private void StartEta()
        {
            // The timer is created once and reused across runs; removing the handler before adding
            // it keeps exactly one subscription however often StartEta runs.
            _eta ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _eta.Tick -= OnEtaTick;
            _eta.Tick += OnEtaTick;
            EtaText.Visibility = Visibility.Visible;
            _eta.Start();
            // Ticks once immediately so the ETA appears without waiting the first 500 ms.
            OnEtaTick(this, EventArgs.Empty);
        }

        private void StopEta()
        {
            _eta?.Stop();
            if (EtaText != null) EtaText.Visibility = Visibility.Collapsed;
        }

        private void OnEtaTick(object? sender, EventArgs e)
        {
            // Does nothing once the run flag is cleared, so a late tick cannot overwrite the final
            // state.
            if (!_running || _est.Count == 0) return;
            // Clamped because workers write _cursor, and the value must stay a valid start index
            // into _est.
            int done = Math.Clamp(_cursor, 0, _est.Count);
            double left = 0;
            // Remaining work is the sum of the estimates from index done onward; for example,
            // estimates of 2, 4 and 6 s with one item done leave 10 s, which _par 2 turns into 5 s
            // of wall time.
            for (int i = done; i < _est.Count; i++) left += _est[i];
            // 只按真正的并行度摊。
            double wall = left / Math.Max(1, _par);
            string g = done > 0 ? $"　已完成 {done}/{_est.Count}" : "";
            EtaText.Text = $"已用 {EtaModel.Clock(_sw.Elapsed.TotalSeconds)} · 大约还要 {EtaModel.Human(wall)}" + g;
            // With a single item the bar stays indeterminate.
            if (_est.Count > 1)
            {
                BusyBar.IsIndeterminate = false;
                // Example: 3 of 12 items done sets the bar to 25.
                BusyBar.Value = Math.Clamp((double)done / _est.Count * 100, 0, 100);
            }
        }

        /// <summary>
        /// 每一次失败都追加一行诊断,不截断。
        /// 写日志自身的任何异常都不能反过来影响压缩。
        /// </summary>
        private static void LogFailure(string src, int fmt, string message)
        {
            try
            {
                // The log lives in a folder under the user's local application data, created on
                // demand.
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "JallaVo");
                Directory.CreateDirectory(dir);
                // Line breaks inside the message are flattened, so each failure is one header line
                // plus one indented line.
                string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] fmt={fmt} cjpeg={Cjpeg.Path ?? "无"} " +
                              $"src={src}\r\n    {message.Replace("\r\n", " ").Replace("\n", " ")}\r\n";
                lock (_logLock)
                {
                    // Append only and never truncated; the lock keeps concurrent workers from
                    // interleaving their writes.
                    File.AppendAllText(Path.Combine(dir, "media-error.log"), line);
                }
            }
            catch { }
        }

        // ── 保存 ──────────────────────────────────────────────────────

        private void OnDownload(object sender, RoutedEventArgs e)
        {
            // Only items whose temp output still exists on disk are saved; items that failed or
            // were reset are skipped.
            var done = _items.Where(x => x.OutputPath != null && File.Exists(x.OutputPath)).ToList();
            if (done.Count == 0) return;

            if (done.Count == 1)
            {
                var it = done[0];
                string? target = ExportTarget.SinglePath(it.FilePath, it.FileName, Ext,
                    "保存压缩结果", FilterFor(Ext));
                // A null target means the user cancelled the save dialog.
                if (target == null) return;
                try
                {
                    // Copied rather than moved, so the temp output stays available for another
                    // download.
                    File.Copy(it.OutputPath!, target, overwrite: true);
                    SummaryText.Text = "已保存 1 张";
                }
                catch (Exception ex)
                {
                    StatusText.Text = "保存失败：" + ex.Message;
                }
                return;
            }

            // 多张按各自来源目录分发,重名取不冲突的文件名
            var targets = ExportTarget.BatchDirectories(done.Select(x => x.FilePath).ToList(), "选择保存压缩结果的文件夹");
            // targets pairs with done by index, one directory per item; null means the user
            // cancelled.
            if (targets == null) return;
            int saved = 0;
            for (int i = 0; i < done.Count; i++)
            {
                var it = done[i];
                string name = ExportTarget.BuildFileName(it.FileName, Ext);
                // The name comes from the source name and the output extension and then passes
                // through UniqueFilePath to avoid clashes in the target folder.
                string dest = ExportTarget.UniqueFilePath(targets[i], name);
                // Copy failures are swallowed per file; only successful copies count towards the
                // summary.
                try { File.Copy(it.OutputPath!, dest, overwrite: true); saved++; } catch { }
            }
            SummaryText.Text = $"已保存 {saved} 张";
        }

        /// <summary>
        /// Maps the output extension to a save-dialog filter; an unknown extension falls back to
        /// PNG, as Ext does.
        /// </summary>
        private static string FilterFor(string ext) => ext switch
        {
            ".jpg" => "JPEG 图片|*.jpg|所有文件|*.*",
            ".webp" => "WebP 图片|*.webp|所有文件|*.*",
            _ => "PNG 图片|*.png|所有文件|*.*",
        };

        // ── 辅助方法 ──────────────────────────────────────────────────

        /// <summary>
        /// BitmapCacheOption.OnLoad + 立即 Freeze + 释放文件句柄，
        /// 加载后不再占用源文件。
        /// </summary>
        private static BitmapSource? Decode(string path)
        {
            // Any IO or decode failure returns null, which callers treat as "skip this file" or
            // "use the fallback image".
            try
            {
                // The stream is disposed when the method returns; OnLoad makes EndInit read all
                // the pixels first, so the bitmap stays valid afterwards.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = fs;
                bitmap.EndInit();
                // Frozen so that a bitmap decoded on a worker thread, as in OnStart, can be used
                // by the UI thread.
                bitmap.Freeze();
                return bitmap;
            }
            catch { return null; }
        }

        private static string FmtSize(long bytes)
        {
            // Zero or negative sizes are shown as 0 B.
            if (bytes <= 0) return "0 B";
            double d = bytes;
            string[] units = { "B", "KB", "MB", "GB" };
            int i = 0;
            // Divides by 1024 until the value drops below 1024 or reaches GB; for example,
            // 1,572,864 bytes shows as 1.5 MB, and 2048 GB stays at 2048.0 GB.
            while (d >= 1024 && i < units.Length - 1) { d /= 1024; i++; }
            return $"{d:F1} {units[i]}";
        }

        /// <summary>空状态提示只反映列表当前数量。</summary>
        private void UpdateEmpty() => FilesEmpty.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>快照入口：载入指定图片并压缩。</summary>
        internal void PrepareForSnapshot(string path)
        {
            // AddFiles may reject the path because it is missing, unsupported or undecodable, in
            // which case an empty list ends the method here.
            AddFiles(new[] { path });
            if (_items.Count == 0) return;
            // 忙碌态快照走正式「开始压缩」路径
            if (SnapshotFlags.Busy) { OnStart(StartBtn, new RoutedEventArgs()); return; }
            // Otherwise the first item is compressed synchronously on the UI thread with the
            // current settings, and the same result fields as in OnStart are filled in directly.
            var item = _items[0];
            Directory.CreateDirectory(_tempDir);
            string outPath = Path.Combine(_tempDir, Guid.NewGuid().ToString("N") + Ext);
            try
            {
                var r = MediaCore.CompressImage(item.FilePath, outPath, Format, EffectiveColors, WebpQuality,
                    Dither, BudgetPct, Cjpeg.Path);
                // A failed compression leaves the item and the UI unchanged.
                if (!r.Ok) return;
                item.OutputPath = outPath; item.OutBytes = r.Bytes;
                long orig = Math.Max(1L, item.OriginalBytes);
                double ratio = (double)r.Bytes / orig;
                item.RatioText = ratio < 1 ? $"↓ {Math.Round((1 - ratio) * 100)}%　{FmtSize(r.Bytes)}" : $"↑ {Math.Round((ratio - 1) * 100)}%　{FmtSize(r.Bytes)}";
                item.DetailText = FmtSize(item.OriginalBytes) + " → " + FmtSize(r.Bytes) + (r.Psnr > 0 ? $" · {r.Psnr:F1} dB" : "") + (r.Palette > 0 ? $" · {r.Palette} 色" : "");
                item.Preview = Decode(outPath) ?? item.Thumbnail;
                DownloadBtn.IsEnabled = true;
                EmptyPreview.Visibility = Visibility.Collapsed; PreviewScroll.Visibility = Visibility.Visible;
                SummaryText.Text = "成功压缩 1 / 1 张"; StatusText.Text = "完成，共 1 张";
                // UpdateLayout makes layout finish before the method returns.
                PreviewList.Items.Refresh(); UpdateLayout();
            }
            catch (Exception ex) { StatusText.Text = ex.Message; }
        }

        private void SyncEnabled(bool resetStatus = true)
        {
            // Start is enabled only when there are items and no run is in progress; the status
            // text is rewritten only when resetStatus is true.
            StartBtn.IsEnabled = _items.Count > 0 && !_running;
            if (!resetStatus) return;
            if (_items.Count > 0) StatusText.Text = "点击「开始压缩」";
            else StatusText.Text = Cjpeg.Available ? "请先选择图片" : "提示：" + Cjpeg.MissingHint;
        }

        /// <summary>条件一变（换格式、增删文件）上一轮的结果就不再代表当前设置。</summary>
        private void ResetResults()
        {
            // Clears every item's output fields, Status included, so the next run's failure count
            // starts from nothing.
            foreach (var it in _items)
            {
                it.OutputPath = null; it.OutBytes = 0;
                it.RatioText = ""; it.DetailText = ""; it.Preview = null; it.Status = "";
            }
            DownloadBtn.IsEnabled = false;
            EmptyPreview.Visibility = Visibility.Visible;
            PreviewScroll.Visibility = Visibility.Collapsed;
            PreviewList.Items.Refresh();
            SummaryText.Text = "就绪";
        }
    }
}
