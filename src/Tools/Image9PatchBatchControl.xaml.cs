/*
 * Loads a batch of images, lets the user mark nine-patch stretch segments and content padding on
 * one chosen base image, previews the result stretched three ways, and exports every image as a
 * .9.png, either alone or in a zip, using that one set of settings. The shared state is the sorted
 * _items list, _baseIndex into it, and _st, the stretch settings for the base image; _st is null
 * exactly when no images are loaded. Loading goes HandleFiles → InitSegsForBase → RenderAll →
 * UpdateAfterEdit, which redraws the editor canvas, the info text, the previews, the segment rows
 * and the padding boxes. Text boxes, presets, double-clicks and drags on the editor canvas change
 * _st, pass it through RustApi clamping, then redraw. Nine-slice rendering, target sizes and the
 * final nine-patch pixels all come from RustApi; this class converts pixels to and from WPF
 * bitmaps.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using JallaVo.Controls;
using JallaVo.Core;

namespace JallaVo.Tools
{
    public partial class Image9PatchBatchControl : UserControl, IThemeAwarePage
    {
        /// <summary>
        /// One loaded image. Bgra holds straight (non-premultiplied) BGRA32 bytes made once at load
        /// time, and W/H repeat the pixel size so the code can read them without touching the
        /// BitmapSource.
        /// </summary>
        private class ImageItem
        {
            public string Name = "";
            public string Path = "";
            public long Size;
            public BitmapSource Image;
            public byte[] Bgra = Array.Empty<byte>();
            public int W, H;
        }

        /// <summary>
        /// Holds the controls of one preview card, so one loop can drive all three cards. Mode is
        /// the string passed to GetTargetSize, and Custom, when set, replaces the computed target
        /// size with the width and height typed into that card's size editor.
        /// </summary>
        private class PreviewRef
        {
            public string Mode = "";
            public Image Image;
            public TextBlock Empty;
            public TextBlock Dims;
            public StackPanel Editor;
            public TextBox W, H;
            public (int, int)? Custom;
            public Border Surface;
        }

        /// <summary>
        /// Used twice: as the gap between stacked cards in single-column layout, and as the offset
        /// of the image inside the rendered editor canvas. Hit testing, dragging and double-click
        /// code all subtract it before dividing by _zoom.
        /// </summary>
        private const int MARGIN = 10;
        /// <summary>
        /// Thickness in canvas pixels of the segment bars drawn just outside the image's top and
        /// left edges. It also sets the height of the double-click band for splitting segments and
        /// the minimum on-screen margin AddSeg keeps around a new segment.
        /// </summary>
        private const int SEG_BAR = 6;
        /// <summary>
        /// Largest side in pixels of a preview bitmap; bigger targets are scaled down to fit this,
        /// and smaller ones are never scaled up.
        /// </summary>
        private const int PREVIEW_CAP = 360;

        /// <summary>
        /// Limits preview refreshes while dragging. The Tick handler stops the timer, so each drag
        /// movement after an idle spell leads to one preview render about 60 ms later instead of
        /// one per mouse event.
        /// </summary>
        private readonly DispatcherTimer _previewTimer = new() { Interval = TimeSpan.FromMilliseconds(60) };

        private readonly List<ImageItem> _items = new();
        private int _baseIndex;
        private NinePatchStretch _st;
        /// <summary>
        /// _mult is the preview stretch factor, _exportScale the factor applied to exported images,
        /// and _zoom the factor from base-image pixels to editor-canvas pixels.
        /// </summary>
        private double _mult = 2, _exportScale = 1, _zoom = 1;
        private Color _backdrop = Theme.PreviewColor;
        /// <summary>
        /// Stays true until the user picks a backdrop colour by hand; after that, theme changes
        /// leave the backdrop alone.
        /// </summary>
        private bool _followTheme = true;
        /// <summary>
        /// Guards the event handlers, which can fire while XAML is still building the controls or
        /// while ResetPage writes default texts into input boxes.
        /// </summary>
        private bool _uiReady;
        /// <summary>
        /// In 1px mode every stretch segment is exactly one pixel wide (B = A + 1), and the end
        /// boxes in the segment list are read-only.
        /// </summary>
        private bool _onePx = true;
        /// <summary>
        /// Guide handle grabbed on mouse-down, or null. axis is "h", "v" or "pad"; zone is 0, 1 or
        /// 2 to match; index is the segment index; key is 0 for a segment's start and 1 for its
        /// end, or 0–3 for the left, right, top and bottom padding lines.
        /// </summary>
        private (string axis, int zone, int index, int key)? _drag;
        private Point _dragStart;
        private bool _dragMoved;
        /// <summary>
        /// End-point text boxes of the segment rows, keyed by (axis, segment index), so that a
        /// 1px-mode edit of a start value can write the matching end value back into its box.
        /// </summary>
        private readonly Dictionary<(string, int), TextBox> _bBoxes = new();

        /// <summary>
        /// Mode of the preview card whose size editor was opened last; OnDimOk and OnDimReset act
        /// on the card with this mode.
        /// </summary>
        private string _activeDimMode;
        private bool _middleSingle;
        /// <summary>
        /// Farthest distance, in editor-canvas pixels, at which a click or hover still picks up a
        /// guide line.
        /// </summary>
        private int _dragHitDist = 10;

        private readonly List<PreviewRef> _previews = new();

        public Image9PatchBatchControl()
        {
            InitializeComponent();

            // The three preview cards, in the order they are rendered and hit-tested. Their Mode
            // strings pick the sizing rule in GetTargetSize.
            _previews.Add(new PreviewRef
            {
                Mode = "proportional",
                Image = PreviewProp,
                Empty = EmptyProp,
                Dims = DimsProp,
                Editor = EditorProp,
                W = DimWProp,
                H = DimHProp,
                Surface = PreviewSurfaceProp
            });
            _previews.Add(new PreviewRef
            {
                Mode = "long",
                Image = PreviewLong,
                Empty = EmptyLong,
                Dims = DimsLong,
                Editor = EditorLong,
                W = DimWLong,
                H = DimHLong,
                Surface = PreviewSurfaceLong
            });
            _previews.Add(new PreviewRef
            {
                Mode = "wide",
                Image = PreviewWide,
                Empty = EmptyWide,
                Dims = DimsWide,
                Editor = EditorWide,
                W = DimWWide,
                H = DimHWide,
                Surface = PreviewSurfaceWide
            });


            // When the editor area resizes, the zoom is fitted again so the base image fills the
            // new space.
            EditorSurface.SizeChanged += (_, _) =>
            {
                if (_items.Count > 0 && _st != null) { _zoom = ComputeFit(_items[_baseIndex].W, _items[_baseIndex].H); RenderEditor(); }
            };
            // Checks again whether images are loaded, because the list may have been emptied
            // during the 60 ms wait.
            _previewTimer.Tick += (_, _) => { _previewTimer.Stop(); if (_uiReady && _items.Count > 0 && _st != null) RenderPreviewAll(); };
            MiddleGrid.SizeChanged += (_, _) => ApplyMiddleLayout();
            // Set before ApplySystemTheme so the first backdrop is applied. With no images loaded,
            // the RenderEditor call inside it only clears the editor image.
            _uiReady = true;
            ApplySystemTheme(Theme.IsDark);

            // Matches the switch to the _onePx default. While no image is loaded, OnOnePxChanged
            // returns before touching any segments.
            OnePxSwitch.IsChecked = true;

            // Registers RestoreLastSelection with a check that reports whether this page already
            // has images.
            JallaVo.Core.SelectionRestore.Attach(this, () => _items.Count > 0, RestoreLastSelection);
        }

        /// <summary>切换工具后恢复当前图片集的选择状态。</summary>
        private void RestoreLastSelection()
        {
            // Reloads the paths saved by HandleFiles. Files that have since been deleted are
            // dropped by HandleFiles' File.Exists filter.
            var paths = JallaVo.Core.LastSelection.GetImages();
            if (paths.Count > 0) HandleFiles(paths);
        }

        /// <summary>中间四张卡片（基础图编辑 / 三个预览）在足够宽时按 2×2 排列，较窄时改为单列纵向叠加。</summary>
        private void ApplyMiddleLayout()
        {
            if (MiddleGrid == null) return;
            double w = MiddleGrid.ActualWidth;
            // Skipped before layout gives the grid a width. The cached _middleSingle flag means
            // the grid is rebuilt only when the width crosses the 560 px threshold, not on every
            // resize.
            if (w <= 0) return;
            bool single = w < 560;
            if (single == _middleSingle) return;
            _middleSingle = single;

            MiddleGrid.RowDefinitions.Clear();
            MiddleGrid.ColumnDefinitions.Clear();
            var cards = new[] { CardEditor, CardProp, CardLong, CardWide };
            if (single)
            {
                // Single column: each card gets an auto-height row and a 300 px minimum height, so
                // the page scrolls rather than squashing the cards. Every card except the last
                // gets a MARGIN gap below it.
                for (int i = 0; i < cards.Length; i++) MiddleGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                MiddleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                for (int i = 0; i < cards.Length; i++)
                {
                    Grid.SetRow(cards[i], i);
                    Grid.SetColumn(cards[i], 0);
                    cards[i].Margin = new Thickness(0, 0, 0, i == cards.Length - 1 ? 0 : MARGIN);
                    cards[i].MinHeight = 300;
                }
            }
            else
            {
                MiddleGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                MiddleGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                MiddleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                MiddleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                (int r, int c)[] pos = { (0, 0), (0, 1), (1, 0), (1, 1) };
                // Margins of 5 on the inner sides of each quadrant add up to a 10 px gutter
                // between cards, with nothing on the outer edges.
                var m = new[] { new Thickness(0, 0, 5, 5), new Thickness(5, 0, 0, 5), new Thickness(0, 5, 5, 0), new Thickness(5, 5, 0, 0) };
                for (int i = 0; i < cards.Length; i++)
                {
                    Grid.SetRow(cards[i], pos[i].r);
                    Grid.SetColumn(cards[i], pos[i].c);
                    cards[i].Margin = m[i];
                    cards[i].MinHeight = 0;
                }
            }
        }

        // ---------- 总画布背景 + 切换条 ----------
        private void ApplyBackdrop(Color c)
        {
            // Colours the swatch, the editor surface and all three preview surfaces, then renders
            // the editor again because the backdrop is painted into the editor bitmap itself.
            _backdrop = c;
            var b = new SolidColorBrush(c);
            BackdropDot.Background = b;
            EditorSurface.Background = b;
            foreach (var p in _previews) p.Surface.Background = b;
            RenderEditor();
        }

        /// <summary>跟随主窗体主题：未被用户手动取色覆盖时换预览面板底色。</summary>
        public void ApplySystemTheme(bool isDark)
        {
            // The isDark argument is not read; the colour comes from Theme.PreviewColor, and only
            // while the user has not chosen a backdrop by hand.
            if (_followTheme) ApplyBackdrop(Theme.PreviewColor);
        }

        // ---------- 文件操作 ----------
        private void OnPick(object s, RoutedEventArgs e)
        {
            if (!_uiReady) return;
            var dlg = new OpenFileDialog
            {
                Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tiff;*.webp",
                Title = "选择图片（可多选）",
                Multiselect = true
            };
            // Multiselect returns all chosen paths, and HandleFiles filters and deduplicates them.
            if (dlg.ShowDialog() == true) HandleFiles(dlg.FileNames);
        }

        private void OnDrop(object s, DragEventArgs e)
        {
            if (!_uiReady) return;
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Dropped folders, and files whose extension IsImage does not accept, are dropped
                // later by HandleFiles.
                var files = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (files != null && files.Length > 0) HandleFiles(files);
            }
        }

        private void OnDragOver(object s, DragEventArgs e)
        {
            // Shows the copy cursor only for file drops, and marks the event handled so the
            // default drag handling does not override it.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private static BitmapSource LoadImage(string path)
        {
            // OnLoad caching decodes the whole image before the using block closes the file
            // stream, and Freeze makes the frame read-only so it can be shared freely.
            using var fs = File.OpenRead(path);
            var frame = BitmapFrame.Create(fs, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            frame.Freeze();
            return frame;
        }

        private void HandleFiles(IEnumerable<string> paths)
        {
            // Only existing files with an accepted extension pass. If none pass, the user sees a
            // notice and the current list is left alone.
            var valid = paths.Where(p => File.Exists(p) && IsImage(p)).ToList();
            if (valid.Count == 0) { MessageBox.Show("请选择有效的图片文件。", "提示"); return; }

            // Counts a file as already loaded when an item has the same file name and byte size,
            // regardless of folder. So the same image from two folders is loaded once, and an
            // edited file of equal size is also treated as a duplicate.
            var newOnes = valid.Where(p =>
            {
                var fi = new FileInfo(p);
                return !_items.Any(it => it.Name == Path.GetFileName(p) && it.Size == fi.Length);
            }).ToList();
            if (newOnes.Count == 0) { MessageBox.Show("所有文件已存在。", "提示"); return; }

            int before = _items.Count;
            foreach (var p in newOnes)
            {
                try
                {
                    var src = LoadImage(p);
                    // An image with a zero dimension is skipped. A decode or read error is
                    // swallowed by the empty catch, so bad files drop out and the rest still load.
                    if (src.PixelWidth < 1 || src.PixelHeight < 1) continue;
                    _items.Add(new ImageItem
                    {
                        Name = Path.GetFileName(p),
                        Path = p,
                        Size = new FileInfo(p).Length,
                        Image = src,
                        Bgra = StraightBgra(src),
                        W = src.PixelWidth,
                        H = src.PixelHeight,
                    });
                }
                catch { }
            }
            // Nothing new could be loaded, so the current state and UI stay as they are.
            if (_items.Count == before) return;

            // Sorting happens after adding, so _baseIndex is reset only when the list was empty
            // before. Otherwise it is moved to the base image's new position.
            var baseItem = before > 0 ? _items[_baseIndex] : null;
            // Natural order puts "icon2" before "icon10".
            _items.Sort((a, b) => NaturalCompare(a.Name, b.Name));
            if (baseItem != null) _baseIndex = _items.IndexOf(baseItem);

            // The first batch into an empty list gets fresh default segments and a fitted zoom.
            // Later batches keep the base image and its segments.
            if (before == 0 && _items.Count > 0)
            {
                _baseIndex = 0;
                _st = InitSegsForBase(_items[_baseIndex].W, _items[_baseIndex].H);
                _zoom = ComputeFit(_items[_baseIndex].W, _items[_baseIndex].H);
            }

            // Saves the full path list, so RestoreLastSelection can rebuild the set after a tool
            // switch.
            LastSelection.SetImages(_items.Select(it => it.Path));
            UpdateFileList();
            UpdateRatioWarning();
            RenderAll();
        }

        /// <summary>
        /// Lower-casing makes the check case-insensitive, so "A.PNG" is accepted.
        /// </summary>
        private static bool IsImage(string p) =>
            Path.GetExtension(p).ToLower() is ".png" or ".jpg" or ".bmp" or ".gif" or ".jpeg" or ".tiff" or ".webp";

        /// <summary>
        /// Walks both strings together. Runs of digits are compared by numeric value, and all other
        /// characters by ordinal char code, so letter case matters ('B' comes before 'a'). If one
        /// string is a prefix of the other by this walk, the shorter one comes first. Example:
        /// "img9" and "img10" match up to the digits, then 9 &lt; 10, so "img9" sorts first.
        /// </summary>
        private static int NaturalCompare(string a, string b)
        {
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    int ei = i; while (ei < a.Length && char.IsDigit(a[ei])) ei++;
                    int ej = j; while (ej < b.Length && char.IsDigit(b[ej])) ej++;
                    long na = long.TryParse(a.Substring(i, ei - i), out var x) ? x : 0;
                    long nb = long.TryParse(b.Substring(j, ej - j), out var y) ? y : 0;
                    // Equal numbers written differently, such as "007" and "7", fall through and
                    // the walk goes on after both digit runs.
                    if (na != nb) return na.CompareTo(nb);
                    i = ei; j = ej;
                }
                else
                {
                    if (a[i] != b[j]) return a[i].CompareTo(b[j]);
                    i++; j++;
                }
            }
            return a.Length.CompareTo(b.Length);
        }

        private void UpdateFileList()
        {
            // Rebuilds the whole list each time, so the base badge, the handlers and the captured
            // indices always match the current _items order.
            FileList.Children.Clear();
            if (_items.Count == 0)
            {
                var empty = new TextBlock { Text = "未选择任何图片", TextAlignment = TextAlignment.Center, Padding = new Thickness(0, 12, 0, 0) };
                empty.SetResourceReference(TextBlock.ForegroundProperty, "TextTertiaryBrush");
                FileList.Children.Add(empty);
                return;
            }
            for (int i = 0; i < _items.Count; i++)
            {
                // A copy of the loop variable per row, so each row's SetBase and RemoveFile
                // lambdas keep that row's own index.
                int idx = i;
                var it = _items[i];
                var row = new Border { CornerRadius = new CornerRadius(9), Padding = new Thickness(9), Margin = new Thickness(0, 0, 0, 7) };
                row.SetResourceReference(Border.BackgroundProperty, "ListRowBrush");
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var thumbBorder = new Border { Width = 42, Height = 42, CornerRadius = new CornerRadius(4) };
                thumbBorder.SetResourceReference(Border.BackgroundProperty, "PreviewBrush");
                var thumb = new Image { Source = it.Image, Stretch = Stretch.UniformToFill, Width = 42, Height = 42, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                // Uniform-to-fill can overflow the 42×42 box, so the clip trims the thumbnail to a
                // rounded square.
                thumb.Clip = new RectangleGeometry(new Rect(0, 0, 42, 42), 4, 4);
                thumbBorder.Child = thumb;
                Grid.SetColumn(thumbBorder, 0);

                var info = new StackPanel { Margin = new Thickness(9, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
                var nameTb = new TextBlock { Text = it.Name, FontSize = 13, FontWeight = FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis };
                nameTb.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
                var meta = new TextBlock { Text = $"{it.W}×{it.H} | {FormatSize(it.Size)}", FontSize = 11 };
                meta.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
                info.Children.Add(nameTb);
                info.Children.Add(meta);
                Grid.SetColumn(info, 1);

                var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
                // The base image gets a plain badge; every other row gets a button that makes it
                // the base.
                if (idx == _baseIndex)
                {
                    var badge = new Button { Content = "基准图", Style = (Style)FindResource("MiniPill"), Foreground = Brushes.White, Focusable = false, Margin = new Thickness(0, 0, 5, 0) };
                    badge.SetResourceReference(Button.BackgroundProperty, "AccentBrush");
                    badge.SetResourceReference(Button.BorderBrushProperty, "AccentBrush");
                    actions.Children.Add(badge);
                }
                else
                {
                    var setBase = new Button { Content = "设为基准", Style = (Style)FindResource("MiniPill"), Focusable = false, Margin = new Thickness(0, 0, 5, 0) };
                    setBase.SetResourceReference(Button.BackgroundProperty, "InputBrush");
                    setBase.SetResourceReference(Button.BorderBrushProperty, "BorderBrush");
                    setBase.SetResourceReference(Button.ForegroundProperty, "TextPrimaryBrush");
                    setBase.Click += (_, _) => SetBase(idx);
                    actions.Children.Add(setBase);
                }
                var del = new Button { Content = "✕", FontSize = 16, Width = 24, Height = 24, Padding = new Thickness(0), Background = Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
                del.SetResourceReference(Button.ForegroundProperty, "TextTertiaryBrush");
                del.Click += (_, _) => RemoveFile(idx);
                actions.Children.Add(del);
                Grid.SetColumn(actions, 2);

                grid.Children.Add(thumbBorder);
                grid.Children.Add(info);
                grid.Children.Add(actions);
                row.Child = grid;
                FileList.Children.Add(row);
            }
        }

        private void SetBase(int index)
        {
            // Choosing the current base again does nothing, so its edited segments are not reset.
            if (!_uiReady || index < 0 || index >= _items.Count || index == _baseIndex) return;
            _baseIndex = index;
            // A new base always starts with default segments and padding, because the old segments
            // are in the old image's pixel coordinates.
            _st = InitSegsForBase(_items[_baseIndex].W, _items[_baseIndex].H);
            _zoom = ComputeFit(_items[_baseIndex].W, _items[_baseIndex].H);
            UpdateFileList();
            UpdateRatioWarning();
            RenderAll();
        }

        /// <summary>
        /// Picks the largest unit, up to GB, that keeps the value at or above 1 from the base-1024
        /// logarithm. Example: 1536 bytes gives log(1536)/log(1024) ≈ 1.06, floor 1, so "1.50 KB".
        /// The zero check comes first because Math.Log(0) is negative infinity.
        /// </summary>
        private static string FormatSize(long b)
        {
            if (b == 0) return "0 B";
            double k = 1024; var sizes = new[] { "B", "KB", "MB", "GB" };
            int i = (int)Math.Min(sizes.Length - 1, Math.Floor(Math.Log(b) / Math.Log(k)));
            return $"{b / Math.Pow(k, i):F2} {sizes[i]}";
        }

        private void UpdateRatioWarning()
        {
            // The warning needs at least two images. Every image's width-to-height ratio must be
            // within 0.001 of the base ratio to hide it; for example 100×50 (2.0) and 201×100
            // (2.01) would show it.
            if (_items.Count < 2) { RatioWarning.Visibility = Visibility.Collapsed; return; }
            double r0 = (double)_items[_baseIndex].W / _items[_baseIndex].H;
            bool allMatch = _items.All(it => Math.Abs((double)it.W / it.H - r0) < 0.001);
            RatioWarning.Visibility = allMatch ? Visibility.Collapsed : Visibility.Visible;
        }

        private void RemoveFile(int index)
        {
            if (!_uiReady || index < 0 || index >= _items.Count) return;
            // Noted before removal because the indices shift afterwards.
            bool wasBase = index == _baseIndex;
            _items.RemoveAt(index);
            // An empty list clears the settings, which makes RenderAll show the empty state and
            // disable the download buttons.
            if (_items.Count == 0) { _st = null; _baseIndex = 0; }
            else
            {
                // Removing a row above the base shifts the base up one. Example: base at 3, remove
                // index 1, base becomes 2.
                if (index < _baseIndex) _baseIndex--;
                if (wasBase)
                {
                    // When the base itself was removed, the image that moved into its slot becomes
                    // the base, or the new last image if the base was last. It gets fresh default
                    // segments.
                    _baseIndex = Math.Min(_baseIndex, _items.Count - 1);
                    _st = InitSegsForBase(_items[_baseIndex].W, _items[_baseIndex].H);
                    _zoom = ComputeFit(_items[_baseIndex].W, _items[_baseIndex].H);
                }
            }
            UpdateFileList();
            UpdateRatioWarning();
            RenderAll();
        }

        // ---------- 渲染 ----------
        private double ComputeFit(int W, int H)
        {
            // Before layout the surface reports zero size, so 320×300 is assumed. The 20 px
            // subtracted leaves room for MARGIN on both sides. Example: a 340×320 surface and a
            // 100×50 image give min(3.2, 6.0) = 3.2. The 0.01 floor keeps the zoom positive when
            // the surface is smaller than the margins.
            double cw = EditorSurface.ActualWidth > 0 ? EditorSurface.ActualWidth : 320;
            double ch = EditorSurface.ActualHeight > 0 ? EditorSurface.ActualHeight : 300;
            return Math.Max(0.01, Math.Min((cw - 20) / W, (ch - 20) / H));
        }

        private void RenderAll()
        {
            // Runs before the _uiReady check so the export-size label is kept current even during
            // ResetPage.
            UpdateExportDims();
            if (!_uiReady) return;
            if (_items.Count == 0 || _st == null)
            {
                EditorImage.Source = null;
                foreach (var p in _previews) { p.Image.Source = null; p.Empty.Visibility = Visibility.Visible; p.Dims.Text = ""; p.Custom = null; p.Editor.Visibility = Visibility.Collapsed; }
                DownloadBtn.IsEnabled = false;
                DownloadPaddedBtn.IsEnabled = false;
                return;
            }
            DownloadBtn.IsEnabled = true;
            DownloadPaddedBtn.IsEnabled = true;
            // Loaded state: enable both downloads and redraw everything that depends on _st.
            UpdateAfterEdit();
        }

        private void UpdateAfterEdit()
        {
            // Redraws every view of _st. The segment rows and padding boxes are rebuilt last, from
            // the already clamped values.
            RenderEditor();
            UpdateInfo();
            RenderPreviewAll();
            BuildSegList("h");
            BuildSegList("v");
            SyncPadInputs();
        }

        private void RenderEditor()
        {
            if (_items.Count == 0 || _st == null) { EditorImage.Source = null; return; }
            var src = _items[_baseIndex].Image;
            // _zoom maps base-image pixels to canvas pixels, and the result is a new frozen bitmap
            // each time.
            EditorImage.Source = RenderEditorVisual(src, _st.HSegs, _st.VSegs, _st.Pad, _zoom, _backdrop);
        }

        private void RenderPreviewAll()
        {
            if (_items.Count == 0 || _st == null) return;
            var baseImage = _items[_baseIndex].Image;
            int W = _items[_baseIndex].W, H = _items[_baseIndex].H;
            foreach (var p in _previews)
            {
                // A card with a Custom size keeps it even when _mult or the base image changes;
                // otherwise the size comes from the core for that card's mode.
                var (tw, th) = p.Custom ?? GetTargetSize(W, H, p.Mode, _mult);
                // Example: a target of 800×400 renders at 360/800 = 0.45 of full size. A 200×100
                // target renders at 1, never enlarged.
                double fit = Math.Min(PREVIEW_CAP / (double)Math.Max(tw, th), 1);
                p.Image.Source = NineSliceScaled(baseImage, _st.HSegs, _st.VSegs, tw, th, fit);
                p.Empty.Visibility = Visibility.Collapsed;
                p.Dims.Text = $"{tw}×{th}";
                // The accent colour marks a card whose size was typed in by hand.
                p.Dims.SetResourceReference(TextBlock.ForegroundProperty, p.Custom != null ? "AccentBrush" : "TextSecondaryBrush");
            }
        }

        private void UpdateInfo()
        {
            if (_st == null) return;
            // Lists each segment as start-end in pixels, with the total stretchable length; for
            // example segments 10-20 and 30-35 total 15 px.
            var hStr = string.Join(" · ", _st.HSegs.Select((s, i) => $"段{i + 1}: {s.A}-{s.B}px"));
            var vStr = string.Join(" · ", _st.VSegs.Select((s, i) => $"段{i + 1}: {s.A}-{s.B}px"));
            NpHInfo.Text = $"{hStr}（可拉伸 {SegSum(_st.HSegs)}px）";
            NpVInfo.Text = $"{vStr}（可拉伸 {SegSum(_st.VSegs)}px）";
            var p = _st.Pad;
            NpHpadInfo.Text = $"左 {p.Left}px · 右 {p.Right}px（对应下边缘黑线）";
            NpVpadInfo.Text = $"上 {p.Top}px · 下 {p.Bottom}px（对应右边缘黑线）";
        }

        private void BuildSegList(string axis)
        {
            if (_st == null) return;
            // The row tables hold live references to the segment objects, but each row only reads
            // its values when built; later edits go through OnSegInput.
            var segs = axis == "h" ? _st.HSegs : _st.VSegs;
            var list = axis == "h" ? HSegList : VSegList;
            int limit = axis == "h" ? _items[_baseIndex].W : _items[_baseIndex].H;
            list.Children.Clear();
            // Drops this axis' old end-box entries before the rows are rebuilt, so _bBoxes never
            // points at boxes that were thrown away.
            foreach (var k in _bBoxes.Keys.Where(k => k.Item1 == axis).ToList()) _bBoxes.Remove(k);
            for (int i = 0; i < segs.Count; i++)
            {
                int idx = i;
                var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
                var numTb = new TextBlock { Text = (i + 1).ToString(), FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
                numTb.SetResourceReference(TextBlock.ForegroundProperty, "TextTertiaryBrush");
                row.Children.Add(numTb);
                // The Tag tuple (axis, index, key) is what OnSegInput reads back to find the value
                // to change; key 0 is the start and key 1 the end.
                var aBox = new TextBox { Text = segs[i].A.ToString(), Style = (Style)FindResource("FieldStyle"), Tag = (axis, idx, 0), FontSize = 12 };
                var bBox = new TextBox { Text = segs[i].B.ToString(), Style = (Style)FindResource("FieldStyle"), Tag = (axis, idx, 1), FontSize = 12 };
                // Handlers are attached after Text is set in the initializers, so filling the
                // boxes does not fire OnSegInput.
                aBox.TextChanged += OnSegInput; bBox.TextChanged += OnSegInput;
                // 1px 模式下 B = A + 1，只读 B 并做视觉降权，避免误编辑与信息冲突
                if (_onePx)
                {
                    bBox.IsReadOnly = true;
                    bBox.IsTabStop = false;
                    bBox.Opacity = 0.65;
                    bBox.ToolTip = "1 像素模式下终点固定为起点 + 1，不可单独编辑";
                }
                _bBoxes[(axis, idx)] = bBox;
                Grid.SetColumn(aBox, 1);
                Grid.SetColumn(bBox, 3);
                row.Children.Add(aBox);
                var tilde = new TextBlock { Text = "~", VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
                tilde.SetResourceReference(TextBlock.ForegroundProperty, "TextTertiaryBrush");
                row.Children.Add(tilde);
                Grid.SetColumn(tilde, 2);
                // The (axis, index) Tag tells OnSegDelete which segment to remove.
                var del = new Button { Content = "✕", Style = (Style)FindResource("BtnGhost"), Padding = new Thickness(0), Tag = (axis, idx) };
                del.Click += OnSegDelete;
                Grid.SetColumn(del, 4);
                row.Children.Add(bBox);
                row.Children.Add(del);
                list.Children.Add(row);
            }
        }

        private void OnOnePxChanged(object s, RoutedEventArgs e)
        {
            // Read before the guard so the flag follows the switch even with no images loaded;
            // InitSegsForBase applies it when images arrive.
            _onePx = OnePxSwitch.IsChecked == true;
            if (!_uiReady || _st == null || _items.Count == 0) return;
            // Turning 1px mode on shrinks the current segments. Turning it off keeps the 1px
            // segments as they are and only makes their end boxes editable again.
            if (_onePx) ApplyOnePxToAll();
            BuildSegList("h");
            BuildSegList("v");
            RenderEditor();
            UpdateInfo();
            RenderPreviewAll();
        }

        /// <summary>开启 1px 模式时把现有拉伸段收敛为 1px 段；逻辑在 MakeOnePxSegs()，初始化也复用它。</summary>
        private void ApplyOnePxToAll()
        {
            // Shrinks both axes against the base image's size, then runs the core clamp.
            int W = _items[_baseIndex].W, H = _items[_baseIndex].H;
            _st.HSegs = MakeOnePxSegs(_st.HSegs, W);
            _st.VSegs = MakeOnePxSegs(_st.VSegs, H);
            RustApi.ClampSegs(_st.HSegs, W);
            RustApi.ClampSegs(_st.VSegs, H);
        }

        /// <summary>
        /// Turns each segment into the single pixel at its midpoint. Each pixel is pushed past the
        /// previous one's end and kept inside [0, limit). Example with limit 100: (25,75) becomes
        /// (50,51), then (80,90) becomes (85,86). When a pixel would start at limit it cannot fit,
        /// so it and all later segments are dropped. If nothing is left, one pixel at limit/2 is
        /// used instead.
        /// </summary>
        internal static List<StretchSegment> MakeOnePxSegs(List<StretchSegment> segs, int limit)
        {
            var newSegs = new List<StretchSegment>();
            int prevEnd = 0;
            foreach (var s in segs)
            {
                int mid = (s.A + s.B) / 2;
                int pos = Math.Max(prevEnd, Math.Min(mid, limit - 1));
                int end = Math.Min(pos + 1, limit);
                // Reached once prevEnd equals limit; end would not be past pos.
                if (end <= pos) break;
                newSegs.Add(new StretchSegment { A = pos, B = end });
                prevEnd = end;
            }
            if (newSegs.Count == 0)
            {
                // Fallback for an empty input or a zero limit. With limit 0 both ends are 0.
                int pos = Math.Clamp(limit / 2, 0, Math.Max(0, limit - 1));
                newSegs.Add(new StretchSegment { A = pos, B = Math.Min(limit, pos + 1) });
            }
            return newSegs;
        }

        private void OnSegInput(object s, TextChangedEventArgs e)
        {
            if (!_uiReady || _st == null) return;
            // Only the segment boxes built by BuildSegList carry this tuple Tag; anything else is
            // ignored.
            if (s is not TextBox tb || tb.Tag is not ValueTuple<string, int, int> tag) return;
            var (axis, index, key) = tag;
            var arr = axis == "h" ? _st.HSegs : _st.VSegs;
            if (index < 0 || index >= arr.Count) return;
            // Empty, non-numeric or negative text counts as 0.
            int val = int.TryParse(tb.Text, out var v) && v >= 0 ? v : 0;
            int limit = axis == "h" ? _items[_baseIndex].W : _items[_baseIndex].H;
            if (_onePx)
            {
                // In 1px mode only start edits count: the end is rewritten as start + 1, and a
                // start past limit − 1 is pulled back. Example with limit 100: typing 120 gives A
                // = 99, B = 100. An edit to the read-only end box changes nothing here before the
                // clamp.
                if (key == 0)
                {
                    if (val > limit - 1) val = Math.Max(0, limit - 1);
                    arr[index].A = val;
                    arr[index].B = Math.Min(limit, val + 1);
                    // Writing the end box fires this handler again with key 1, which in 1px mode
                    // leaves the values alone. The text comparison avoids that extra write when
                    // the text already matches.
                    if (_bBoxes.TryGetValue((axis, index), out var bBox) && bBox.Text != arr[index].B.ToString())
                        bBox.Text = arr[index].B.ToString();
                }
            }
            else
            {
                if (key == 0) arr[index].A = val;
                else arr[index].B = val;
            }
            // Start and end are set without checking each other, so the core clamp runs
            // afterwards.
            RustApi.ClampSegs(axis == "h" ? _st.HSegs : _st.VSegs, limit);
            RenderEditor();
            UpdateInfo();
            RenderPreviewAll();
        }

        private void OnSegDelete(object s, RoutedEventArgs e)
        {
            if (!_uiReady || _st == null) return;
            if (s is not Button b || b.Tag is not ValueTuple<string, int> tag) return;
            var (axis, index) = tag;
            var arr = axis == "h" ? _st.HSegs : _st.VSegs;
            // Every axis keeps at least one stretch segment.
            if (arr.Count <= 1) { MessageBox.Show("至少保留一个拉伸段。", "提示"); return; }
            arr.RemoveAt(index);
            RustApi.ClampSegs(arr, axis == "h" ? _items[_baseIndex].W : _items[_baseIndex].H);
            UpdateAfterEdit();
        }

        private void OnAddHSeg(object s, RoutedEventArgs e) => AddSeg("h");
        private void OnAddVSeg(object s, RoutedEventArgs e) => AddSeg("v");
        /// <summary>
        /// Finds the uncovered stretches between segments, plus the one after the last segment, and
        /// puts the new segment in the middle of the longest one, inserted in place to keep the
        /// list ordered. A margin of about SEG_BAR screen pixels is left on each side so its bar
        /// does not touch its neighbours. Example: limit 100, segment (20,40), zoom 2 gives gaps
        /// (0,20) and (40,100). The longer one is 60 px, the margin is 3, the inner length 54, the
        /// new segment 27 px long at (56,83), inserted at index 1.
        /// </summary>
        private void AddSeg(string axis)
        {
            if (!_uiReady || _st == null) return;
            var segs = axis == "h" ? _st.HSegs : _st.VSegs;
            int limit = axis == "h" ? _items[_baseIndex].W : _items[_baseIndex].H;
            var gaps = new List<(int start, int end, int insertIdx)>();
            int cur = 0;
            for (int i = 0; i < segs.Count; i++)
            {
                if (segs[i].A > cur) gaps.Add((cur, segs[i].A, i));
                cur = Math.Max(cur, segs[i].B);
            }
            if (cur < limit) gaps.Add((cur, limit, segs.Count));

            // The seed (0,0,0) is returned only when there are no gaps. Because of the >= test,
            // the last of several equally long gaps wins.
            var maxGap = gaps.Aggregate((start: 0, end: 0, insertIdx: 0), (best, item) => item.end - item.start >= best.end - best.start ? item : best);
            if (maxGap.start == 0 && maxGap.end == 0)
            {
                MessageBox.Show("没有足够的空白区域添加新段，请先调整或删除现有拉伸段。", "提示");
                return;
            }

            int gapLen = maxGap.end - maxGap.start;
            // A gap under 3 px cannot hold a margin on both sides plus one pixel.
            if (gapLen < 3) { MessageBox.Show("没有足够的空白区域添加新段，请先调整或删除现有拉伸段。", "提示"); return; }

            // The margin is capped at (gapLen − 1) / 3 so that small gaps still leave room inside
            // for the segment.
            int marginPx = Math.Min(Math.Max(1, (int)Math.Ceiling(SEG_BAR / Math.Max(_zoom, 0.1))), Math.Max(1, (gapLen - 1) / 3));
            int innerLen = gapLen - marginPx * 2;
            int segLen = _onePx ? 1 : Math.Max(1, innerLen / 2);
            int newStart = maxGap.start + marginPx + (innerLen - segLen) / 2;
            int newEnd = Math.Min(maxGap.end - marginPx, newStart + segLen);

            segs.Insert(maxGap.insertIdx, new StretchSegment { A = newStart, B = newEnd });
            RustApi.ClampSegs(segs, limit);
            UpdateAfterEdit();
        }

        private void OnNormalPreset(object s, RoutedEventArgs e)
        {
            if (!_uiReady || _st == null || _items.Count == 0) return;
            // The button Tag holds a fraction: 0 means "stretch everything", and f means a segment
            // from f to 1 − f of each side.
            double f = double.Parse(((Button)s).Tag.ToString());
            int W = _items[_baseIndex].W, H = _items[_baseIndex].H;
            if (_onePx)
            {
                // In 1px mode a preset becomes one pixel at fraction f, or at the centre for f =
                // 0. Example: W = 200, f = 0.25 gives (50,51).
                double t = f == 0 ? 0.5 : f;
                int ax = Math.Clamp((int)Math.Round(W * t), 0, Math.Max(0, W - 1));
                int ay = Math.Clamp((int)Math.Round(H * t), 0, Math.Max(0, H - 1));
                _st.HSegs = new List<StretchSegment> { new() { A = ax, B = Math.Min(W, ax + 1) } };
                _st.VSegs = new List<StretchSegment> { new() { A = ay, B = Math.Min(H, ay + 1) } };
            }
            else if (f == 0)
            {
                _st.HSegs = new List<StretchSegment> { new() { A = 0, B = W } };
                _st.VSegs = new List<StretchSegment> { new() { A = 0, B = H } };
            }
            else
            {
                // Example: W = 200, f = 0.25 gives the single segment (50,150).
                _st.HSegs = new List<StretchSegment> { new() { A = (int)Math.Round(W * f), B = (int)Math.Round(W * (1 - f)) } };
                _st.VSegs = new List<StretchSegment> { new() { A = (int)Math.Round(H * f), B = (int)Math.Round(H * (1 - f)) } };
            }
            RustApi.ClampSegs(_st.HSegs, W); RustApi.ClampSegs(_st.VSegs, H);
            UpdateAfterEdit();
        }

        private void OnPadChanged(object s, TextChangedEventArgs e)
        {
            if (!_uiReady || _st == null || _items.Count == 0) return;
            // Every box is read on each change; bad or negative text counts as 0, and the core
            // then clamps the padding to the image.
            _st.Pad.Left = ParsePad(PadLeft); _st.Pad.Right = ParsePad(PadRight);
            _st.Pad.Top = ParsePad(PadTop); _st.Pad.Bottom = ParsePad(PadBottom);
            RustApi.ClampPad(_st.Pad, _items[_baseIndex].W, _items[_baseIndex].H);
            RenderEditor(); UpdateInfo(); RenderPreviewAll();
        }

        private static int ParsePad(TextBox b) => int.TryParse(b.Text, out var v) && v >= 0 ? v : 0;

        private void OnCopyPad(object s, RoutedEventArgs e)
        {
            if (!_uiReady || _st == null || _items.Count == 0) return;
            int W = _items[_baseIndex].W, H = _items[_baseIndex].H;
            // The padding is taken from the outer edges of the stretch area: left = first
            // segment's start, right = width minus the last segment's end. Example: W = 100 with
            // segment (30,70) gives 30 and 30. This reads index 0 and ^1, so it needs at least one
            // segment on each axis.
            _st.Pad.Left = _st.HSegs[0].A; _st.Pad.Right = W - _st.HSegs[^1].B;
            _st.Pad.Top = _st.VSegs[0].A; _st.Pad.Bottom = H - _st.VSegs[^1].B;
            RustApi.ClampPad(_st.Pad, W, H);
            UpdateAfterEdit();
        }

        private void OnClearPad(object s, RoutedEventArgs e)
        {
            if (!_uiReady || _st == null) return;
            _st.Pad.Left = _st.Pad.Right = _st.Pad.Top = _st.Pad.Bottom = 0;
            UpdateAfterEdit();
        }

        /// <summary>
        /// Writing these boxes fires OnPadChanged, which reads all four boxes back; while the boxes
        /// are being filled, those reads see a mix of new and old values.
        /// </summary>
        private void SyncPadInputs()
        {
            if (_st == null) return;
            PadLeft.Text = _st.Pad.Left.ToString();
            PadRight.Text = _st.Pad.Right.ToString();
            PadTop.Text = _st.Pad.Top.ToString();
            PadBottom.Text = _st.Pad.Bottom.ToString();
        }

        private void OnMultInput(object s, TextChangedEventArgs e)
        {
            if (!_uiReady) return;
            // Text that does not parse, such as a half-typed "1.", leaves the last good multiplier
            // in place.
            if (!double.TryParse(MultInput.Text, out var v)) return;
            if (string.IsNullOrWhiteSpace(MultInput.Text)) return;
            // The 0.01 floor stops zero or negative multipliers from reaching the target-size
            // calculation.
            _mult = Math.Max(0.01, v);
            MultLabel.Text = $"×{_mult}";
            RenderPreviewAll();
        }

        private void OnMultPreset(object s, RoutedEventArgs e)
        {
            if (!_uiReady) return;
            // The preset Tag must be a parsable number, or double.Parse throws.
            _mult = Math.Max(0.01, double.Parse(((Button)s).Tag.ToString()));
            // Writing the input fires OnMultInput, which parses the same value and renders the
            // previews once more.
            MultInput.Text = _mult.ToString();
            MultLabel.Text = $"×{_mult}";
            RenderPreviewAll();
        }

        private void OnExportInput(object s, TextChangedEventArgs e)
        {
            if (!_uiReady) return;
            if (!double.TryParse(ExportInput.Text, out var v)) return;
            if (string.IsNullOrWhiteSpace(ExportInput.Text)) return;
            _exportScale = Math.Max(0.01, v);
            ExportLabel.Text = $"×{_exportScale}";
            UpdateExportDims();
        }

        private void OnExportPreset(object s, RoutedEventArgs e)
        {
            if (!_uiReady) return;
            _exportScale = Math.Max(0.01, double.Parse(((Button)s).Tag.ToString()));
            ExportInput.Text = _exportScale.ToString();
            ExportLabel.Text = $"×{_exportScale}";
            UpdateExportDims();
        }

        private void UpdateExportDims()
        {
            if (_items.Count == 0 || _st == null) { ExportDims.Text = "-"; return; }
            int W = _items[_baseIndex].W, H = _items[_baseIndex].H;
            // Rounds halves away from zero with a 1 px minimum. Example: W = 101 at ×0.5 gives
            // 50.5, shown as 51.
            ExportDims.Text = $"{Math.Max(1, (int)Math.Round(W * _exportScale, MidpointRounding.AwayFromZero))} × {Math.Max(1, (int)Math.Round(H * _exportScale, MidpointRounding.AwayFromZero))} px";
        }

        // ---------- 尺寸项（点击进入编辑，确定后生效）----------
        private void OnDimsClick(object s, MouseButtonEventArgs e)
        {
            if (!_uiReady || _items.Count == 0 || _st == null) return;
            // The clicked dimension label tells which preview card's editor to open. Only one
            // card's editor is shown at a time.
            var p = _previews.FirstOrDefault(x => x.Dims == s);
            if (p == null) return;
            _activeDimMode = p.Mode;
            foreach (var x in _previews) x.Editor.Visibility = (x == p) ? Visibility.Visible : Visibility.Collapsed;
            // The boxes are filled with the size currently shown for that card.
            var (tw, th) = p.Custom ?? GetTargetSize(_items[_baseIndex].W, _items[_baseIndex].H, p.Mode, _mult);
            p.W.Text = tw.ToString();
            p.H.Text = th.ToString();
        }

        private void OnDimOk(object s, RoutedEventArgs e)
        {
            if (!_uiReady || _activeDimMode == null) return;
            var p = _previews.First(x => x.Mode == _activeDimMode);
            // Values that do not parse or are below 1 become 1, so a custom size is never smaller
            // than 1×1.
            int w = int.TryParse(p.W.Text, out var a) && a >= 1 ? a : 1;
            int h = int.TryParse(p.H.Text, out var b) && b >= 1 ? b : 1;
            p.Custom = (w, h);
            p.Editor.Visibility = Visibility.Collapsed;
            RenderPreviewAll();
        }

        private void OnDimReset(object s, RoutedEventArgs e)
        {
            if (!_uiReady || _activeDimMode == null) return;
            var p = _previews.First(x => x.Mode == _activeDimMode);
            // Clearing Custom makes the card follow the multiplier-based size again.
            p.Custom = null;
            p.Editor.Visibility = Visibility.Collapsed;
            RenderPreviewAll();
        }

        private void OnDimInput(object s, TextChangedEventArgs e) { }

        // ---------- 背景 ----------
        private void OnBackdrop(object s, RoutedEventArgs e)
        {
            if (!_uiReady) return;
            // Only the picked colour's RGB is used; the backdrop keeps its own alpha.
            var picked = ColorWheelDialog.Pick(Window.GetWindow(this), _backdrop);
            if (picked == null) return;
            // From here on the backdrop ignores theme changes.
            _followTheme = false;
            _backdrop = Color.FromArgb(_backdrop.A, picked.Value.R, picked.Value.G, picked.Value.B);
            BackdropDot.Background = new SolidColorBrush(_backdrop);
            EditorSurface.Background = new SolidColorBrush(_backdrop);
            foreach (var p in _previews) p.Surface.Background = new SolidColorBrush(_backdrop);
            RenderEditor();
        }

        // ---------- 编辑预览交互 ----------
        private (string axis, int zone, int index, int key)? HitTestGuide(Point pt)
        {
            // Works in editor-canvas pixels, the space of the rendered bitmap. Each segment edge
            // and each padding line becomes a candidate with its canvas position. Vertical lines
            // are compared by X, horizontal ones by Y. The closest candidate within _dragHitDist
            // wins. Because the test is strict, on a tie the earlier candidate wins, in the order
            // horizontal segments, vertical segments, padding.
            if (_st == null || _items.Count == 0) return null;
            var src = _items[_baseIndex].Image;
            int W = src.PixelWidth, H = src.PixelHeight;
            double offX = MARGIN, offY = MARGIN;
            var candidates = new List<(string axis, int zone, int index, int key, double gx, bool vert)>();
            for (int i = 0; i < _st.HSegs.Count; i++)
            {
                candidates.Add(("h", 0, i, 0, offX + _st.HSegs[i].A * _zoom, true));
                candidates.Add(("h", 0, i, 1, offX + _st.HSegs[i].B * _zoom, true));
            }
            for (int i = 0; i < _st.VSegs.Count; i++)
            {
                candidates.Add(("v", 1, i, 0, offY + _st.VSegs[i].A * _zoom, false));
                candidates.Add(("v", 1, i, 1, offY + _st.VSegs[i].B * _zoom, false));
            }
            var pad = _st.Pad;
            candidates.Add(("pad", 2, 0, 0, offX + pad.Left * _zoom, true));
            // The right and bottom padding lines sit at W − Right and H − Bottom, measured in from
            // the far edge.
            candidates.Add(("pad", 2, 0, 1, offX + (W - pad.Right) * _zoom, true));
            candidates.Add(("pad", 2, 0, 2, offY + pad.Top * _zoom, false));
            candidates.Add(("pad", 2, 0, 3, offY + (H - pad.Bottom) * _zoom, false));
            (string, int, int, int, double, bool)? best = null;
            double bestDist = _dragHitDist;
            foreach (var c in candidates)
            {
                double dist = Math.Abs((c.vert ? pt.X : pt.Y) - c.gx);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = c;
                }
            }
            return best.HasValue ? (best.Value.Item1, best.Value.Item2, best.Value.Item3, best.Value.Item4) : null;
        }

        /// <summary>
        /// Turns the canvas point back into base-image pixels: (pt − MARGIN) / _zoom. Example: pt.X
        /// = 110 at zoom 2 gives 50. The grabbed edge then moves to that spot, kept clear of the
        /// neighbouring segments. A start stays between the previous segment's end and its own end
        /// − 1; an end stays between its own start + 1 and the next segment's start, or the image
        /// edge.
        /// </summary>
        private void UpdateGuideFromEvent((string axis, int zone, int index, int key) hit, Point pt)
        {
            if (_st == null || _items.Count == 0) return;
            var img = _items[_baseIndex].Image;
            int W = img.PixelWidth, H = img.PixelHeight;
            double offX = MARGIN, offY = MARGIN;
            double sx = (pt.X - offX) / _zoom;
            double sy = (pt.Y - offY) / _zoom;
            if (hit.axis == "h")
            {
                var seg = _st.HSegs[hit.index];
                int minA = hit.index > 0 ? _st.HSegs[hit.index - 1].B : 0;
                int minB = seg.A + 1;
                int maxB = hit.index < _st.HSegs.Count - 1 ? _st.HSegs[hit.index + 1].A : W;
                // In 1px mode either edge moves the whole one-pixel segment.
                if (_onePx)
                {
                    MoveOnePxSegment(seg, sx, hit.key, minA, maxB);
                    return;
                }
                if (hit.key == 0)
                    seg.A = (int)Math.Round(Clamp(sx, minA, seg.B - 1));
                else
                    seg.B = (int)Math.Round(Clamp(sx, minB, maxB));
            }
            else if (hit.axis == "v")
            {
                var seg = _st.VSegs[hit.index];
                int minA = hit.index > 0 ? _st.VSegs[hit.index - 1].B : 0;
                int minB = seg.A + 1;
                int maxB = hit.index < _st.VSegs.Count - 1 ? _st.VSegs[hit.index + 1].A : H;
                if (_onePx)
                {
                    MoveOnePxSegment(seg, sy, hit.key, minA, maxB);
                    return;
                }
                if (hit.key == 0)
                    seg.A = (int)Math.Round(Clamp(sy, minA, seg.B - 1));
                else
                    seg.B = (int)Math.Round(Clamp(sy, minB, maxB));
            }
            else if (hit.axis == "pad")
            {
                var pad = _st.Pad;
                switch (hit.key)
                {
                    // Each padding value is limited so that at least one pixel of content stays
                    // between opposite padding lines. The right and bottom values are measured in
                    // from the far edge, hence W − sx and H − sy.
                    case 0: pad.Left = (int)Math.Round(Clamp(sx, 0, W - 1 - pad.Right)); break;
                    case 1: pad.Right = (int)Math.Round(Clamp(W - sx, 0, W - 1 - pad.Left)); break;
                    case 2: pad.Top = (int)Math.Round(Clamp(sy, 0, H - 1 - pad.Bottom)); break;
                    case 3: pad.Bottom = (int)Math.Round(Clamp(H - sy, 0, H - 1 - pad.Top)); break;
                }
            }
        }

        /// <summary>1px 模式拖动：按手柄侧（key）取起点，把段限制在 [minA, maxB−1] 内并保持宽度为 1。</summary>
        internal static void MoveOnePxSegment(StretchSegment seg, double pos, int key, int minA, int maxB)
        {
            // The end handle sits one pixel right of A, so one is subtracted to get A back.
            // Example: minA 0, maxB 100, pos 99.7 on the end handle rounds to 99 and gives
            // (99,100). Math.Max(minA, maxB − 1) keeps the range valid when the neighbours touch;
            // in that case B is capped at maxB.
            int pos1 = (int)Math.Round(key == 0 ? pos : pos - 1); // key: 0=左端/上端 1=右端/下端
            pos1 = (int)Clamp(pos1, minA, Math.Max(minA, maxB - 1));
            seg.A = pos1;
            seg.B = Math.Min(maxB, pos1 + 1);
        }

        private static double Clamp(double v, double min, double max) => Math.Min(max, Math.Max(min, v));

        /// <summary>
        /// The Image element can display the editor bitmap at a size other than its pixel size, so
        /// a point in element coordinates is scaled into bitmap pixels. Hit testing and dragging
        /// both expect bitmap pixels. With no source, the ratio is 1.
        /// </summary>
        private Point ToBitmap(Point p)
        {
            double cw = EditorImage.ActualWidth > 0 ? EditorImage.ActualWidth : 1;
            double ch = EditorImage.ActualHeight > 0 ? EditorImage.ActualHeight : 1;
            return new Point(p.X / cw * ((EditorImage.Source as BitmapSource)?.PixelWidth ?? cw), p.Y / ch * ((EditorImage.Source as BitmapSource)?.PixelHeight ?? ch));
        }

        private void OnEditorDown(object s, MouseButtonEventArgs e)
        {
            if (!_uiReady || _items.Count == 0 || _st == null) return;
            // The second click of a double-click goes to OnEditorDoubleClick and starts no drag.
            if (e.ClickCount == 2) { OnEditorDoubleClick(s, e); return; }
            // Capturing the mouse keeps move and up events coming when the pointer leaves the
            // image while dragging.
            EditorImage.CaptureMouse();
            _dragStart = e.GetPosition(EditorImage);
            // _drag stays null when no guide is near, and then mouse moves only change the cursor.
            _drag = HitTestGuide(ToBitmap(_dragStart));
            _dragMoved = false;
        }

        private void OnEditorMove(object s, MouseEventArgs e)
        {
            if (!_uiReady || _items.Count == 0 || _st == null) return;
            var pt = e.GetPosition(EditorImage);
            if (_drag != null && e.LeftButton == MouseButtonState.Pressed)
            {
                // A 3 px dead zone, so a plain click on a guide does not move it by rounding.
                if (!_dragMoved && (Math.Abs(pt.X - _dragStart.X) > 3 || Math.Abs(pt.Y - _dragStart.Y) > 3)) _dragMoved = true;
                if (_dragMoved)
                {
                    UpdateGuideFromEvent(_drag.Value, ToBitmap(pt));
                    // Runs the core clamps after every move, then redraws the editor at once. The
                    // previews wait for the throttle timer.
                    RustApi.ClampSegs(_st.HSegs, _items[_baseIndex].W);
                    RustApi.ClampSegs(_st.VSegs, _items[_baseIndex].H);
                    RustApi.ClampPad(_st.Pad, _items[_baseIndex].W, _items[_baseIndex].H);
                    RenderEditor();
                    UpdateInfo();
                    if (!_previewTimer.IsEnabled) _previewTimer.Start();
                }
                return;
            }
            if (_drag == null)
            {
                var hit = HitTestGuide(ToBitmap(pt));
                if (hit != null)
                {
                    // Segment edges on the "h" axis and the left and right padding lines are
                    // vertical, so they get the left-right resize cursor; the rest get up-down.
                    bool vertical = hit.Value.axis == "h" || (hit.Value.axis == "pad" && hit.Value.key <= 1);
                    EditorImage.Cursor = vertical ? Cursors.SizeWE : Cursors.SizeNS;
                }
                else
                    EditorImage.Cursor = Cursors.Arrow;
            }
        }

        private void OnEditorUp(object s, MouseButtonEventArgs e)
        {
            _drag = null;
            _dragMoved = false;
            if (EditorImage.IsMouseCaptured) EditorImage.ReleaseMouseCapture();
            // Renders the previews once on release, so they show the final position even if the
            // timer has not fired.
            RenderPreviewAll();
        }

        private void OnEditorDoubleClick(object s, MouseButtonEventArgs e)
        {
            if (!_uiReady || _items.Count == 0 || _st == null) return;
            var pt = ToBitmap(e.GetPosition(EditorImage));
            var img = _items[_baseIndex].Image;
            int W = img.PixelWidth, H = img.PixelHeight;
            double offX = MARGIN, offY = MARGIN;
            double sx = (pt.X - offX) / _zoom;
            double sy = (pt.Y - offY) / _zoom;
            // A double-click in the band SEG_BAR high around the top image edge, where the
            // horizontal bars are drawn, splits the horizontal segment under the pointer in two at
            // the clicked pixel. The click must be more than half a pixel inside the segment.
            // Example: (20,80) clicked at 50 becomes (20,50) and (50,80).
            if (pt.Y >= offY - SEG_BAR && pt.Y <= offY + SEG_BAR)
            {
                for (int i = 0; i < _st.HSegs.Count; i++)
                {
                    var seg = _st.HSegs[i];
                    if (sx > seg.A + 0.5 && sx < seg.B - 0.5)
                    {
                        int mid = (int)Math.Round(sx);
                        _st.HSegs.Insert(i + 1, new StretchSegment { A = mid, B = seg.B });
                        _st.HSegs[i].B = mid;
                        RustApi.ClampSegs(_st.HSegs, W);
                        UpdateAfterEdit();
                        return;
                    }
                }
            }
            // The same split for vertical segments, from the band around the left image edge.
            if (pt.X >= offX - SEG_BAR && pt.X <= offX + SEG_BAR)
            {
                for (int i = 0; i < _st.VSegs.Count; i++)
                {
                    var seg = _st.VSegs[i];
                    if (sy > seg.A + 0.5 && sy < seg.B - 0.5)
                    {
                        int mid = (int)Math.Round(sy);
                        _st.VSegs.Insert(i + 1, new StretchSegment { A = mid, B = seg.B });
                        _st.VSegs[i].B = mid;
                        RustApi.ClampSegs(_st.VSegs, H);
                        UpdateAfterEdit();
                        return;
                    }
                }
            }
        }

        // ---------- 下载 ----------
        private void OnDownload(object s, RoutedEventArgs e)
        {
            if (!_uiReady || _items.Count == 0 || _st == null) return;
            try
            {
                // One image saves as a single .9.png beside its source. Otherwise every image goes
                // into one zip named after the first item.
                if (_items.Count == 1)
                {
                    string outPath = ExportTarget.SinglePath(_items[_baseIndex].Path, _items[_baseIndex].Name,
                        ".9.png", "保存 .9.png", "PNG 图片|*.png");
                    if (outPath == null) return;
                    SavePng(BuildNinePatch(_items[_baseIndex].Image, _st, _exportScale), outPath);
                }
                else
                {
                    string zipPath = ExportTarget.SinglePath(_items[0].Path, "9patch", ".zip", "保存压缩包", "ZIP 压缩包|*.zip");
                    if (zipPath == null) return;
                    // Disposing the archive writes the zip's central directory and closes the file
                    // stream it was given, so the using here completes the file.
                    using var archive = new ZipArchive(File.Create(zipPath), ZipArchiveMode.Create);
                    foreach (var it in _items)
                    {
                        // Each image is built from the base image's stretch settings;
                        // BuildNinePatch gets the base size from _st along with each image's own
                        // pixel size.
                        var bmp = BuildNinePatch(it.Image, _st, _exportScale);
                        // Each entry stream is disposed at the end of its loop pass, before the
                        // next entry is created, which ZipArchive in Create mode requires.
                        using var stream = archive.CreateEntry(ExportTarget.BuildFileName(it.Name, ".9.png")).Open();
                        byte[] bytes = EncodePng(bmp);
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
            }
            catch (Exception ex) { MessageBox.Show("处理出错：" + ex.Message, "提示"); }
        }

        private void OnDownloadPadded(object s, RoutedEventArgs e)
        {
            if (!_uiReady || _items.Count == 0 || _st == null) return;
            // A null result means the dialog was cancelled, and nothing is exported.
            var picked = NinePatchPadDialog.Show(Window.GetWindow(this));
            if (picked == null) return;
            // The chosen mode and value become the padding config; BuildNinePatch turns "ratio"
            // into mode 1 and any other mode into 2.
            var cfg = new NinePatchPadCfg { Mode = picked.Value.Mode, Value = picked.Value.Value };
            try
            {
                if (_items.Count == 1)
                {
                    string outPath = ExportTarget.SinglePath(_items[_baseIndex].Path, _items[_baseIndex].Name,
                        ".9.png", "保存加边距 .9.png", "PNG 图片|*.png");
                    if (outPath == null) return;
                    SavePng(BuildNinePatch(_items[_baseIndex].Image, _st, _exportScale, cfg), outPath);
                }
                else
                {
                    string zipPath = ExportTarget.SinglePath(_items[0].Path, "9patch_padded", ".zip", "保存加边距压缩包", "ZIP 压缩包|*.zip");
                    if (zipPath == null) return;
                    using var archive = new ZipArchive(File.Create(zipPath), ZipArchiveMode.Create);
                    foreach (var it in _items)
                    {
                        var bmp = BuildNinePatch(it.Image, _st, _exportScale, cfg);
                        using var stream = archive.CreateEntry(ExportTarget.BuildFileName(it.Name, ".9.png")).Open();
                        byte[] bytes = EncodePng(bmp);
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
            }
            catch (Exception ex) { MessageBox.Show("处理出错：" + ex.Message, "提示"); }
        }

        /// <summary>BitmapSource -> 非预乘 BGRA32 字节数组。</summary>
        private static byte[] StraightBgra(BitmapSource src)
        {
            // Converts any source format to straight Bgra32, with rows packed at W × 4 bytes and
            // no padding, which is the layout the RustApi calls are given.
            var conv = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
            conv.Freeze();
            var buf = new byte[src.PixelWidth * src.PixelHeight * 4];
            conv.CopyPixels(buf, src.PixelWidth * 4, 0);
            return buf;
        }

        /// <summary>核心输出的预乘 BGRA 像素 -> Pbgra32 BitmapSource。</summary>
        private static BitmapSource ToBitmap(RustApi.NpPixels px)
        {
            // The core returns premultiplied pixels, so the bitmap is created as Pbgra32 with a W
            // × 4 stride. Freezing it lets it be assigned to Image controls and encoders.
            var bmp = BitmapSource.Create(px.Width, px.Height, 96, 96, PixelFormats.Pbgra32, null, px.PremultipliedBgra, px.Width * 4);
            bmp.Freeze();
            return bmp;
        }

        // ---------- 核心算法 ----------
        /// <summary>1px 模式下把初始拉伸段也收敛为 1px 段。</summary>
        private NinePatchStretch InitSegsForBase(int W, int H)
        {
            // Default segments for a new base; in 1px mode they are shrunk to single pixels.
            var st = InitSegs(W, H);
            if (_onePx)
            {
                st.HSegs = MakeOnePxSegs(st.HSegs, W);
                st.VSegs = MakeOnePxSegs(st.VSegs, H);
            }
            return st;
        }

        private static NinePatchStretch InitSegs(int W, int H)
        {
            // BaseW and BaseH record the size the segments were defined on; BuildNinePatch passes
            // them on with each exported image's own size.
            var st = new NinePatchStretch { BaseW = W, BaseH = H };
            // Falls back to the middle half of each side when the core gives no segment. Example:
            // W = 200 gives (50,150).
            var h = RustApi.InitSegment(W) ?? ((int)Math.Round(W * 0.25), (int)Math.Round(W * 0.75));
            var v = RustApi.InitSegment(H) ?? ((int)Math.Round(H * 0.25), (int)Math.Round(H * 0.75));
            st.HSegs.Add(new StretchSegment { A = h.A, B = h.B });
            st.VSegs.Add(new StretchSegment { A = v.A, B = v.B });
            RustApi.ClampSegs(st.HSegs, W); RustApi.ClampSegs(st.VSegs, H);
            RustApi.ClampPad(st.Pad, W, H);
            return st;
        }

        private static int SegSum(List<StretchSegment> segs) => segs.Sum(s => s.B - s.A);

        /// <summary>包装核心的目标尺寸计算。</summary>
        private static (int w, int h) GetTargetSize(int W, int H, string mode, double mult)
        {
            // Maps the card mode to the core's kind code: "long" 0, "wide" 1, anything else,
            // "proportional" included, 2.
            int kind = mode == "long" ? 0 : mode == "wide" ? 1 : 2;
            // A null from the core becomes the exception RustApi.CoreMissing builds, naming the
            // core function that was needed.
            return RustApi.TargetSize(W, H, kind, mult) ?? throw RustApi.CoreMissing("np_target_size");
        }

        private BitmapSource NineSliceScaled(BitmapSource src, List<StretchSegment> hSegs, List<StretchSegment> vSegs, int fullW, int fullH, double fit)
        {
            // The source is converted to straight BGRA on every call, so each preview refresh pays
            // for a full format conversion of the base image.
            return ToBitmap(RustApi.RenderNineSlice(StraightBgra(src), src.PixelWidth, src.PixelHeight,
                hSegs, vSegs, fullW, fullH, fit) ?? throw RustApi.CoreMissing("np_nineslice"));
        }

        private BitmapSource BuildNinePatch(BitmapSource img, NinePatchStretch st, double exportScale, NinePatchPadCfg padCfg = null)
        {
            // Padding mode code for the core: 0 with no padding config, 1 for "ratio", 2
            // otherwise; the value defaults to 0.
            int mode = padCfg == null ? 0 : (padCfg.Mode == "ratio" ? 1 : 2);
            return ToBitmap(RustApi.BuildNinePatch(StraightBgra(img), img.PixelWidth, img.PixelHeight,
                st.BaseW, st.BaseH, st.HSegs, st.VSegs, st.Pad, exportScale, mode, padCfg?.Value ?? 0) ?? throw RustApi.CoreMissing("np_build"));
        }

        // ---------- 渲染函数 ----------
        private static BitmapSource RenderEditorVisual(BitmapSource src, List<StretchSegment> hSegs, List<StretchSegment> vSegs, ContentPadding pad, double fit, Color backdrop)
        {
            // Draws the editor canvas: the backdrop, the image scaled by fit and offset by MARGIN,
            // a blue wash over the areas not covered by stretch segments, dashed lines at every
            // segment edge, solid bars outside the top and left edges, and the padding box in
            // amber. It returns a frozen bitmap of the whole canvas.
            int srcW = src.PixelWidth, srcH = src.PixelHeight;
            int offX = MARGIN, offY = MARGIN;
            // Sizes are rounded half away from zero so the image rectangle matches
            // UpdateExportDims' rounding rule. The canvas adds MARGIN on every side for the bars.
            int dispW = (int)Math.Round(srcW * fit, MidpointRounding.AwayFromZero), dispH = (int)Math.Round(srcH * fit, MidpointRounding.AwayFromZero);
            int canvasW = dispW + offX * 2, canvasH = dispH + offY * 2;
            var dv = new DrawingVisual();
            using (var ctx = dv.RenderOpen())
            {
                ctx.DrawRectangle(new SolidColorBrush(backdrop), null, new Rect(0, 0, canvasW, canvasH));
                ctx.DrawImage(src, new Rect(offX, offY, dispW, dispH));

                var dimBrush = new SolidColorBrush(Color.FromArgb(0x1F, 0x16, 0x5D, 0xFF));
                // pos walks along the axis and each gap before a segment is washed, so the
                // segments need to be in ascending order. Example: width 100 with segment (30,70)
                // washes 0–30 and 70–100.
                int pos = 0;
                foreach (var seg in hSegs)
                {
                    if (seg.A > pos) ctx.DrawRectangle(dimBrush, null, new Rect(offX + pos * fit, offY, (seg.A - pos) * fit, dispH));
                    pos = seg.B;
                }
                if (pos < srcW) ctx.DrawRectangle(dimBrush, null, new Rect(offX + pos * fit, offY, (srcW - pos) * fit, dispH));
                pos = 0;
                foreach (var seg in vSegs)
                {
                    if (seg.A > pos) ctx.DrawRectangle(dimBrush, null, new Rect(offX, offY + pos * fit, dispW, (seg.A - pos) * fit));
                    pos = seg.B;
                }
                if (pos < srcH) ctx.DrawRectangle(dimBrush, null, new Rect(offX, offY + pos * fit, dispW, (srcH - pos) * fit));

                var segPen = new Pen(new SolidColorBrush(Color.FromRgb(0x5F, 0x3E, 0xF8)), 2) { DashStyle = DashStyles.Dash };
                var geo = new StreamGeometry();
                using (var g = geo.Open())
                {
                    foreach (var seg in hSegs)
                    {
                        g.BeginFigure(new Point(offX + seg.A * fit, offY), false, false);
                        g.LineTo(new Point(offX + seg.A * fit, offY + dispH), true, false);
                        g.BeginFigure(new Point(offX + seg.B * fit, offY), false, false);
                        g.LineTo(new Point(offX + seg.B * fit, offY + dispH), true, false);
                    }
                    foreach (var seg in vSegs)
                    {
                        g.BeginFigure(new Point(offX, offY + seg.A * fit), false, false);
                        g.LineTo(new Point(offX + dispW, offY + seg.A * fit), true, false);
                        g.BeginFigure(new Point(offX, offY + seg.B * fit), false, false);
                        g.LineTo(new Point(offX + dispW, offY + seg.B * fit), true, false);
                    }
                }
                geo.Freeze();
                ctx.DrawGeometry(null, segPen, geo);

                var segFill = new SolidColorBrush(Color.FromRgb(0x5F, 0x3E, 0xF8));
                // Bars are at least 3 canvas pixels long, so 1px segments stay visible and can be
                // grabbed at low zoom.
                foreach (var seg in hSegs) ctx.DrawRectangle(segFill, null, new Rect(offX + seg.A * fit, offY - SEG_BAR, Math.Max((seg.B - seg.A) * fit, 3), SEG_BAR));
                foreach (var seg in vSegs) ctx.DrawRectangle(segFill, null, new Rect(offX - SEG_BAR, offY + seg.A * fit, SEG_BAR, Math.Max((seg.B - seg.A) * fit, 3)));

                if (pad != null)
                {
                    double px1 = offX + pad.Left * fit, px2 = offX + (srcW - pad.Right) * fit;
                    double py1 = offY + pad.Top * fit, py2 = offY + (srcH - pad.Bottom) * fit;
                    // The amber fill appears only when some padding is set; the four dashed
                    // padding lines are always drawn, lying on the image edges when the padding is
                    // zero.
                    if (pad.Left > 0 || pad.Right > 0 || pad.Top > 0 || pad.Bottom > 0)
                        ctx.DrawRectangle(new SolidColorBrush(Color.FromArgb(0x14, 0xF5, 0x9E, 0x0B)), null, new Rect(px1, py1, px2 - px1, py2 - py1));
                    var padPen = new Pen(new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B)), 2) { DashStyle = DashStyles.Dash };
                    var padGeo = new StreamGeometry();
                    using (var g = padGeo.Open())
                    {
                        g.BeginFigure(new Point(px1, offY), false, false);
                        g.LineTo(new Point(px1, offY + dispH), true, false);
                        g.BeginFigure(new Point(px2, offY), false, false);
                        g.LineTo(new Point(px2, offY + dispH), true, false);
                        g.BeginFigure(new Point(offX, py1), false, false);
                        g.LineTo(new Point(offX + dispW, py1), true, false);
                        g.BeginFigure(new Point(offX, py2), false, false);
                        g.LineTo(new Point(offX + dispW, py2), true, false);
                    }
                    padGeo.Freeze();
                    ctx.DrawGeometry(null, padPen, padGeo);
                }
            }
            // Math.Max guards against a zero-sized target, which RenderTargetBitmap rejects.
            var rtb = new RenderTargetBitmap(Math.Max(1, canvasW), Math.Max(1, canvasH), 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            rtb.Freeze();
            return rtb;
        }

        /// <summary>用指定图片填充页面并刷新布局，供截图使用；命令行带 --onepx 时打开 1px 模式。</summary>
        internal void PrepareForSnapshot(string path)
        {
            // Loads the file, then forces layout so the controls have sizes and are rendered.
            HandleFiles(new[] { path });
            UpdateLayout();
            // The --onepx command-line switch turns 1px mode on. The switch already defaults to
            // on, so this matters only if it was turned off.
            if (Environment.GetCommandLineArgs().Any(a => a.Equals("--onepx", StringComparison.OrdinalIgnoreCase)))
            {
                OnePxSwitch.IsChecked = true;
                UpdateLayout();
            }
        }

        private void ResetPage()
        {
            _items.Clear();
            _st = null;
            _baseIndex = 0;
            _mult = 2;
            _exportScale = 1;
            // Handlers are blocked while the default texts are written, so writing "2" and "1"
            // does not re-render with half-reset state; _mult and _exportScale are set directly
            // above.
            _uiReady = false;
            _onePx = true;
            OnePxSwitch.IsChecked = true;
            MultInput.Text = "2";
            ExportInput.Text = "1";
            _uiReady = true;
            UpdateFileList();
            UpdateRatioWarning();
            RenderAll();
        }

        private static void SavePng(BitmapSource b, string path)
        {
            // File.Create overwrites an existing file at the path.
            using var fs = File.Create(path);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(b));
            enc.Save(fs);
        }

        private static byte[] EncodePng(BitmapSource b)
        {
            // Encodes into memory so the bytes can be written into a zip entry stream.
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(b));
            using var ms = new MemoryStream();
            enc.Save(ms);
            return ms.ToArray();
        }
    }
}
