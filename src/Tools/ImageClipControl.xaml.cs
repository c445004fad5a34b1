/*
 * Loads images, lets the user pick one as the base, and builds on it a chain of keep-region or
 * remove-region crops with optional rounded outer corners. It then exports that chain applied to
 * every loaded image as PNG. The selection is stored as fractions of the displayed preview (_rx,
 * _ry, _rw, _rh), so mouse drags, the pixel text boxes and the info bar all convert through the
 * displayed size and the natural pixel size. Confirming appends a step to _steps, replays the
 * whole list on the base's original pixels through RustApi.ApplyClipChain, and makes the result
 * the new preview with the selection reset to full. Loading or switching the base clears the
 * steps, and saving replays the same fractional steps on each file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using JallaVo.Controls;
using JallaVo.Core;
using WpfColor = System.Windows.Media.Color;
using WpfBrush = System.Windows.Media.Brush;
using WpfButton = System.Windows.Controls.Button;
using Ellipse = System.Windows.Shapes.Ellipse;

namespace JallaVo.Tools
{
    /// <summary>图片裁剪：取区域 / 删区域 + 可选外接四角圆角</summary>
    public partial class ImageClipControl : UserControl, IThemeAwarePage
    {
        /// <summary>
        /// Loaded images in natural-name order; bound to the Files list, and its count drives the
        /// empty-state hint through CollectionChanged.
        /// </summary>
        private readonly ObservableCollection<ClipSource> _files = new();
        /// <summary>
        /// Index into _files of the image whose original pixels every confirmed step is replayed
        /// on; OnRemoveOne keeps it pointing at a valid row.
        /// </summary>
        private int _baseIndex;

        /// <summary>当前基准的原生位图（主线程对象）</summary>
        private BitmapSource? _currentPreview;
        /// <summary>
        /// Pixel size of _currentPreview, which is the base image at first and the last confirmed
        /// result afterwards; used to turn selection fractions into real pixel counts.
        /// </summary>
        private int _previewNatW, _previewNatH;

        // --- 累积裁剪状态（显示坐标）---
        private readonly List<ClipStep> _steps = new();
        /// <summary>
        /// Wheel zoom factor, kept between 0.1 and 5.0 and multiplied onto the fit size;
        /// LoadBasePreview does not reset it, only ResetPage does.
        /// </summary>
        private double _zoom = 1.0;

        /// <summary>
        /// Preview size at zoom 1: the natural size scaled down to fit the container, never scaled
        /// up.
        /// </summary>
        private double _fitW, _fitH;
        /// <summary>
        /// Current on-screen preview size, fit size times _zoom; every selection fraction is
        /// multiplied by these to get display pixels.
        /// </summary>
        private double _displayW, _displayH;

        /// <summary>选区矩形（显示坐标系，等比于自适应尺寸）</summary>
        private double _rx, _ry, _rw = 1, _rh = 1;

        /// <summary>
        /// Which drag is in progress; None makes OnMouseMove and OnMouseUp return immediately.
        /// </summary>
        private DragKind _drag = DragKind.None;
        /// <summary>
        /// Tag string of the handle being dragged, such as "TL" or "B"; empty while moving the
        /// whole rectangle.
        /// </summary>
        private string _dragHandle = "";
        /// <summary>
        /// Pointer position at drag start; each mouse move works from the total offset since this
        /// point rather than from the last event, so rounding does not accumulate.
        /// </summary>
        private Point _dragStart;
        private double _startRx, _startRy, _startRw, _startRh;

        /// <summary>
        /// True in remove mode, where the selection must span the full width or height of the image
        /// and rounded corners are disabled.
        /// </summary>
        private bool _removeMode;
        /// <summary>
        /// Axis lock chosen when a drag starts in remove mode: "W" keeps the selection full width,
        /// "H" keeps it full height, and empty means no lock.
        /// </summary>
        private string _removeLock = "";

        /// <summary>
        /// When true, the preview background uses the checker brush resource instead of _backdrop.
        /// </summary>
        private bool _checker;
        private WpfColor _backdrop = Theme.PreviewColor;
        /// <summary>
        /// While true, ApplySystemTheme resets the backdrop to the theme colour; any manual
        /// backdrop choice clears it until ResetPage.
        /// </summary>
        private bool _followTheme = true;
        /// <summary>
        /// Stays false until the constructor has wired the controls; handlers that read or write
        /// controls return early while it is false.
        /// </summary>
        private bool _uiReady;

        private enum DragKind { None, Move, Resize }

        public ImageClipControl()
        {
            InitializeComponent();
            Files.ItemsSource = _files;
            // 依档案计数显隐空态（集合变化时同步）
            _files.CollectionChanged += (_, _) => UpdateFilesEmpty();
            // Called once directly because the collection is still empty and no change event has
            // fired yet.
            UpdateFilesEmpty();
            ApplyZoomLabel();
            SetBackdrop(Theme.PreviewColor);
            // Must be set before SetMode, because SetMode ends in UpdateInfo, which does nothing
            // while _uiReady is false.
            _uiReady = true;
            SetMode(false);

            // Registers the restore hook with a check that the list is non-empty and
            // RestoreLastSelection as the callback.
            SelectionRestore.Attach(this, () => _files.Count > 0,
                RestoreLastSelection);
        }

        private void RestoreLastSelection()
        {
            // Paths remembered by the last AddFiles call; AddFiles skips any that no longer exist
            // or fail to load.
            var last = LastSelection.GetImages();
            if (last.Count > 0)
            {
                AddFiles(last);
            }
        }

        // ============= 文件列表 =============

        private void OnPick(object sender, RoutedEventArgs e)
        {
            // Multi-select dialog; the "all files" filter lets any file through, and AddFiles
            // drops the ones NativeImage cannot load.
            var dlg = new OpenFileDialog
            {
                Title = "选择图片",
                Multiselect = true,
                Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tiff;*.webp|所有文件|*.*"
            };
            if (dlg.ShowDialog() == true)
                AddFiles(dlg.FileNames);
        }

        /// <summary>
        /// Adds new, loadable, non-duplicate paths, sorts the whole list by name, remembers the
        /// paths, and reloads the preview with the first file as base. It does this only if at
        /// least one file was added.
        /// </summary>
        private void AddFiles(IEnumerable<string> paths)
        {
            string? firstAdded = null;
            foreach (var p in paths)
            {
                // Missing files are skipped silently, as are paths already in the list compared
                // case-insensitively, so "A.PNG" and "a.png" count as one.
                if (!File.Exists(p)) continue;
                if (_files.Any(f => string.Equals(f.Path, p, StringComparison.OrdinalIgnoreCase))) continue;

                NativeImage image;
                try { image = NativeImage.Load(p); }
                catch { continue; } // 跳过载入失败的图片

                // The record keeps the native pixels for the crop chain and the WPF bitmap for
                // preview, thumbnail and size; the record itself is never changed by cropping.
                var rec = new ClipSource
                {
                    Path = p,
                    Name = Path.GetFileName(p),
                    SizeText = $"{image.Width}×{image.Height} | {BitmapTools.FormatSize(new FileInfo(p).Length)}",
                    Thumbnail = BitmapTools.Thumbnail(image.Preview, 80),
                    Pixel = image,          // 保留原生像素给 Rust FFI
                    Bitmap = image.Preview,  // 预览/动态图片尺寸模块共用 WPF 位图
                    Width = image.Width,
                    Height = image.Height
                };
                _files.Add(rec);
                // Only records whether anything was added; the value itself is not used further.
                firstAdded ??= p;
            }

            // Nothing was added, so the current base, steps and preview are left untouched.
            if (firstAdded == null) return;

            // 自然排序
            var sorted = _files.OrderBy(f => f.Name, NaturalComparer.Instance).ToList();
            // Reorders the existing collection in place with one Move per item, putting sorted[i]
            // at position i, so the bound ItemsSource stays the same instance.
            for (int i = 0; i < sorted.Count; i++)
                _files.Move(_files.IndexOf(sorted[i]), i);

            // Persists the full sorted path list, not just the new paths, for
            // RestoreLastSelection.
            LastSelection.SetImages(_files.Select(f => f.Path));
            // Any successful add resets the base to the first file in sorted order;
            // LoadBasePreview then clears the confirmed steps.
            _baseIndex = 0;
            RefreshBaseBadges();
            LoadBasePreview();
        }

        private void OnRemoveOne(object sender, RoutedEventArgs e)
        {
            // Each row's button carries its ClipSource in Tag; anything else is ignored.
            if (sender is not FrameworkElement fe || fe.Tag is not ClipSource rec) return;
            int idx = _files.IndexOf(rec);
            if (idx < 0) return;
            _files.RemoveAt(idx);

            // Removing the last file returns the page to its empty state instead of loading a
            // preview.
            if (_files.Count == 0)
            {
                ResetAll();
                return;
            }
            // Keeps the base on the same image when an earlier row goes: with base 2 in A,B,C,
            // removing A (index 0) makes the base 1, still C.
            if (idx < _baseIndex) _baseIndex--;
            // When the base itself was removed, the row that moved into its slot becomes the base;
            // removing the last row clamps it to the new last index.
            if (idx == _baseIndex) _baseIndex = Math.Min(idx, _files.Count - 1);
            // The preview is reloaded even when the base image did not change, so confirmed steps
            // are cleared on any removal.
            RefreshBaseBadges();
            LoadBasePreview();
        }

        private void OnSetBase(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not ClipSource rec) return;
            int idx = _files.IndexOf(rec);
            // Clicking the current base again does nothing, so its steps are kept.
            if (idx < 0 || idx == _baseIndex) return;
            _baseIndex = idx;
            RefreshBaseBadges();
            LoadBasePreview();
        }

        /// <summary>基准标记铺到底层 ClipSource 记录</summary>
        private void RefreshBaseBadges()
        {
            for (int i = 0; i < _files.Count; i++)
            {
                bool isBase = i == _baseIndex;
                // The base row hides its set-as-base button and shows the badge; every other row
                // shows the opposite.
                _files[i].SetBaseVisible = isBase ? Visibility.Collapsed : Visibility.Visible;
                _files[i].BaseBadgeVisible = isBase ? Visibility.Visible : Visibility.Collapsed;
                _files[i].IsBase = isBase;
            }
        }

        /// <summary>依 _files.Count 显隐文件列表的空态。集合变化时同步。</summary>
        private void UpdateFilesEmpty()
        {
            FilesEmpty.Visibility = _files.Count > 0
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        /// <summary>
        /// Shows the base record's original bitmap, resets the selection to the full image and
        /// clears all confirmed steps. It must run after any change to _baseIndex.
        /// </summary>
        private void LoadBasePreview()
        {
            // An out-of-range index falls back to the empty state rather than throwing.
            if (_files.Count == 0 || _baseIndex < 0 || _baseIndex >= _files.Count)
            {
                ResetAll();
                return;
            }
            var rec = _files[_baseIndex];
            // Takes the record's cached WPF bitmap; crops only ever replace _currentPreview, so
            // reloading always starts from the untouched original.
            _currentPreview = rec.Bitmap;
            _previewNatW = rec.Width;
            _previewNatH = rec.Height;

            PreviewImage.Source = _currentPreview;
            PreviewImage.Visibility = Visibility.Visible;
            EmptyTip.Visibility = Visibility.Collapsed;
            SelectionLayer.Visibility = Visibility.Visible;

            // 新基准：选区重置
            _steps.Clear();
            // No steps remain, so there is nothing to save.
            SaveBtn.IsEnabled = false;
            SaveBtn.Opacity = 0.5;
            // Full-image selection: origin 0,0 and width and height fractions of 1.
            _rx = 0; _ry = 0; _rw = 1; _rh = 1;
            ComputeFit();     // 先算新图的 fit
            RecomputeLayout(); // 再渲染
            EnableOps(true);
            UpdateInfo();
        }

        /// <summary>
        /// Clears the preview and info bar, disables the operation buttons and returns to keep
        /// mode; the file list is left as it is.
        /// </summary>
        private void ResetAll()
        {
            _currentPreview = null;
            _steps.Clear();
            PreviewImage.Source = null;
            PreviewImage.Visibility = Visibility.Collapsed;
            SelectionLayer.Visibility = Visibility.Collapsed;
            EmptyTip.Visibility = Visibility.Visible;
            EnableOps(false);
            SaveBtn.IsEnabled = false;
            SaveBtn.Opacity = 0.5;
            InfoMode.Text = "保留模式";
            InfoPosition("- / -");
            InfoSize.Text = "- / -";
            InfoRatio.Text = "- : -";
            InfoReal.Text = "- / -";
            InfoCorner.Text = "0";
            _removeMode = false;
            // SetMode is skipped before construction finishes; _removeMode was already cleared on
            // the line above.
            if (_uiReady) SetMode(false);
        }

        // ============= 布局（自适应演算法）=============

        /// <summary>把原生图按容器等比适应（上限 1:1，不放大）。依赖物理容器实时尺寸。</summary>
        private void ComputeFit()
        {
            if (_currentPreview == null) return;
            // Four pixels are taken off each container dimension before fitting.
            double cw = CropContainer.ActualWidth - 4;
            double ch = CropContainer.ActualHeight - 4;
            // Before layout the container reports zero size; the old fit is kept, and
            // OnContainerSizeChanged recomputes it once the size is known.
            if (cw <= 1 || ch <= 1) return;

            // Example: a 804×604 container gives 800×600; a 1600×900 image gets min(0.5, 0.667) =
            // 0.5, so the fit is 800×450.
            double fitScale = Math.Min(cw / _previewNatW, ch / _previewNatH);
            // Small images stay at natural size: 400×300 in the same container would get scale 2,
            // which is capped to 1, giving 400×300.
            if (fitScale > 1.0) fitScale = 1.0;
            _fitW = _previewNatW * fitScale;
            _fitH = _previewNatH * fitScale;
        }

        /// <summary>用 _zoom 算显示尺寸，并把选区重新渲染到新位置（keep-fraction）。</summary>
        private void RecomputeLayout()
        {
            if (_currentPreview == null) return;
            // Zoom scales the fit size, so at zoom 1.5 the 800×450 fit displays at 1200×675.
            _displayW = _fitW * _zoom;
            _displayH = _fitH * _zoom;

            // The image host and the selection canvas get the same size, so canvas coordinates
            // equal displayed image pixels.
            ImageHost.Width = _displayW;
            ImageHost.Height = _displayH;
            SelectionLayer.Width = _displayW;
            SelectionLayer.Height = _displayH;
            RenderSelection();
        }

        private void RenderSelection()
        {
            // Converts the fractional selection to canvas pixels; with _rx 0.25 and _displayW 800,
            // the rectangle's left edge is at 200.
            Canvas.SetLeft(SelRect, _rx * _displayW);
            Canvas.SetTop(SelRect, _ry * _displayH);
            SelRect.Width = _rw * _displayW;
            SelRect.Height = _rh * _displayH;
        }

        /// <summary>
        /// Because the selection is stored as fractions, it still covers the same image region
        /// after the container is resized.
        /// </summary>
        private void OnContainerSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_currentPreview == null) return;
            ComputeFit();
            RecomputeLayout();
            UpdateInfo();
        }

        // ============= 模式切换 =============

        private void OnModeKeep(object sender, MouseButtonEventArgs e) => SetMode(false);

        private void OnModeRemove(object sender, MouseButtonEventArgs e) => SetMode(true);

        /// <summary>
        /// Switches mode, restyles both mode labels, greys out the corner panel in remove mode, and
        /// in remove mode snaps the selection to full width or height.
        /// </summary>
        private void SetMode(bool remove)
        {
            _removeMode = remove;
            StateColors(ModeKeepLabel, ModeKeepIcon, ModeKeepText, !remove);
            StateColors(ModeRemoveLabel, ModeRemoveIcon, ModeRemoveText, remove);
            ModeTip.Text = remove
                ? "删除模式：裁剪后删除选中区域，选中区域需与图片等宽或等高"
                : "保留模式：裁剪后保留选中的区域";
            // 删除模式禁用圆角
            SyncCornerPanel();
            // Snapping needs a preview; with no image the mode flag alone changes.
            if (remove && _currentPreview != null) SnapRemoveMode();
            UpdateInfo();
        }

        /// <summary>删除模式：当前选区与图片等宽或等高（取与图片变化更小的一方），超出则钳制。</summary>
        private void SnapRemoveMode()
        {
            // Picks the axis that is already closer to full. Example: display 400×300 with _rw 0.9
            // (360 px) and _rh 0.5 (150 px) gives dW 40 and dH 150, so the selection becomes full
            // width.
            if (_displayW <= 0 || _displayH <= 0) return;
            double dW = Math.Abs(_rw * _displayW - _displayW);
            double dH = Math.Abs(_rh * _displayH - _displayH);
            if (dW <= dH)
            {
                // The other axis keeps its size, and its origin is clamped so the rectangle stays
                // inside the image.
                _rx = 0; _rw = 1; _ry = Math.Max(0, Math.Min(_ry, 1 - _rh));
            }
            else
            {
                _ry = 0; _rh = 1; _rx = Math.Max(0, Math.Min(_rx, 1 - _rw));
            }
            RenderSelection();
        }

        // ============= 圆角（外接裁剪）=============

        private void OnCornerEnabledChanged(object sender, RoutedEventArgs e)
        {
            if (!_uiReady) return;
            SyncCornerPanel();
            UpdateInfo();
        }

        private void OnCornerRadiusTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_uiReady) return;
            UpdateInfo();
        }

        private void OnCornerRadiusLostFocus(object sender, RoutedEventArgs e)
        {
            if (!_uiReady) return;
            // Normalises the text when focus leaves: "abc" becomes 0, and "900" becomes 500.
            if (!int.TryParse(CornerRadiusInput.Text, out int v)) v = 0;
            v = Math.Max(0, Math.Min(500, v));
            CornerRadiusInput.Text = v.ToString();
        }

        private void OnCornerChanged(object sender, RoutedEventArgs e)
        {
            if (!_uiReady) return;
            UpdateInfo();
        }

        /// <summary>外接四角圆角。关闭 / 删除模式为 0。半径限制 0~500。</summary>
        private double EffectiveCorner()
        {
            // Radius used for the info bar, confirm and save: 0 when corners are off, in remove
            // mode, or when the text is not an integer; otherwise clamped to 0..500.
            if (CornerEnabled.IsChecked != true) return 0;
            if (_removeMode) return 0;
            if (!int.TryParse(CornerRadiusInput.Text, out int v)) return 0;
            return Math.Max(0, Math.Min(500, v));
        }

        private void SyncCornerPanel()
        {
            // The panel is usable only when corners are checked and keep mode is active, matching
            // the conditions in EffectiveCorner.
            bool enabled = CornerEnabled.IsChecked == true && !_removeMode;
            CornerPanel.Opacity = enabled ? 1.0 : 0.5;
            CornerPanel.IsEnabled = enabled;
        }

        /// <summary>
        /// One bit per corner: TL 1, TR 2, BL 4, BR 8, so all four give 15 and only the top two
        /// give 3.
        /// </summary>
        private byte CornerMask()
        {
            byte m = 0;
            if (CornerTL.IsChecked == true) m |= 1;
            if (CornerTR.IsChecked == true) m |= 2;
            if (CornerBL.IsChecked == true) m |= 4;
            if (CornerBR.IsChecked == true) m |= 8;
            return m;
        }

        // ============= 选区交互 =============

        private void OnRectDown(object sender, MouseButtonEventArgs e)
        {
            // Starts a move drag; e.Handled stops the press from reaching the containers behind
            // the rectangle.
            if (_currentPreview == null) return;
            e.Handled = true;
            _drag = DragKind.Move;
            _dragHandle = "";
            _dragStart = e.GetPosition(SelectionLayer);
            _startRx = _rx; _startRy = _ry; _startRw = _rw; _startRh = _rh;
            // The remove-mode axis lock is fixed once at press time and held for the whole drag.
            _removeLock = RemoveLockNow();
            SelRect.CaptureMouse();
        }

        private void OnHandleDown(object sender, MouseButtonEventArgs e)
        {
            if (_currentPreview == null) return;
            e.Handled = true;
            _drag = DragKind.Resize;
            // The handle's Tag names the edge or corner; a missing tag leaves it empty, which the
            // plain resize switch ignores.
            _dragHandle = (sender as FrameworkElement)?.Tag as string ?? "";
            _dragStart = e.GetPosition(SelectionLayer);
            _startRx = _rx; _startRy = _ry; _startRw = _rw; _startRh = _rh;
            _removeLock = RemoveLockForResize(_dragHandle);
            ((IInputElement)sender).CaptureMouse();
        }

        /// <summary>删除模式下移动矩形的锁轴（"" 无 / "W" 横向贯穿 / "H" 纵向贯穿）</summary>
        private string RemoveLockNow()
        {
            if (_currentPreview == null || !_removeMode) return "";
            // A selection within 1 display pixel of full width locks to "W"; any other selection
            // locks to "H".
            return Math.Abs(_rw * _displayW - _displayW) < 1.0 ? "W" : "H";
        }

        /// <summary>删除模式下缩放手柄：缩放边为横向边（T/B）时横向贯穿锁定。锁定后手柄在锁死方向无效。</summary>
        private string RemoveLockForResize(string handle)
        {
            if (_currentPreview == null || !_removeMode) return "";
            // Top and bottom handles lock to full width; every other handle, corners included,
            // locks to full height.
            bool horizontalEdge = handle == "T" || handle == "B";
            return horizontalEdge ? "W" : "H";
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (_drag == DragKind.None) return;
            // Offsets are measured from the drag start in SelectionLayer coordinates, the same
            // space the selection fractions are scaled into.
            var pos = e.GetPosition(SelectionLayer);
            double dx = pos.X - _dragStart.X;
            double dy = pos.Y - _dragStart.Y;

            if (_drag == DragKind.Move) MoveSelection(dx, dy);
            else ResizeSelection(dx, dy);

            RenderSelection();
            UpdateInfo();
        }

        private void OnMouseUp(object sender, MouseEventArgs e)
        {
            if (_drag == DragKind.None) return;
            // Clearing the drag and lock state first makes later mouse moves return immediately.
            _drag = DragKind.None;
            _dragHandle = "";
            _removeLock = "";
            SelRect.ReleaseMouseCapture();
            // 调用者可能是边框或手柄；释放残留手柄捕获
            foreach (var h in new[] { HTL, HTR, HBL, HBR, HT, HB, HL, HR })
                if (h.IsMouseCaptured) h.ReleaseMouseCapture();
        }

        private void MoveSelection(double dx, double dy)
        {
            // Pixel offset becomes a fraction of the displayed size; with _displayW 400, dragging
            // 40 px adds 0.1 to _rx.
            double newRx = _startRx + dx / _displayW;
            double newRy = _startRy + dy / _displayH;
            // In a width lock only the vertical position changes; the rectangle stays pinned to
            // the left edge at full width.
            if (_removeLock == "W")
            {
                _rx = 0; _rw = 1;
                _ry = Math.Max(0, Math.Min(newRy, 1 - _rh));
                return;
            }
            if (_removeLock == "H")
            {
                _ry = 0; _rh = 1;
                _rx = Math.Max(0, Math.Min(newRx, 1 - _rw));
                return;
            }
            // Clamps so the rectangle stays inside the image: with _rw 0.4, a proposed _rx of 0.8
            // becomes 0.6.
            _rx = Math.Max(0, Math.Min(newRx, 1 - _rw));
            _ry = Math.Max(0, Math.Min(newRy, 1 - _rh));
        }

        /// <summary>
        /// Computes the new selection from the drag-start rectangle, the dragged handle and the
        /// total offset. It honours the remove-mode lock and keeps at least 20 display pixels on
        /// each side.
        /// </summary>
        private void ResizeSelection(double dx, double dy)
        {
            // The 20-pixel minimum as fractions; at _displayW 400 the smallest width is 0.05.
            double minR = 20.0 / _displayW;
            double minRy = 20.0 / _displayH;

            double sL = _startRx, sT = _startRy, sW = _startRw, sH = _startRh;

            // Under a width lock only top-side and bottom-side handles change anything; any other
            // handle leaves the start rectangle as it was.
            if (_removeLock == "W")
            {
                // 横向贯穿：锁定整行（rx=0,rw=1），仅纵向缩放有效
                _rx = 0; _rw = 1;
                switch (_dragHandle)
                {
                    case "T": case "TL": case "TR":
                        {
                            // The bottom edge stays fixed. Example: sT 0.2, sH 0.5, dragging up 30
                            // px at height 300 gives top 0.1 and height 0.6.
                            double newT = Math.Max(0, Math.Min(sT + dy / _displayH, sT + sH - minRy));
                            _ry = newT;
                            _rh = (sT + sH) - newT;
                        }
                        break;
                    case "B": case "BL": case "BR":
                        {
                            _ry = sT;
                            // Height is limited by the image bottom (1 - sT) and by the minimum.
                            _rh = Math.Max(minRy, Math.Min(sH + dy / _displayH, 1 - sT));
                        }
                        break;
                    default:
                        _ry = sT; _rh = sH;
                        break;
                }
                return;
            }
            // Mirror of the width lock: only left-side and right-side handles resize, along the
            // horizontal axis.
            if (_removeLock == "H")
            {
                // 纵向贯穿：锁定整列（ry=0,rh=1），仅横向缩放有效
                _ry = 0; _rh = 1;
                switch (_dragHandle)
                {
                    case "L": case "TL": case "BL":
                        {
                            double newL = Math.Max(0, Math.Min(sL + dx / _displayW, sL + sW - minR));
                            _rx = newL;
                            _rw = (sL + sW) - newL;
                        }
                        break;
                    case "R": case "TR": case "BR":
                        {
                            _rx = sL;
                            _rw = Math.Max(minR, Math.Min(sW + dx / _displayW, 1 - sL));
                        }
                        break;
                    default:
                        _rx = sL; _rw = sW;
                        break;
                }
                return;
            }

            // Free resize in keep mode or remove mode without a lock: each handle moves only its
            // own edges, and the opposite edges stay at their start positions.
            switch (_dragHandle)
            {
                case "TL":
                    ResizeLeft(sL, sW, dx, minR);
                    ResizeTop(sT, sH, dy, minRy);
                    break;
                case "TR":
                    _rx = sL;
                    _rw = ClampW(sW + dx / _displayW, sL, minR);
                    ResizeTop(sT, sH, dy, minRy);
                    break;
                case "BL":
                    ResizeLeft(sL, sW, dx, minR);
                    _ry = sT;
                    _rh = ClampH(sH + dy / _displayH, sT, minRy);
                    break;
                case "BR":
                    _rx = sL;
                    _rw = ClampW(sW + dx / _displayW, sL, minR);
                    _ry = sT;
                    _rh = ClampH(sH + dy / _displayH, sT, minRy);
                    break;
                case "T":
                    _rx = sL; _rw = sW;
                    ResizeTop(sT, sH, dy, minRy);
                    break;
                case "B":
                    _rx = sL; _rw = sW; _ry = sT;
                    _rh = ClampH(sH + dy / _displayH, sT, minRy);
                    break;
                case "L":
                    ResizeLeft(sL, sW, dx, minR);
                    _ry = sT; _rh = sH;
                    break;
                case "R":
                    _rx = sL;
                    _rw = ClampW(sW + dx / _displayW, sL, minR);
                    _ry = sT; _rh = sH;
                    break;
            }
        }

        /// <summary>
        /// Moves the left edge while keeping the right edge fixed. Example at _displayW 400: sL
        /// 0.2, sW 0.5, dx 40 gives a new left of 0.3 and a width of 0.4; the left edge cannot pass
        /// right edge minus minR, nor go below 0.
        /// </summary>
        private void ResizeLeft(double sL, double sW, double dx, double minR)
        {
            double newL = Math.Max(0, Math.Min(sL + dx / _displayW, sL + sW - minR));
            _rw = (sL + sW) - newL;
            _rx = newL;
        }
        /// <summary>
        /// Same as ResizeLeft on the vertical axis, keeping the bottom edge fixed.
        /// </summary>
        private void ResizeTop(double sT, double sH, double dy, double minR)
        {
            double newT = Math.Max(0, Math.Min(sT + dy / _displayH, sT + sH - minR));
            _rh = (sT + sH) - newT;
            _ry = newT;
        }
        /// <summary>
        /// Width stays between the minimum and the distance to the right border; at left 0.7, a
        /// requested width of 0.5 becomes 0.3.
        /// </summary>
        private double ClampW(double w, double left, double minR)
            => Math.Max(minR, Math.Min(w, 1 - left));
        private double ClampH(double h, double top, double minR)
            => Math.Max(minR, Math.Min(h, 1 - top));

        // ============= 坐标输入 =============

        private void OnCropInputChanged(object sender, RoutedEventArgs e)
        {
            // Rebuilds the selection from the X, Y, W and H boxes, which hold natural pixels of
            // the current preview.
            if (!_uiReady || _currentPreview == null) return;
            if (!int.TryParse(CropX.Text, out int ix)) ix = 0;
            if (!int.TryParse(CropY.Text, out int iy)) iy = 0;
            if (!int.TryParse(CropW.Text, out int iw)) iw = 20;
            // Unparsable position text counts as 0, and unparsable size text as 20.
            if (!int.TryParse(CropH.Text, out int ih)) ih = 20;

            // The two divisions cancel to ix / _previewNatW. Example: natural width 1600 and X 400
            // give a fraction of 0.25 whatever the zoom.
            double invS = (double)_previewNatW / _displayW;
            double invS2 = (double)_previewNatH / _displayH;
            double x0 = ix / invS / _displayW, y0 = iy / invS2 / _displayH;
            double x1 = iw / invS / _displayW, y1 = ih / invS2 / _displayH;

            // In remove mode the typed size is snapped like SnapRemoveMode: the axis closer to
            // full is made full, starting at 0.
            if (_removeMode)
            {
                // 钳制到图片边界 + 等宽或等高（优先变化小的一方）
                double dW = Math.Abs(x1 * _displayW - _displayW);
                double dH = Math.Abs(y1 * _displayH - _displayH);
                if (dW <= dH)
                {
                    x0 = 0; x1 = 1;
                }
                else
                {
                    y0 = 0; y1 = 1;
                }
            }

            // The origin is capped at 0.999 so some width remains; the size is then clamped
            // between 20 display pixels and the space left to the border.
            _rx = Math.Max(0, Math.Min(x0, 0.999));
            _ry = Math.Max(0, Math.Min(y0, 0.999));
            _rw = Math.Max(20.0 / _displayW, Math.Min(x1, 1 - _rx));
            _rh = Math.Max(20.0 / _displayH, Math.Min(y1, 1 - _ry));
            RenderSelection();
            UpdateInfo();
        }

        // ============= 缩放（滚轮）=============

        private void OnWheelZoom(object sender, MouseWheelEventArgs e)
        {
            if (_currentPreview == null) return;   // 无图时滚轮不参与缩放
            e.Handled = true;
            // Each wheel notch changes zoom by 0.1 whatever the delta size; from 1.0 one notch up
            // gives 1.1, shown as 110%.
            double newZoom = e.Delta > 0 ? _zoom + 0.1 : _zoom - 0.1;
            _zoom = Math.Max(0.1, Math.Min(5.0, newZoom));
            RecomputeLayout();
            ApplyZoomLabel();
            UpdateInfo();
        }

        private void ApplyZoomLabel()
        {
            // Zoom is shown as a rounded percentage: 0.3 gives "30%".
            InfoScale.Text = $"{Math.Round(_zoom * 100)}%";
        }

        // ============= 操作按钮 =============

        private void OnConfirm(object sender, RoutedEventArgs e)
        {
            if (_currentPreview == null) return;
            // Enforces the same 20 display-pixel minimum as dragging; typed values are clamped to
            // it as well.
            if (_rw * _displayW < 20 || _rh * _displayH < 20)
            {
                MessageBox.Show("裁剪区域过小，请调整到更大的区域。", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (_removeMode)
            {
                // A remove step is accepted only if it spans full width or full height within 1
                // display pixel.
                bool sameW = Math.Abs(_rw * _displayW - _displayW) < 1.0;
                bool sameH = Math.Abs(_rh * _displayH - _displayH) < 1.0;
                if (!sameW && !sameH)
                {
                    MessageBox.Show("删除模式下，选中区域必须与图片等宽或等高！",
                        "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // The step's fractions refer to the preview it was drawn on, which is the result of
            // all earlier steps.
            _steps.Add(new ClipStep(_rx, _ry, _rw, _rh, _removeMode));
            var src = _files[_baseIndex];
            // The whole step list is replayed from the base record's original pixels, together
            // with the current corner settings, rather than applied to the current preview.
            var result = ApplyChain(src);
            if (result == null) return;

            // 把结果作为新基准
            _currentPreview = result;
            // The result is the new reference size, so later selections and pixel readouts are
            // measured on the cropped image.
            _previewNatW = result.PixelWidth;
            _previewNatH = result.PixelHeight;

            PreviewImage.Source = _currentPreview;
            // The next step starts from a full selection of the new result.
            _rx = 0; _ry = 0; _rw = 1; _rh = 1;
            ComputeFit();
            RecomputeLayout();
            SaveBtn.IsEnabled = true;
            SaveBtn.Opacity = 1;
            UpdateInfo();
        }

        private void OnReset(object sender, RoutedEventArgs e)
        {
            if (_files.Count == 0) return;
            // Reloads the unmodified base bitmap, which also clears the steps and disables Save.
            // The record in _files was never replaced by a crop.
            LoadBasePreview();
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            // Save needs at least one confirmed step.
            if (_steps.Count == 0 || _files.Count == 0) return;

            double corner = EffectiveCorner();
            byte mask = CornerMask();

            // A single file goes through a save-file dialog; several files go to folders chosen
            // through ExportTarget.
            if (_files.Count == 1)
            {
                var src = _files[0];
                var result = ApplyChain(src, _steps, corner, mask);
                if (result == null) return;
                string? dst = ExportTarget.SinglePath(src.Path, src.Name, ".png",
                    "保存裁剪结果", "PNG 图片|*.png|所有文件|*.*");
                if (dst == null) return;
                BitmapTools.SavePng(result, dst);
            }
            else
            {
                // Returns one output folder per file, indexed like _files; null means the user
                // cancelled.
                string[]? outDirs = ExportTarget.BatchDirectories(
                    _files.Select(f => f.Path).ToList(), "选择保存裁剪结果的文件夹");
                if (outDirs == null) return;
                for (int i = 0; i < _files.Count; i++)
                {
                    var src = _files[i];
                    // Each file gets the same fractional steps, so the crops land at the same
                    // relative positions on images of different sizes.
                    var result = ApplyChain(src, _steps, corner, mask);
                    if (result == null) continue;
                    string dst = ExportTarget.UniqueFilePath(outDirs[i],
                        ExportTarget.BuildFileName(src.Name, ".png"));
                    try { BitmapTools.SavePng(result, dst); } catch { /* 单文件失败不中断 */ }
                }
            }
        }

        /// <summary>把 Rust 裁剪 + 圆角链应用到原生图。</summary>
        private static BitmapSource? ApplyChain(
            ClipSource source,
            IReadOnlyList<ClipStep>? steps = null,
            double? corner = null, byte? mask = null)
        {
            // Steps become the native struct with float fractions, and Remove becomes 1 or 0; no
            // steps gives an empty array, so only the corner pass applies.
            var ic = (steps ?? Array.Empty<ClipStep>())
                .Select(s => new RustApi.IcStep
                {
                    X = (float)s.X,
                    Y = (float)s.Y,
                    W = (float)s.W,
                    H = (float)s.H,
                    Remove = s.Remove ? 1 : 0,
                })
                .ToArray();
            // Works on the record's original BGRA pixels and reports the output size through nw
            // and nh.
            var pixels = RustApi.ApplyClipChain(
                source.Pixel.Bgra, source.Width, source.Height,
                ic, corner ?? 0, mask ?? 0, out int nw, out int nh);
            // A null pixel buffer from the native call becomes null, and callers skip that image.
            return pixels != null ? BitmapTools.FromPbgra(pixels, nw, nh) : null;
        }

        /// <summary>用当前累积步骤与圆角设置处理指定图片</summary>
        private BitmapSource? ApplyChain(ClipSource source)
            => ApplyChain(source, _steps, EffectiveCorner(), CornerMask());

        // ============= 图片底色 =============

        private void OnBackdropToggle(object sender, RoutedEventArgs e)
            => BackdropPanel.Visibility = BackdropPanel.Visibility == Visibility.Visible
                ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Choosing the checker stops following the theme; the stored colour is kept for a later
        /// colour choice.
        /// </summary>
        private void OnBackdropChecker(object sender, RoutedEventArgs e)
        {
            _followTheme = false;
            _checker = true;
            ApplyBackdropBrush();
        }

        private void OnBackdropPreset(object sender, RoutedEventArgs e)
        {
            // A preset button's own background colour is the chosen colour; buttons without a
            // solid brush are ignored.
            if ((sender as Button)?.Background is not SolidColorBrush brush) return;
            _followTheme = false;
            _checker = false;
            SetBackdrop(brush.Color);
        }

        private void OnBackdropCustom(object sender, RoutedEventArgs e)
        {
            var picked = ColorWheelDialog.Pick(Window.GetWindow(this), _backdrop);
            if (picked == null) return;
            _followTheme = false;
            _checker = false;
            // Keeps the current alpha and takes only R, G and B from the picker.
            SetBackdrop(WpfColor.FromArgb(_backdrop.A, picked.Value.R, picked.Value.G, picked.Value.B));
        }

        private void SetBackdrop(WpfColor c)
        {
            _backdrop = c;
            ApplyBackdropBrush();
        }

        private void ApplyBackdropBrush()
        {
            // The container, the toolbar dot and the panel swatch all show the same backdrop.
            CropContainer.Background = _checker
                ? (WpfBrush)FindResource("CheckerLightBrush")
                : new SolidColorBrush(_backdrop);
            BackdropDot.Background = _checker
                ? (WpfBrush)FindResource("CheckerLightBrush")
                : new SolidColorBrush(_backdrop);
            BackdropSwatch.Background = _checker
                ? (WpfBrush)FindResource("CheckerLightBrush")
                : new SolidColorBrush(_backdrop);
        }

        public void ApplySystemTheme(bool isDark)
        {
            // Runs only while the backdrop still follows the theme; a checker or manual colour
            // survives theme changes.
            if (!_followTheme) return;
            SetBackdrop(Theme.PreviewColor);
        }

        // ============= 信息条 =============

        private void InfoPosition(string text) => InfoPos.Text = text;

        /// <summary>
        /// Refreshes the info bar and writes the selection back to the X, Y, W and H boxes in
        /// natural pixels.
        /// </summary>
        private void UpdateInfo()
        {
            if (!_uiReady) return;

            InfoMode.Text = _removeMode ? "删除模式" : "保留模式";
            InfoMode.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");

            double dimW = _rw * _displayW;
            double dimH = _rh * _displayH;
            // Position and size here are display pixels and change with zoom.
            InfoPos.Text = $"{Math.Round(_rx * _displayW)} / {Math.Round(_ry * _displayH)}";
            InfoSize.Text = $"{Math.Round(dimW)} / {Math.Round(dimH)}";

            // Real size in natural pixels: _rw 0.5 on a 1600-wide preview gives 800.
            int realW = (int)Math.Round(_rw * _previewNatW);
            int realH = (int)Math.Round(_rh * _previewNatH);
            InfoReal.Text = $"{realW} / {realH}";
            InfoRatio.Text = FormatRatio(realW, realH);

            double c = EffectiveCorner();
            // Invariant culture keeps the decimal format the same in every locale.
            InfoCorner.Text = c > 0 ? c.ToString(System.Globalization.CultureInfo.InvariantCulture) : "0";

            if (_previewNatW > 0 && _previewNatH > 0 && _displayW > 0 && _displayH > 0)
            {
                // The box values reduce to fraction times natural size: _rx 0.25 on a 1600-wide
                // preview gives X 400.
                double invS = _previewNatW / _displayW;
                double invS2 = _previewNatH / _displayH;
                CropX.Text = Math.Round(_rx * _displayW * invS).ToString();
                CropY.Text = Math.Round(_ry * _displayH * invS2).ToString();
                CropW.Text = Math.Round(dimW * invS).ToString();
                CropH.Text = Math.Round(dimH * invS2).ToString();
            }
        }

        /// <summary>
        /// Near-matches snap to common ratios: 1920×1080 gives "16 : 9" and 1000×750 gives "4 : 3";
        /// otherwise the ratio is reduced, as in 300×200 giving "3 : 2".
        /// </summary>
        private static string FormatRatio(int w, int h)
        {
            if (w <= 0 || h <= 0) return "- : -";
            if (w == h) return "1 : 1";
            if (Math.Abs((double)w / h - 4.0 / 3) < 0.01) return "4 : 3";
            if (Math.Abs((double)w / h - 16.0 / 9) < 0.01) return "16 : 9";
            int g = Gcd(w, h);
            return $"{w / g} : {h / g}";
        }

        /// <summary>
        /// Euclid's algorithm: Gcd(300, 200) goes to Gcd(200, 100), then Gcd(100, 0), which is 100.
        /// </summary>
        private static int Gcd(int a, int b) => b == 0 ? a : Gcd(b, a % b);

        /// <summary>
        /// Confirm and reset are greyed out and disabled together; save is handled separately by
        /// the step count.
        /// </summary>
        private void EnableOps(bool on)
        {
            ConfirmBtn.IsEnabled = on;
            ConfirmBtn.Opacity = on ? 1 : 0.5;
            ResetBtn.IsEnabled = on;
            ResetBtn.Opacity = on ? 1 : 0.5;
        }

        // ============= 拖放 =============

        private void OnDragOver(object sender, DragEventArgs e)
        {
            // Shows the copy cursor only for file drops, and marks the event handled so no other
            // element changes the effect.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy
                : DragDropEffects.None;
            e.Handled = true;
        }

        private void OnDrop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] dropped) return;
            // The extension filter applies only to files found inside dropped folders; files
            // dropped directly are passed on unfiltered.
            string[] exts = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tiff", ".webp" };
            var paths = new List<string>();
            foreach (var d in dropped)
            {
                // Only a dropped folder's own files are taken, not those in subfolders.
                if (File.Exists(d))
                    paths.Add(d);
                else if (Directory.Exists(d))
                    paths.AddRange(Directory.GetFiles(d)
                        .Where(p => exts.Contains(Path.GetExtension(p).ToLowerInvariant())));
            }
            if (paths.Count > 0) AddFiles(paths);
        }

        // ============= 换页：清状态重置 =============

        public void ResetPage()
        {
            // Returns the page to its initial state: no files, zoom 1, corners off with radius 25
            // and all four corners checked, and a theme-following backdrop.
            _files.Clear();
            _steps.Clear();
            _baseIndex = 0;
            _zoom = 1.0;
            _rx = 0; _ry = 0; _rw = 1; _rh = 1;
            CornerEnabled.IsChecked = false;
            CornerRadiusInput.Text = "25";
            CornerTL.IsChecked = true;
            CornerTR.IsChecked = true;
            CornerBL.IsChecked = true;
            CornerBR.IsChecked = true;
            SaveBtn.IsEnabled = false;
            SaveBtn.Opacity = 0.5;
            _followTheme = true;
            _checker = false;
            SetBackdrop(Theme.PreviewColor);
            ApplyZoomLabel();
            ResetAll();          // 清预览态
            RefreshBaseBadges(); // _files 已空，同步基准标记
            UpdateFilesEmpty();  // 双保险
        }

        /// <summary>按状态切换画背景</summary>
        internal static void StateColors(Border border, TextBlock icon, TextBlock text, bool selected)
        {
            // Uses resource references so the mode label colours update when the theme brushes
            // change.
            if (selected)
            {
                border.SetResourceReference(Control.BackgroundProperty, "AccentSoftBrush");
                border.SetResourceReference(Control.BorderBrushProperty, "AccentLineBrush");
                icon.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
                text.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            }
            else
            {
                border.SetResourceReference(Control.BackgroundProperty, "InputBrush");
                border.SetResourceReference(Control.BorderBrushProperty, "BorderStrongBrush");
                icon.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
                text.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            }
        }

        /// <summary>
        /// Loads one file, sets rounded corners of radius 24 and an inset selection, then confirms
        /// it as one step.
        /// </summary>
        internal void PrepareForSnapshot(string path)
        {
            AddFiles(new[] { path });
            // Stops if nothing was loaded, so no step is confirmed without a preview.
            if (_currentPreview == null) return;
            CornerEnabled.IsChecked = true;
            CornerRadiusInput.Text = "24";
            // An 8 percent inset on every side: origin 0.08 and size 0.84 leaves equal margins.
            _rx = 0.08; _ry = 0.08; _rw = 0.84; _rh = 0.84;
            RenderSelection();
            UpdateInfo();
            OnConfirm(this, new RoutedEventArgs());
        }
    }
}
