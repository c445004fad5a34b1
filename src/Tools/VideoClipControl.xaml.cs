/*
 * Loads one video, chosen by drag and drop, the file dialog or the remembered last choice, and
 * cuts out a range given either in seconds or in frame numbers. Loading reads the video's
 * duration, frame rate, frame count and whether it has audio into fields. CurrentClip reads those
 * fields and resolves the range on every mode or text change, for RefreshRange's preview and again
 * in OnCut. OnCut asks for a folder and runs VideoClip.Cut on a background task with progress. The
 * _busy flag stops new loads and cuts while a cut runs.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using JallaVo.Controls;
using JallaVo.Core;

namespace JallaVo.Tools
{
    /// <summary>
    /// 视频截取：按时间（秒）或帧号选出区间，截成一段新视频。
    /// </summary>
    public partial class VideoClipControl : UserControl
    {
        /// <summary>
        /// Null means no video is loaded; CurrentClip then refuses to resolve a range and OnCut
        /// returns at once.
        /// </summary>
        private string? _videoPath;
        /// <summary>
        /// Parsed from the info rows; a value that cannot be read becomes 0, and LoadAsync then
        /// disables cutting.
        /// </summary>
        private double _duration, _fps;
        private int _totalFrames;
        private bool _hasAudio;
        /// <summary>
        /// Set only while OnCut runs; LoadAsync and OnCut both return immediately while it is true.
        /// </summary>
        private bool _busy;
        private VideoClip.Clip? _lastClip;
        /// <summary>
        /// File name stem that RustApi.ClipFileName turns into the output name.
        /// </summary>
        private string _stem = "";

        public VideoClipControl()
        {
            InitializeComponent();
            BackdropSetting.Attach(BackdropCtl, this);
            SelectionRestore.Attach(this, () => _videoPath != null, RestoreLastSelection);
        }

        /// <summary>进入页面时把上次选的视频还原成当前文件。</summary>
        private void RestoreLastSelection()
        {
            var p = LastSelection.GetVideo();
            // The task is not awaited; LoadAsync catches its own exceptions and shows them in
            // StatusText.
            if (p != null) _ = LoadAsync(p);
        }

        private void OnDragOver(object sender, DragEventArgs e)
        {
            // Copy is offered only when at least one dropped path is a video; otherwise the drop
            // is refused.
            e.Effects = (e.Data.GetData(DataFormats.FileDrop) is string[] paths
                         && paths.Any(VideoInfoCore.IsVideo))
                ? DragDropEffects.Copy
                : DragDropEffects.None;
            e.Handled = true;
        }

        private void OnDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
            {
                // Only the first video among the dropped paths is loaded; the rest are ignored.
                var p = paths.FirstOrDefault(VideoInfoCore.IsVideo);
                if (p != null) _ = LoadAsync(p);
            }
            e.Handled = true;
        }

        private void OnPickFile(object sender, RoutedEventArgs e)
        {
            // The second filter entry lets any file be picked, not only the listed video
            // extensions.
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "选择视频",
                Filter = "视频文件|*.mp4;*.mov;*.m4v;*.m4a;*.3gp;*.webm;*.mkv;*.avi;*.flv;*.wmv;*.ts;*.ogv" +
                         "|所有文件|*.*",
            };
            if (dlg.ShowDialog() == true) _ = LoadAsync(dlg.FileName);
        }

        private void OnClearFile(object sender, RoutedEventArgs e)
        {
            // Clearing the path alone is enough to make CurrentClip and OnCut refuse; the numeric
            // fields keep their old values until the next load overwrites them.
            _videoPath = null;
            FileRow.Visibility = Visibility.Collapsed;
            CutBtn.IsEnabled = false;
            StatusText.Text = "先选一个视频";
            PreviewImage.Source = null;
            PreviewImage.Visibility = Visibility.Collapsed;
            PreviewEmpty.Visibility = Visibility.Visible;
            SrcText.Text = StartText.Text = EndText.Text = FramesText.Text = DurationText.Text
                = OutText.Text = "—";
        }

        private async Task LoadAsync(string path)
        {
            // OnCut's background lambdas read _videoPath from the field, so switching videos
            // mid-cut is refused.
            if (_busy) return;
            try
            {
                StatusText.Text = "正在读取视频信息…";
                // Info and cover are read off the UI thread, and the fields are assigned only
                // after both succeed, so a failure here leaves the previous video's fields
                // untouched.
                var rows = await Task.Run(() => VideoInfoCore.Read(path));
                var cover = await Task.Run(() => VideoInfoCore.GrabCover(path));

                _videoPath = path;
                _stem = RustApi.Stem(Path.GetFileName(path));
                LastSelection.SetVideo(path);
                // Keys must match the labels VideoInfoCore.Read produces; a missing key makes
                // NumberOf return 0.
                _duration = NumberOf(rows, "时长(秒)");
                _fps = NumberOf(rows, "帧率");
                _totalFrames = (int)NumberOf(rows, "总帧数");
                _hasAudio = HasKey(rows, "音频编码");

                FileNameText.Text = Path.GetFileName(path);
                FileMetaText.Text = $"{ValueOf(rows, "文件大小")} · {ValueOf(rows, "时长(秒)")} · " +
                                    $"{_fps:0.###} fps · 共 {_totalFrames} 帧" +
                                    (_hasAudio ? "" : " · 无音轨");
                FileRow.Visibility = Visibility.Visible;
                SrcText.Text = Path.GetFileName(path);
                StartTimeBox.Text = "0";
                // Defaults select the whole video: 0 to the duration in seconds, or frame 1 to the
                // last frame, so frame numbers are 1-based.
                EndTimeBox.Text = _duration.ToString("0.###", CultureInfo.InvariantCulture);
                StartFrameBox.Text = "1";
                EndFrameBox.Text = _totalFrames.ToString();
                ShowCover(cover);

                // A zero in any of the three values, whether missing or unparsable, disables the
                // cut button.
                var canCut = _duration > 0 && _fps > 0 && _totalFrames > 0;
                CutBtn.IsEnabled = canCut;
                StatusText.Text = canCut ? "调好区间后点「截取视频」" : "这个视频读不到时长/帧率，无法剪辑";
                RefreshRange();
            }
            catch (Exception ex)
            {
                // The previous _videoPath and numbers stay set even though the file row is hidden
                // and cutting is disabled.
                StatusText.Text = ex.Message;
                CutBtn.IsEnabled = false;
                FileRow.Visibility = Visibility.Collapsed;
            }
        }

        private static string ValueOf(List<(string key, string value)> rows, string key)
        {
            // Returns the first matching row's value, or "" when the key is absent.
            foreach (var r in rows) if (r.key == key) return r.value;
            return "";
        }

        private static bool HasKey(List<(string key, string value)> rows, string key)
            => rows.Any(r => r.key == key);

        /// <summary>从"0.123 MB (129,024 字节)"这类格式里拿出数字；拿不到返回 0。</summary>
        private static double NumberOf(List<(string key, string value)> rows, string key)
        {
            var v = ValueOf(rows, key);
            // Invariant culture makes the dot the decimal separator whatever the system locale; ""
            // splits to a single empty piece, which fails to parse and gives 0.
            return double.TryParse(v.Split(' ')[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
                ? n : 0;
        }

        private void ShowCover(byte[]? cover)
        {
            if (cover == null)
            {
                PreviewImage.Source = null;
                PreviewImage.Visibility = Visibility.Collapsed;
                PreviewEmpty.Visibility = Visibility.Visible;
                PreviewEmpty.Text = "未能抽取画面，仍可截取";
                return;
            }
            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad decodes the whole image during EndInit, so the stream is not read later;
            // Freeze makes the bitmap immutable and usable from other threads.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = new MemoryStream(cover);
            img.EndInit();
            img.Freeze();
            PreviewImage.Source = img;
            PreviewImage.Visibility = Visibility.Visible;
            PreviewEmpty.Visibility = Visibility.Collapsed;
        }

        private void OnModeChanged(object sender, RoutedEventArgs e)
        {
            if (TimePanel == null) return; // 构造期触发
            var time = ModeTimeRadio.IsChecked == true;

            TimePanel.Visibility = time ? Visibility.Visible : Visibility.Collapsed;
            FramePanel.Visibility = time ? Visibility.Collapsed : Visibility.Visible;
            RefreshRange();
        }

        private void OnRangeInputChanged(object sender, TextChangedEventArgs e) => RefreshRange();

        /// <summary>按当前模式取出起止；无法解析的一项用默认值。</summary>
        private VideoClip.Clip? CurrentClip(out string? error)
        {
            error = null;
            // A non-positive frame rate counts as "no video", which also covers a file whose frame
            // rate could not be read.
            if (_videoPath == null || _fps <= 0) { error = "先选一个视频"; return null; }

            var byTime = ModeTimeRadio.IsChecked == true;
            double a, b;
            if (byTime)
            {
                a = ParseOr(StartTimeBox.Text, 0);
                b = ParseOr(EndTimeBox.Text, 0);
            }
            else
            {
                // In frame mode an unparsable box falls back to frame 1; in time mode it falls
                // back to second 0.
                a = ParseOr(StartFrameBox.Text, 1);
                b = ParseOr(EndFrameBox.Text, 1);
            }
            // Resolve gets mode 0 for seconds or 1 for frames, together with the video's limits,
            // and returns null with a message when the range cannot be used.
            return VideoClip.Resolve(byTime ? 0 : 1, a, b, _duration, _fps, _totalFrames, out error);
        }

        private static double ParseOr(string text, double fallback)
            => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;

        private void RefreshRange()
        {
            if (StartText == null) return; // 构造期触发
            var clip = CurrentClip(out var error);
            _lastClip = clip;
            if (clip == null)
            {
                // The fallback text covers a null result that comes without an error message.
                RangeHint.Text = error ?? "区间不可用";
                StartText.Text = EndText.Text = FramesText.Text = DurationText.Text = OutText.Text = "—";
                return;
            }
            RangeHint.Text = "越界会自动夹回可用范围";
            StartText.Text = $"{clip.Start:0.###} s · 第 {clip.StartFrame} 帧";
            EndText.Text = $"{clip.End:0.###} s · 第 {clip.EndFrame} 帧";
            FramesText.Text = $"{clip.Frames} 帧";
            DurationText.Text = $"{clip.Seconds:0.###} s";
            // Only the base name is shown here; OnCut may number it through UniqueFilePath, so the
            // written file name can differ.
            OutText.Text = RustApi.ClipFileName(_stem);
        }

        private async void OnCut(object sender, RoutedEventArgs e)
        {
            if (_busy || _videoPath == null) return;
            // The range is resolved again from the boxes at click time instead of being taken from
            // _lastClip.
            var clip = CurrentClip(out var error);
            if (clip == null) { StatusText.Text = error ?? "区间不可用"; return; }

            var dirs = ExportTarget.BatchDirectories(new[] { _videoPath }, "选择剪辑结果的保存目录");
            // Without a folder nothing starts and no state changes.
            if (dirs == null || dirs.Length == 0) return;
            var dir = dirs[0];
            Directory.CreateDirectory(dir);
            // 同名文件不加序号会把上一段悄悄覆盖掉
            var outPath = ExportTarget.UniqueFilePath(dir, RustApi.ClipFileName(_stem));

            _busy = true;
            CutBtn.IsEnabled = false;
            CutProgress.Visibility = Visibility.Visible;
            CutProgress.Value = 0;
            StatusText.Text = "正在截取…";
            try
            {
                // 先把预览换成区间起点那一帧
                var cover = await Task.Run(() => VideoInfoCore.GrabCoverAt(_videoPath, clip.Start));
                if (cover != null) ShowCover(cover);

                // A Progress created on the UI thread posts each report back to that thread, so
                // the background Cut can move the progress bar.
                IProgress<double> progress = new Progress<double>(p => CutProgress.Value = p);
                await Task.Run(() => VideoClip.Cut(_videoPath, clip, _hasAudio, outPath, p => progress.Report(p)));
                // Size is shown in MB as bytes / 1048576; for example, 5242880 bytes shows as 5
                // MB.
                var size = new FileInfo(outPath).Length;
                StatusText.Text = $"已截取 {clip.Frames} 帧（{clip.Seconds:0.###}s）→ {Path.GetFileName(outPath)} · {size / 1048576d:0.##} MB";
                CutProgress.Value = 1;
            }
            catch (Exception ex) { StatusText.Text = ex.Message; }
            finally { _busy = false; CutBtn.IsEnabled = true; }
        }

        /// <summary>截图自检入口。传入视频就用它，否则用同目录下的第一个视频。</summary>
        internal void PrepareForSnapshot(string samplePath)
        {
            // A non-video path is replaced by the first video in its folder, sorted by name
            // ignoring case; a path with no folder, or with a missing folder, yields null and
            // nothing is loaded.
            var video = VideoInfoCore.IsVideo(samplePath)
                ? samplePath
                : Path.GetDirectoryName(samplePath) is { Length: > 0 } d && Directory.Exists(d)
                    ? Directory.GetFiles(d).Where(VideoInfoCore.IsVideo).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).FirstOrDefault()
                    : null;
            if (video == null) return;

            // 与 LoadAsync 同一条路径，只是同步执行，也不记入上次选择
            var rows = VideoInfoCore.Read(video);
            _videoPath = video;
            _stem = RustApi.Stem(Path.GetFileName(video));
            _duration = NumberOf(rows, "时长(秒)");
            _fps = NumberOf(rows, "帧率");
            _totalFrames = (int)NumberOf(rows, "总帧数");
            _hasAudio = HasKey(rows, "音频编码");

            FileNameText.Text = Path.GetFileName(video);
            FileMetaText.Text = $"{ValueOf(rows, "文件大小")} · {ValueOf(rows, "时长(秒)")} · " +
                                $"{_fps:0.###} fps · 共 {_totalFrames} 帧" +
                                (_hasAudio ? "" : " · 无音轨");
            FileRow.Visibility = Visibility.Visible;
            SrcText.Text = Path.GetFileName(video);
            StartTimeBox.Text = "0";
            // The default range is the first second; for example, a 30 s clip at 29.97 fps gets 0
            // to 1 s and frames 1 to 30 (29.97 rounds to 30). A shorter video is capped at its
            // duration and frame count.
            EndTimeBox.Text = Math.Min(1, _duration).ToString("0.###", CultureInfo.InvariantCulture);
            StartFrameBox.Text = "1";
            EndFrameBox.Text = Math.Min(_totalFrames, Math.Max(1, (int)Math.Round(_fps))).ToString();
            // Enabled without the duration, fps and frame-count checks that LoadAsync applies.
            CutBtn.IsEnabled = true;
            ShowCover(VideoInfoCore.GrabCover(video));
            RefreshRange();
            StatusText.Text = "调好区间后点「截取视频」";
        }
    }
}
