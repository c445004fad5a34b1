/*
 * Runs a WPF player for image sequences, which come from a file dialog, a drag-and-drop, or the
 * folder chosen last time. It previews frames on a timer, reports gaps in the frame numbering, and
 * lets the user insert or delete frames from a thumbnail context menu, with undo, redo and
 * renumbered saving. `_frames` holds the whole sequence and `_index` is a position in it. `_stats`
 * comes from the frame numbers, and the display, thumbnail and info updates do nothing while it is
 * null. Every edit pauses, pushes a history snapshot, changes `_frames`, moves `_index`, clears
 * the position-keyed bitmap cache and then calls `RefreshAll`.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using SkiaSharp;
using JallaVo.Controls;
using JallaVo.Core;

namespace JallaVo.Tools
{
    /// <summary>
    /// 序列帧播放器 — 上传序列帧图片、播放预览、缺帧检查、右键增删帧、撤销反撤销、保存（UI）。
    /// </summary>
    public partial class FramePlayerControl : UserControl
    {
        /// <summary>
        /// Compared against the lower-cased extension, so ".PNG" also matches; used when scanning a
        /// folder and when filtering dropped files, while the file dialogs use their own filter
        /// string.
        /// </summary>
        private static readonly string[] _exts = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".tif", ".tiff" };

        /// <summary>
        /// The working sequence in display order; `_index`, `_menuIndex`, `ThumbVm.Index` and the
        /// cache keys are all positions in this list.
        /// </summary>
        private readonly List<FramePlay.Frame> _frames = new();
        /// <summary>
        /// Decoded preview bitmaps keyed by frame position, so every load, insert, delete or
        /// snapshot restore clears it before anything is displayed.
        /// </summary>
        private readonly FrameCache _cache = new();
        /// <summary>
        /// Numbering analysis of the current frames; null when nothing is loaded or the analysis
        /// threw.
        /// </summary>
        private RustApi.FrameStats? _stats;

        // 播放状态
        private int _index;
        /// <summary>
        /// True between Play and Pause; OnTick ignores ticks while it is false.
        /// </summary>
        private bool _playing;
        /// <summary>
        /// Kept within 1..120 when typed into the box; the slider only mirrors values up to 60.
        /// </summary>
        private int _fps = 24;
        /// <summary>
        /// Frames advanced per step, never below 1 when typed.
        /// </summary>
        private int _step = 1;
        /// <summary>
        /// Mirrors LoopSwitch and is passed to NextFrame on each frame change.
        /// </summary>
        private bool _loop = true;

        // 撤销/反撤销快照
        private readonly List<Snapshot> _undo = new();
        /// <summary>
        /// Redo stack; any new edit empties it through PushHistory.
        /// </summary>
        private readonly List<Snapshot> _redo = new();
        /// <summary>
        /// When the undo list grows past this count, its oldest entry is dropped.
        /// </summary>
        private const int HistoryLimit = 100;

        // 右键菜单对应的帧下标
        private int _menuIndex = -1;

        // 播放定时器（8ms 轮询泵）
        private DispatcherTimer? _timer;
        /// <summary>
        /// UTC time of the last frame change; OnTick waits until a full frame interval has passed
        /// since it.
        /// </summary>
        private DateTime _lastTick;

        // 缩略图条自动滚动（合并高频滚动请求）
        private bool _scrollPending;

        // XAML 里滑块/输入框的事件可能比控件加载早触发
        private bool _uiReady;
        /// <summary>
        /// Set while one FPS input writes to the other, so the change event that write raises
        /// returns early instead of writing back.
        /// </summary>
        private bool _syncing;

        // 缩略图条最多展示的帧数（再多也卡，隐藏即可）
        private const int ThumbStripMax = 300;

        /// <summary>
        /// True while the progress track holds mouse capture from OnTrackDown.
        /// </summary>
        private bool _dragging;

        public FramePlayerControl()
        {
            InitializeComponent();
            // Set only after InitializeComponent, so slider and text events raised while the XAML
            // loads are ignored.
            _uiReady = true;
            UpdateFpsLabel();
            UpdateStepLabel();
            UpdateControls();
            BackdropSetting.Attach(BackdropCtl, this);
            // Tunnelling key handler, so Ctrl+Z/Y reach this control before child elements.
            PreviewKeyDown += OnPreviewKeyDown;
            // Passes a check for loaded frames and a callback that reloads the last selected
            // folder.
            SelectionRestore.Attach(this,
                hasContent: () => _frames.Count > 0,
                restore: RestoreLastSelection);
        }

        /// <summary>还原上次选择的文件夹中的序列帧。</summary>
        private void RestoreLastSelection()
        {
            // A null folder means nothing was remembered, and the current state is left alone.
            var folder = LastSelection.GetFolder();
            if (folder == null) return;
            // Takes only the folder's top-level files with a known extension, sorted by full path
            // without regard to case.
            var paths = Directory.GetFiles(folder)
                .Where(p => _exts.Contains(Path.GetExtension(p).ToLowerInvariant()))
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // An empty folder leaves the current sequence untouched.
            if (paths.Length > 0) LoadFiles(paths);
        }

        /// <summary>
        /// Falls back to 5 digits when no analysis exists.
        /// </summary>
        private int PadWidth => _stats?.PadWidth ?? 5;

        // ==================== 加载 / 清空 ====================

        private void OnPick(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "选择序列帧图片（可多选）",
                Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.tif;*.tiff|所有文件|*.*",
                Multiselect = true
            };
            // Cancelling or choosing nothing leaves the current sequence in place.
            if (dlg.ShowDialog() != true || dlg.FileNames.Length == 0) return;
            LoadFiles(dlg.FileNames);
        }

        private void OnDragOver(object sender, System.Windows.DragEventArgs e)
        {
            // Only file drops show the copy cursor; Handled keeps the default drag behaviour from
            // replacing this effect.
            e.Effects = e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)
                ? System.Windows.DragDropEffects.Copy
                : System.Windows.DragDropEffects.None;
            e.Handled = true;
        }

        private void OnDrop(object sender, System.Windows.DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)) return;
            // Drops whose data is not a string array are ignored.
            if (e.Data.GetData(System.Windows.DataFormats.FileDrop) is not string[] paths) return;

            // Directories, missing paths and unsupported extensions are dropped; if nothing
            // remains, the current sequence stays.
            var files = paths
                .Where(p => File.Exists(p) && _exts.Contains(Path.GetExtension(p).ToLowerInvariant()))
                .ToArray();
            if (files.Length > 0) LoadFiles(files);
        }

        /// <summary>
        /// Discards the previous frames, cache, stats and both history stacks before building, so a
        /// load can never be undone. On a build error only the status text reports it.
        /// </summary>
        internal void LoadFiles(IReadOnlyList<string> paths)
        {
            Pause();
            _frames.Clear();
            _cache.Clear();
            _stats = null;
            _index = 0;
            _undo.Clear();
            _redo.Clear();

            try
            {
                // Only the frame list from Build is used; its second result is discarded.
                var (frames, _) = FramePlay.Build(paths);
                _frames.AddRange(frames);
            }
            catch (InvalidOperationException ex)
            {
                // An InvalidOperationException message is shown unchanged; any other failure gets
                // a read-error prefix.
                StatusText.Text = ex.Message;
                return;
            }
            catch (Exception ex)
            {
                StatusText.Text = "读取序列失败：" + ex.Message;
                return;
            }

            // Build may return no frames, which switches the control to its empty layout.
            if (_frames.Count == 0)
            {
                ResetToEmpty();
                return;
            }

            EmptyState.Visibility = Visibility.Collapsed;
            PreviewHost.Visibility = Visibility.Visible;
            InfoPanel.Visibility = Visibility.Visible;

            // RefreshStats must run first, because the three calls after it return early while
            // `_stats` is null.
            RefreshStats();
            UpdateSequenceInfo();
            BuildThumbs();
            UpdateDisplay();

            // A null thumbnail counts as a decode failure in the status message.
            var bad = _frames.Count(f => f.Thumb == null);
            StatusText.Text = bad > 0
                ? $"已加载 {_frames.Count} 帧，其中 {bad} 张解码失败（缩略图为空）"
                : $"已加载 {_frames.Count} 帧";
            UpdateControls();
        }

        private void OnClear(object sender, RoutedEventArgs e)
        {
            // 清空到空状态不可撤销，直接丢弃撤销历史
            _undo.Clear();
            _redo.Clear();
            ResetToEmpty();
        }

        /// <summary>
        /// Leaves both history stacks alone; OnClear empties them, while deleting the last frame
        /// keeps them so Undo can bring the frames back.
        /// </summary>
        private void ResetToEmpty()
        {
            Pause();
            _frames.Clear();
            _cache.Clear();
            _stats = null;
            _index = 0;
            FrameImage.Source = null;
            PreviewHost.Visibility = Visibility.Collapsed;
            EmptyState.Visibility = Visibility.Visible;
            InfoPanel.Visibility = Visibility.Collapsed;
            GapBanner.Visibility = Visibility.Collapsed;
            ThumbList.ItemsSource = null;
            ThumbNote.Text = "";
            FrameLabel.Text = "";
            ProgressLeft.Text = "帧 1 / 1";
            ProgressRight.Text = "帧号 -";
            ProgressFill.Width = 0;
            ((TranslateTransform)ProgressKnob.RenderTransform).X = 0;
            StatusText.Text = "先上传序列帧图片";
            UpdateControls();
        }

        // ==================== 信息 / 缩略图 ====================

        private void RefreshStats()
        {
            // The analysis sees only the frame numbers, in current list order; any exception
            // leaves `_stats` null, which freezes the info panel, thumbnails and preview until the
            // next refresh.
            try { _stats = RustApi.AnalyzeFrames(_frames.Select(f => f.Number).ToList()); }
            catch { _stats = null; }
        }

        /// <summary>
        /// The recompute used after every edit, run in the same order as LoadFiles.
        /// </summary>
        private void RefreshAll()
        {
            RefreshStats();
            UpdateSequenceInfo();
            BuildThumbs();
            UpdateDisplay();
            UpdateControls();
        }

        private void UpdateSequenceInfo()
        {
            if (_stats == null) return;
            InfoTotal.Text = _frames.Count.ToString();
            // A negative minimum is shown as "no numbering" instead of a range.
            InfoRange.Text = _stats.Min < 0
                ? "无编号"
                : $"{FramePlay.PadNumber(_stats.Min, _stats.PadWidth)} ~ " +
                  $"{FramePlay.PadNumber(_stats.Max, _stats.PadWidth)}";

            var inserted = _frames.Count(f => f.IsInserted);
            // Manually inserted frames make the sequence non-continuous even when the numbering
            // has no gaps.
            var continuous = _stats.Gaps.Count == 0 && _stats.Unnumbered == 0 && inserted == 0;
            InfoContinuity.Text = continuous ? "连续 ✓" : "不连续 ✗";
            InfoContinuity.SetResourceReference(TextBlock.ForegroundProperty,
                continuous ? "SuccessBrush" : "WarningBrush");

            InfoDuration.Text = FramePlay.Duration(_frames.Count, _fps);

            // The gap, unnumbered and inserted notes are joined into one banner; the banner hides
            // when there are none.
            var notes = new List<string>();
            if (_stats.Gaps.Count > 0)
                notes.Add($"缺少帧号：{FramePlay.FormatGaps(_stats.Gaps, _stats.PadWidth)}（共 {_stats.Missing} 帧）");
            if (_stats.Unnumbered > 0)
                notes.Add($"{_stats.Unnumbered} 张文件名末尾无数字，已排在末尾");
            if (inserted > 0)
                notes.Add($"已手动添加 {inserted} 帧（保存时按顺序重新编号）");
            if (notes.Count > 0)
            {
                GapText.Text = string.Join("；", notes);
                GapBanner.Visibility = Visibility.Visible;
            }
            else
            {
                GapBanner.Visibility = Visibility.Collapsed;
            }
        }

        private void BuildThumbs()
        {
            if (_stats == null) return;
            // Above 300 frames the strip is hidden entirely. RefreshThumbHighlight and
            // ScrollThumbNow then find no list and do nothing.
            if (_frames.Count > ThumbStripMax)
            {
                ThumbList.ItemsSource = null;
                ThumbNote.Text = $"帧数过多（>{ThumbStripMax}），已隐藏缩略图";
                ThumbScroll.Visibility = Visibility.Collapsed;
                return;
            }
            ThumbScroll.Visibility = Visibility.Visible;
            ThumbNote.Text = $"{_frames.Count} 帧";

            // 缺帧分隔：在缺间隔的下一可用帧之前标记「缺X帧」
            var gapAt = new Dictionary<int, RustApi.FrameGap>();
            foreach (var g in _stats.Gaps)
            {
                for (int i = 0; i < _frames.Count; i++)
                    if (_frames[i].Number == g.To) { gapAt[g.To] = g; break; }
            }

            var items = new List<ThumbVm>(_frames.Count + _stats.Gaps.Count);
            // Counts numbered frames already emitted, so no gap marker can appear before the first
            // numbered frame.
            int realSeen = 0;
            for (int i = 0; i < _frames.Count; i++)
            {
                var f = _frames[i];
                if (f.Number >= 0 && realSeen > 0 && gapAt.TryGetValue(f.Number, out var g))
                    items.Add(new ThumbVm { Index = -1, GapText = $"缺\n{g.Missing}帧", GapVisibility = Visibility.Visible });
                if (f.Number >= 0) realSeen++;
                items.Add(new ThumbVm
                {
                    Index = i,
                    Thumb = f.Thumb,
                    Label = FramePlay.Label(f, PadWidth),
                    IsCurrent = i == _index
                });
            }
            ThumbList.ItemsSource = items;
        }

        private void OnThumbClick(object sender, MouseButtonEventArgs e)
        {
            // Negative tags, which gap markers carry, are ignored.
            if (sender is not FrameworkElement el || el.Tag is not int index || index < 0) return;
            Pause();
            SetIndex(index);
        }

        private void RefreshThumbHighlight()
        {
            if (ThumbList.ItemsSource is not List<ThumbVm> items) return;
            // The IsCurrent setter only notifies on a real change, so usually just the old and the
            // new current item repaint.
            foreach (var vm in items) vm.IsCurrent = vm.Index == _index;
        }

        private void OnThumbRightClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement el || el.Tag is not int index) return;
            if (index < 0 || index >= _frames.Count) return;
            // Stored because the menu commands run later and must know which thumbnail was
            // right-clicked.
            _menuIndex = index;
            var f = _frames[index];
            ThumbMenuTitle.Text = f.IsInserted
                ? "新增帧 · " + f.Name
                : "帧号 " + FramePlay.PadNumber(f.Number, PadWidth) + " · " + f.Name;
            ThumbMenu.IsOpen = true;
            // Handled so the right-click does not also reach the parent's own handling.
            e.Handled = true;
        }

        private void OnAddLeft(object sender, RoutedEventArgs e) => AddFramesAtMenu(left: true);
        private void OnAddRight(object sender, RoutedEventArgs e) => AddFramesAtMenu(left: false);

        /// <summary>
        /// The dialog and image reading happen before any state change, so cancelling or a read
        /// failure leaves no undo entry.
        /// </summary>
        private void AddFramesAtMenu(bool left)
        {
            ThumbMenu.IsOpen = false;
            var index = _menuIndex;
            if (index < 0 || index >= _frames.Count) return;
            var dlg = new OpenFileDialog
            {
                Title = left ? "选择要添加到左侧的帧（可多选）" : "选择要添加到右侧的帧（可多选）",
                Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.tif;*.tiff|所有文件|*.*",
                Multiselect = true
            };
            if (dlg.ShowDialog() != true || dlg.FileNames.Length == 0) return;

            List<FramePlay.Frame> inserted;
            try { inserted = FramePlay.BuildInserted(dlg.FileNames); }
            catch (Exception ex)
            {
                StatusText.Text = "读取图片失败：" + ex.Message;
                return;
            }
            if (inserted.Count == 0) return;

            Pause();
            PushHistory();
            // Left inserts before the clicked frame, right inserts after it.
            var insertAt = left ? index : index + 1;
            _frames.InsertRange(insertAt, inserted);
            // Keeps the same frame current. For example, with `_index` 4, inserting 3 frames at 2
            // moves it to 7, while inserting at 5 leaves it at 4.
            if (insertAt <= _index) _index += inserted.Count;
            _index = Math.Max(0, Math.Min(_frames.Count - 1, _index));
            // Cache keys are positions, and every position from insertAt onward has shifted.
            _cache.Clear();
            RefreshAll();
            StatusText.Text = $"已在{(left ? "左" : "右")}侧添加 {inserted.Count} 帧";
        }

        private void OnDeleteFrame(object sender, RoutedEventArgs e)
        {
            ThumbMenu.IsOpen = false;
            var index = _menuIndex;
            if (index < 0 || index >= _frames.Count) return;
            Pause();
            PushHistory();
            var wasInserted = _frames[index].IsInserted;
            // The name is read before removal; inserted frames are reported generically.
            var name = wasInserted ? "新增帧" : _frames[index].Name;
            _frames.RemoveAt(index);
            // Removing the only frame empties the control, but the snapshot already pushed lets
            // Undo restore it.
            if (_frames.Count == 0)
            {
                ResetToEmpty();
                StatusText.Text = "已删除全部序列帧";
                return;
            }
            // The current frame becomes the deleted slot, which now holds the following frame, or
            // the new last frame. For example, with 5 frames, deleting index 4 leaves `_index` 3.
            _index = Math.Min(index, _frames.Count - 1);
            _cache.Clear();
            RefreshAll();
            StatusText.Text = "已删除 " + name;
        }

        // ==================== 撤销 / 反撤销 ====================

        private Snapshot Capture() => new(_frames.ToList(), _index);

        private void PushHistory()
        {
            _undo.Add(Capture());
            if (_undo.Count > HistoryLimit) _undo.RemoveAt(0);
            // A new edit makes the redo branch unreachable, so it is discarded.
            _redo.Clear();
            UpdateControls();
        }

        private void ApplySnapshot(Snapshot s)
        {
            _frames.Clear();
            _frames.AddRange(s.Frames);
            // Clamps the stored index into the restored list; an empty snapshot yields 0.
            _index = Math.Max(0, Math.Min(s.Frames.Count - 1, s.Index));
            _cache.Clear();
            // Restoring an empty state takes the same path as clearing, which also refreshes the
            // buttons.
            if (_frames.Count == 0)
            {
                ResetToEmpty();
                return;
            }
            EmptyState.Visibility = Visibility.Collapsed;
            PreviewHost.Visibility = Visibility.Visible;
            InfoPanel.Visibility = Visibility.Visible;
            RefreshAll();
        }

        private void OnUndo(object sender, RoutedEventArgs e) => Undo();
        private void OnRedo(object sender, RoutedEventArgs e) => Redo();

        private void Undo()
        {
            if (_undo.Count == 0) return;
            Pause();
            // The current state goes onto the redo stack before restoring, so Redo can return to
            // it.
            _redo.Add(Capture());
            var snap = _undo[^1];
            _undo.RemoveAt(_undo.Count - 1);
            ApplySnapshot(snap);
            StatusText.Text = $"已撤销（可继续撤销 {_undo.Count} 步）";
        }

        private void Redo()
        {
            if (_redo.Count == 0) return;
            Pause();
            // Mirrors Undo: the current state goes back onto the undo stack before the redo
            // snapshot is applied.
            _undo.Add(Capture());
            var snap = _redo[^1];
            _redo.RemoveAt(_redo.Count - 1);
            ApplySnapshot(snap);
            StatusText.Text = $"已反撤销（可继续反撤销 {_redo.Count} 步）";
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // 输入框里的 Ctrl+Z/Y 仍走文本框自己的撤销
            if (e.OriginalSource is System.Windows.Controls.Primitives.TextBoxBase) return;
            // Only Ctrl combinations are handled: Ctrl+Z undoes, Ctrl+Shift+Z and Ctrl+Y redo.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;

            var shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            if (e.Key == Key.Z)
            {
                if (shift) Redo(); else Undo();
                e.Handled = true;
            }
            else if (e.Key == Key.Y)
            {
                Redo();
                e.Handled = true;
            }
        }

        // ==================== 保存 ====================

        private void OnSave(object sender, RoutedEventArgs e)
        {
            if (_frames.Count == 0) return;
            Pause();
            // Bases the suggested name on the first original frame, falling back to the first
            // frame when every frame was inserted manually.
            var (suggestName, suggestPad, rule) = FramePlay.NamingRule(
                (_frames.FirstOrDefault(f => !f.IsInserted) ?? _frames[0]).Name, _frames.Count);

            var namePrefix = Controls.FrameSaveDialog.Show(Window.GetWindow(this), suggestName, _frames.Count, suggestPad, rule);
            // Null means the naming dialog was cancelled.
            if (namePrefix == null) return;

            // A WinForms folder picker, disposed by the using declaration when OnSave returns.
            using var folderDlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "选择序列帧保存到的文件夹",
                UseDescriptionForTitle = true
            };
            if (folderDlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

            // The padding passed here is the suggested one from NamingRule; the dialog supplies
            // only the name prefix.
            var saved = FramePlay.SaveAll(_frames, folderDlg.SelectedPath, namePrefix, suggestPad,
                out var failed, out var firstError);
            // When a first error is reported, only that error is shown, not the saved or failed
            // counts.
            if (firstError != null)
            {
                StatusText.Text = "保存失败：" + firstError;
                return;
            }
            StatusText.Text = failed > 0
                ? $"已保存 {saved} 帧，{failed} 帧失败（{folderDlg.SelectedPath}）"
                : $"已保存 {saved} 帧到 {folderDlg.SelectedPath}（从 0 帧开始编号）";
        }

        // ==================== 播放 ====================

        private void SetIndex(int index)
        {
            if (_frames.Count == 0) return;
            // Clamped, so callers may pass any index, including results of the seek and step
            // calls.
            _index = Math.Clamp(index, 0, _frames.Count - 1);
            UpdateDisplay();
        }

        private void UpdateDisplay()
        {
            // Shows nothing until the analysis exists, as during the middle of LoadFiles.
            if (_frames.Count == 0 || _stats == null) return;

            // Loads through the cache, so revisiting a frame reuses its bitmap until the next
            // cache clear.
            var bmp = _cache.Get(_index, i => FramePlay.LoadScaled(_frames[i].Path, 1000));
            if (bmp != null)
            {
                FrameImage.Source = bmp;
                FitPreview(bmp.PixelWidth, bmp.PixelHeight);
            }
            else
            {
                // An undecodable frame shrinks the preview host to 1×1 instead of keeping the
                // previous size.
                FrameImage.Source = null;
                PreviewHost.Width = 1;
                PreviewHost.Height = 1;
            }

            var (shown, total) = RustApi.ShownFrame(_index, _frames.Count, _step);
            // With a step above 1, shows the position within the stepped frames followed by the
            // raw position in brackets.
            ProgressLeft.Text = _step > 1
                ? $"帧 {shown + 1} / {total}（原 {_index + 1} / {_frames.Count}）"
                : $"帧 {_index + 1} / {_frames.Count}";
            ProgressRight.Text = _frames[_index].IsInserted
                ? "帧号 新增帧"
                : "帧号 " + FramePlay.PadNumber(_frames[_index].Number, PadWidth);

            // A single frame counts as fully progressed. For example, with 11 frames, index 5
            // gives 0.5.
            var fraction = _frames.Count == 1 ? 1d : (double)_index / (_frames.Count - 1);
            UpdateProgressVisual(fraction);

            FrameLabel.Text = _frames.Count > 1
                ? $"{FramePlay.Duration(_frames.Count, _fps)} · {_fps} FPS"
                : $"{_fps} FPS";

            RefreshThumbHighlight();
            ScrollThumbIntoView();
        }

        /// <summary>
        /// Scales the image to fit both dimensions of the parent, upscaling if needed. For example,
        /// a parent of 524×324 gives 500×300; a 1000×400 image then scales by min(0.5, 0.75) = 0.5
        /// to 500×200.
        /// </summary>
        private void FitPreview(int w, int h)
        {
            // 留出 12px 预览内边距，按比例适配到区域内
            var maxW = PreviewHostParentWidth();
            var maxH = PreviewHostParentHeight();
            // Before layout the parent size is 0, so the previous host size is kept.
            if (maxW <= 2 || maxH <= 2 || w <= 0 || h <= 0) return;
            var scale = Math.Min(maxW / w, maxH / h);
            PreviewHost.Width = Math.Max(1, Math.Round(w * scale));
            PreviewHost.Height = Math.Max(1, Math.Round(h * scale));
        }

        private double PreviewHostParentWidth()
        {
            // Subtracts 24, the 12 px padding on each side.
            if (PreviewHost.Parent is FrameworkElement p) return Math.Max(0, p.ActualWidth - 24);
            return 0;
        }

        private double PreviewHostParentHeight()
        {
            if (PreviewHost.Parent is FrameworkElement p) return Math.Max(0, p.ActualHeight - 24);
            return 0;
        }

        private void UpdateProgressVisual(double fraction01)
        {
            var trackW = ProgressTrack.ActualWidth;
            // A track not yet laid out has zero width, so nothing moves.
            if (trackW <= 0) return;
            fraction01 = Math.Clamp(fraction01, 0, 1);
            ProgressFill.Width = Math.Max(0, trackW * fraction01);
            ((TranslateTransform)ProgressKnob.RenderTransform).X = trackW * fraction01 - 6;
        }

        // 合并高频请求（播放时每秒 24+ 次）：同一批挂起请求只排一次滚动。
        private void ScrollThumbIntoView()
        {
            // A scroll is already queued, so this request joins it.
            if (_scrollPending) return;
            _scrollPending = true;
            // Loaded priority runs after pending layout and rendering, so item positions reflect
            // the latest state.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                // Cleared before scrolling, so later requests queue a new pass.
                _scrollPending = false;
                ScrollThumbNow();
            }));
        }

        /// <summary>把当前播放帧的缩略图滚到可视区域内。</summary>
        private void ScrollThumbNow()
        {
            if (ThumbList.ItemsSource is not List<ThumbVm> items) return;
            // A hidden or unmeasured strip has no viewport to scroll.
            if (ThumbScroll.ViewportWidth <= 0) return;
            var vmIndex = items.FindIndex(v => v.Index == _index);
            if (vmIndex < 0) return;
            // Skips the scroll when the item has no generated container yet.
            if (ThumbList.ItemContainerGenerator.ContainerFromIndex(vmIndex) is not FrameworkElement item) return;

            // 用位置判断是否已在可视区（item.IsVisible 与是否被横向裁掉无关）
            if (item.ActualWidth <= 0) return;
            try
            {
                // Position relative to the scroll viewer; a negative left edge means the item is
                // clipped on the left.
                var pos = item.TransformToAncestor(ThumbScroll).Transform(new Point(0, 0));
                var itemLeft = pos.X;
                var itemRight = itemLeft + item.ActualWidth;
                // Scrolls only as far as needed. For example, with a 400 px viewport and an item
                // spanning 380..440, the offset grows by 40.
                if (itemLeft < 0)
                    ThumbScroll.ScrollToHorizontalOffset(ThumbScroll.HorizontalOffset + itemLeft);
                else if (itemRight > ThumbScroll.ViewportWidth)
                    ThumbScroll.ScrollToHorizontalOffset(ThumbScroll.HorizontalOffset + itemRight - ThumbScroll.ViewportWidth);
            }
            catch (InvalidOperationException) { }
        }

        // ==================== 控件事件 ====================

        private void OnTogglePlay(object sender, RoutedEventArgs e)
        {
            if (_playing) Pause();
            else Play();
        }

        private void Play()
        {
            if (_frames.Count == 0) return;
            // Starting at or past the last shown frame restarts from frame 0, so Play does not
            // stop on its first tick.
            var (shown, total) = RustApi.ShownFrame(_index, _frames.Count, _step);
            if (shown >= total - 1) SetIndex(0);

            _playing = true;
            PlayBtn.Content = "❚❚ 暂停";
            // Resetting the tick time makes the first frame change wait one full interval.
            _lastTick = DateTime.UtcNow;

            // 轮询式计时泵（8ms）：画面只由定时器按帧间隔切换。
            _timer ??= new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(8)
            };
            if (_timer.IsEnabled) _timer.Stop();
            // Removing the handler before adding it keeps OnTick subscribed exactly once however
            // often Play runs.
            _timer.Tick -= OnTick;
            _timer.Tick += OnTick;
            _timer.Start();
        }

        private void Pause()
        {
            _playing = false;
            _timer?.Stop();
            // Guarded because PlayBtn may not be assigned yet when Pause runs.
            if (PlayBtn != null) PlayBtn.Content = "▶ 播放";
        }

        /// <summary>
        /// Runs every 8 ms but changes frames only when 1000/fps ms have passed. For example, at 24
        /// fps that is 41.7 ms, about every fifth or sixth tick.
        /// </summary>
        private void OnTick(object? sender, EventArgs e)
        {
            if (!_playing || _frames.Count == 0) return;
            var now = DateTime.UtcNow;
            var interval = 1000.0 / Math.Max(1, _fps);
            if ((now - _lastTick).TotalMilliseconds < interval) return;
            _lastTick = now;

            var next = RustApi.NextFrame(_index, _frames.Count, _step, _loop);
            // A negative result means the end was reached without looping: show the last frame and
            // stop.
            if (next < 0)
            {
                SetIndex(_frames.Count - 1);
                Pause();
                return;
            }
            SetIndex(next);
        }

        private void OnPrev(object sender, RoutedEventArgs e)
        {
            Pause();
            var p = RustApi.StepFrame(_index, _frames.Count, _step, -1);
            // A negative step result means there is nowhere to move.
            if (p >= 0) SetIndex(p);
        }

        private void OnNext(object sender, RoutedEventArgs e)
        {
            Pause();
            var n = RustApi.StepFrame(_index, _frames.Count, _step, 1);
            if (n >= 0) SetIndex(n);
        }

        private void OnRestart(object sender, RoutedEventArgs e)
        {
            Pause();
            SetIndex(0);
            StatusText.Text = "已回到第一帧";
        }

        private void OnFpsTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (!_uiReady || _syncing) return;
            // Non-numeric text is ignored and the previous rate kept.
            if (!int.TryParse(FpsBox.Text, out var fps)) return;
            fps = Math.Clamp(fps, 1, 120);
            _fps = fps;
            _syncing = true;
            // For example, typing 90 sets `_fps` to 90 while the slider shows 60.
            FpsSlider.Value = Math.Min(60, fps);
            _syncing = false;
            UpdateFpsLabel();
            UpdateDurationOnly();
        }

        private void OnFpsSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_uiReady || _syncing) return;
            _syncing = true;
            // The write to FpsBox happens under `_syncing`, so OnFpsTextChanged returns without
            // reacting.
            FpsBox.Text = ((int)Math.Round(FpsSlider.Value)).ToString();
            _syncing = false;
            _fps = (int)Math.Round(FpsSlider.Value);
            UpdateFpsLabel();
            UpdateDurationOnly();
        }

        private void UpdateFpsLabel()
        {
            // For example, 24 FPS shows 41.7 ms per frame.
            FpsLabel.Text = $"{_fps} FPS · {1000.0 / Math.Max(1, _fps):F1}ms/帧";
            if (_frames.Count > 0)
                FrameLabel.Text = $"{FramePlay.Duration(_frames.Count, _fps)} · {_fps} FPS";
        }

        /// <summary>
        /// Changing the rate only updates the duration text; the current frame is not redrawn.
        /// </summary>
        private void UpdateDurationOnly()
        {
            if (_frames.Count > 0 && _stats != null)
                InfoDuration.Text = FramePlay.Duration(_frames.Count, _fps);
        }

        private void OnStepTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (!_uiReady || _syncing) return;
            if (!int.TryParse(StepBox.Text, out var v)) return;
            // Values below 1 become 1; the redraw refreshes the stepped progress text.
            _step = Math.Max(1, v);
            UpdateStepLabel();
            if (_frames.Count > 0) UpdateDisplay();
        }

        private void UpdateStepLabel()
        {
            StepLabel.Text = $"每次前进 {_step} 帧";
        }

        private void OnLoopChanged(object sender, RoutedEventArgs e)
        {
            if (!_uiReady) return;
            // Read on each frame change, so switching the mode mid-play takes effect at the next
            // end.
            _loop = LoopSwitch.IsChecked == true;
            ModeHint.Text = _loop ? "播放到末尾后自动从头开始" : "播放到末尾后自动停止";
        }

        private void OnTrackDown(object sender, MouseButtonEventArgs e)
        {
            if (_frames.Count == 0) return;
            Pause();
            _dragging = true;
            // Mouse capture keeps moves and the release reported to the track even outside it.
            ProgressTrack.CaptureMouse();
            SeekFromX(e.GetPosition(ProgressTrack).X);
            e.Handled = true;
        }

        private void OnTrackMove(object sender, MouseEventArgs e)
        {
            if (!_dragging) return;
            SeekFromX(e.GetPosition(ProgressTrack).X);
        }

        private void OnTrackUp(object sender, MouseButtonEventArgs e)
        {
            if (!_dragging) return;
            _dragging = false;
            ProgressTrack.ReleaseMouseCapture();
        }

        private void SeekFromX(double x)
        {
            var width = ProgressTrack.ActualWidth;
            if (width <= 0) return;
            // Converts the pointer position to a 0–100 percentage. For example, x = 50 on a 200 px
            // track gives 25.
            var percent = Math.Clamp(x / width, 0, 1) * 100;
            SetIndex(RustApi.SeekFrame(percent, _frames.Count));
        }

        private void UpdateControls()
        {
            var hasFrames = _frames.Count > 0;
            PlayBtn.IsEnabled = hasFrames;
            PrevBtn.IsEnabled = hasFrames;
            NextBtn.IsEnabled = hasFrames;
            RestartBtn.IsEnabled = hasFrames;
            ClearBtn.IsEnabled = hasFrames;
            SaveBtn.IsEnabled = hasFrames;
            // The undo and redo buttons follow the stacks, not the frame count.
            UndoBtn.IsEnabled = _undo.Count > 0;
            RedoBtn.IsEnabled = _redo.Count > 0;
        }

        // ==================== 截图场景 ====================

        /// <summary>截图入口：按当前帧数（无帧时 24 帧）生成并加载示例序列帧。</summary>
        internal void PrepareForSnapshot(string samplePath)
        {
            // Regenerates as many sample frames as are loaded now, or 24 when none are.
            LoadSampleSequence(_frames.Count > 0 ? _frames.Count : 24);
        }

        /// <summary>生成示例序列帧（蓝色方块逐帧移动 + 进度条 + 帧号，240×140）并加载。</summary>
        internal void LoadSampleSequence(int count)
        {
            var dir = Path.Combine(Path.GetTempPath(), "rustlab-frameplayer-sample");
            Directory.CreateDirectory(dir);
            // Old sample frames are deleted first, so the folder holds exactly `count` frames
            // afterwards.
            foreach (var old in Directory.GetFiles(dir, "frame_*.png"))
                File.Delete(old);

            const int width = 240;
            const int height = 140;
            for (int i = 0; i < count; i++)
            {
                using var bitmap = new SKBitmap(width, height, false);
                using (var canvas = new SKCanvas(bitmap))
                {
                    canvas.Clear(new SKColor(24, 30, 48));
                    // Runs from 0 on the first frame to 1 on the last; a single frame uses 0.
                    var t = count <= 1 ? 0f : (float)i / (count - 1);

                    using var boxPaint = new SKPaint { Color = new SKColor(56, 132, 255), IsAntialias = true };
                    const float size = 34f;
                    var x = 12f + t * (width - size - 24f);
                    // The box crosses from left to right while rising and falling through one full
                    // sine cycle.
                    var y = 12f + (float)(Math.Sin(t * Math.PI * 2) * 0.5 + 0.5) * (height - size - 40f);
                    canvas.DrawRoundRect(new SKRect(x, y, x + size, y + size), 8f, 8f, boxPaint);

                    using var barPaint = new SKPaint { Color = new SKColor(160, 200, 255), IsAntialias = true };
                    // The bar fills in step with t; a single frame shows it full.
                    var progress = count <= 1 ? 1f : t;
                    canvas.DrawRect(new SKRect(12f, height - 26, 12f + (width - 24) * progress, height - 20), barPaint);

                    using var font = new SKFont(SKTypeface.Default, 16f, 1f, 0f);
                    using var textPaint = new SKPaint { Color = SKColors.White, IsAntialias = true };
                    // The label is the frame index padded to five digits, matching the file name.
                    canvas.DrawText($"#{i:00000}", 12f, height - 34, font, textPaint);
                }

                using var image = SKImage.FromBitmap(bitmap);
                using var data = image.Encode(SKEncodedImageFormat.Png, 90);
                File.WriteAllBytes(Path.Combine(dir, $"frame_{i:00000}.png"), data.ToArray());
            }

            // Loading the files also resets history, then the preview returns to the first frame.
            LoadFiles(Directory.GetFiles(dir, "frame_*.png"));
            SetIndex(0);
        }

        /// <summary>
        /// An immutable pair of a frame list and a current index, used by both history stacks.
        /// </summary>
        private sealed record Snapshot(List<FramePlay.Frame> Frames, int Index);

        /// <summary>缩略图条的 ViewModel。</summary>
        private sealed class ThumbVm : INotifyPropertyChanged
        {
            public int Index { get; init; }
            public BitmapSource? Thumb { get; init; }
            public string Label { get; init; } = "";
            public string GapText { get; init; } = "";
            public Visibility GapVisibility { get; init; } = Visibility.Collapsed;

            private bool _isCurrent;
            public bool IsCurrent
            {
                get => _isCurrent;
                set
                {
                    if (_isCurrent == value) return;
                    _isCurrent = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCurrent)));
                }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
        }
    }
}
