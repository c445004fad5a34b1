/*
 * Hosts a single raster board, either a loaded image, a clipboard paste or a solid blank board,
 * and lets the user edit it with three tools. Erase selections live on EraseLayer and floating
 * images and text live on ObjLayer; neither touches the bitmap until ApplyToBoard bakes them into
 * _board. Each bake first pushes a byte snapshot onto a capped undo stack. The full-size _board is
 * kept for undo, pixel probing and export, while a debounced, downscaled copy is what BoardImage
 * shows. Text is typed into an overlay TextBox placed over the object and committed on Enter, on
 * focus loss or on a click elsewhere. Theme and backdrop changes restyle the controls and can
 * regenerate an untouched blank board.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Data;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using JallaVo.Core;
using JallaVo.Controls;

namespace JallaVo.Tools;

public partial class ImageEditControl : UserControl, IThemeAwarePage
{
    /// <summary>
    /// Size used for a blank board created silently, and the fallback when the width or height box
    /// does not parse.
    /// </summary>
    private const int DefaultBoardW = 800;
    private const int DefaultBoardH = 600;

    /// <summary>
    /// Set at the end of the constructor. Handlers guarded by this flag ignore events raised while
    /// InitializeComponent is still building controls, before the named elements are fully wired.
    /// </summary>
    private bool _uiReady;
    /// <summary>
    /// Pixel size of the current board. ShowEmptyStage sets both to 0, which makes FitBoard return
    /// early.
    /// </summary>
    private int _boardW = DefaultBoardW, _boardH = DefaultBoardH;
    /// <summary>
    /// Screen pixels per board pixel, computed by FitBoard and pushed to both overlay layers. For
    /// example, 0.5 means an 800-pixel-wide board is drawn 400 units wide.
    /// </summary>
    private double _scale = 1;

    private BitmapSource _board;       // 当前画板位图
    private string _boardSourcePath;   // 加载的图片源路径（用于默认保存位置）
    /// <summary>
    /// Cached downscaled bitmap, plus the target pixel size it was built for (_displayPw,
    /// _displayPh). Resetting these to null and 0 forces the next RebuildBoardDisplay to rebuild.
    /// </summary>
    private BitmapSource _boardDisplay; // 用于屏幕显示的降采样画板（导出/撤销仍用全尺寸 _board）
    private int _displayPw, _displayPh;
    /// <summary>
    /// Debounce for display rebuilds. FitBoard restarts it on every call, so during a continuous
    /// resize the downscale runs only once, 120 ms after the last size change.
    /// </summary>
    private readonly DispatcherTimer _displayTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(120)
    };
    /// <summary>
    /// True while a board exists. Most actions and UpdateButtons gate on this flag as well as on
    /// _board being non-null.
    /// </summary>
    private bool _boardReady;
    private EditToolKind _tool = EditToolKind.Erase;
    private bool _isBlankMode;          // 创建空白画板时用固定尺寸
    private Color _blankColor = Colors.White;
    /// <summary>
    /// Alpha of the blank board fill, from 0 to 1, taken from the slider percentage divided by 100.
    /// </summary>
    private double _blankColorAlpha = 1.0;
    private double _boardOpacity = 1.0; // 画板整体透明度：0 透明 ~ 100% 不透明；仅改预览与导出透明度，不写画板
    private bool _backdropTouched;      // 用户手动改过背景色吗
    private bool _blankTouched;         // 用户手动改过空白画板颜色吗
    private bool _boardFromImage;       // 当前画板是不是「上传/粘贴」的图（否则就是点「创建」出来、数值跟着左栏走的空白画板）
    private Color _backdropColor = Theme.PreviewColor;
    /// <summary>
    /// Byte snapshots of _board taken before each erase or composite, newest last, capped at 20 by
    /// PushUndo. Every SetBoard call happens with this list empty, so each snapshot has the current
    /// _boardW by _boardH size that UndoLast passes to FromSnapshot.
    /// </summary>
    private readonly List<byte[]> _undoStack = [];

    /// <summary>
    /// Hides the toast 3 seconds after the most recent ShowToast call. ShowToast restarts it, so
    /// back-to-back toasts each get the full interval.
    /// </summary>
    private readonly DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromSeconds(3) };

    // 直接在画板上编辑文本（双击空白处放一个文本框，回车确认）
    private EditObject _editingObj;
    /// <summary>
    /// Text of the object when editing began. A cancelled edit restores it, so cancelling a freshly
    /// created empty object leaves an empty text and the object is removed.
    /// </summary>
    private string _editingOriginalText = "";
    /// <summary>
    /// Re-entrancy guard: collapsing the editor box during a commit can raise LostFocus, which
    /// calls CommitTextEdit again.
    /// </summary>
    private bool _committingText;
    /// <summary>
    /// Set while the text style controls are filled from the selection, so the style-changed
    /// handlers do not write those same values back onto the object.
    /// </summary>
    private bool _syncingTextPanel;

    public ImageEditControl()
    {
        InitializeComponent();
        // Each tick is one-shot: the timer stops itself and the toast fades out.
        _toastTimer.Tick += (_, _) =>
        {
            _toastTimer.Stop();
            HideToast();
        };
        // One-shot as well: after the debounce interval passes without another FitBoard, the
        // display bitmap is rebuilt for the new size.
        _displayTimer.Tick += (_, _) =>
        {
            _displayTimer.Stop();
            RebuildBoardDisplay();
        };

        ObjLayer.SelectionChanged += OnObjectSelectionChanged;
        ObjLayer.ObjectsChanged += UpdateFloatPanel;
        ObjLayer.BoardDoubleClicked += OnBoardDoubleClick;
        EraseLayer.StateChanged += OnEraseStateChanged;
        EraseLayer.ColorPicked += OnColorPicked;
        // The erase layer reads pixels through this delegate, so the eyedropper always samples the
        // full-resolution board rather than the downscaled display copy.
        EraseLayer.PixelProbe = ProbeBoardPixel;

        // Set before the initial UI updates below, because those methods return early while the
        // flag is false.
        _uiReady = true;
        UpdateColorUi();
        UpdateBackdropUi();

        // 初始没有画板：默认「上传图片」模式与擦除工具，舞台显示空状态。
        SetBoardMode(false);
        SetTool(EditToolKind.Erase);
        ShowEmptyStage();

        // Preview handler: it sees every mouse press inside the control before child handlers, so
        // it can commit an open text edit when the user clicks elsewhere.
        PreviewMouseDown += OnRootPreviewMouseDown;
        Loaded += (_, _) =>
        {
            // The stage has no real size until it is loaded, so fitting is retried here; before
            // that, FitBoard works from ActualWidth values of 0.
            FitBoard();
            UpdateButtons();
        };

        // 画板为空时恢复最近使用过的图片。
        SelectionRestore.Attach(this,
            () => _boardReady,
            RestoreLastSelection);
    }

    /// <summary>恢复最近使用过的图片作为画板。</summary>
    private void RestoreLastSelection()
    {
        // Only the first remembered image is used, and it goes through LoadBoardImage, so it is
        // validated and recorded again like a manual load.
        var images = LastSelection.GetImages();
        if (images.Count > 0) LoadBoardImage(images[0]);
    }

    /// <summary>
    /// The single entry point that installs a new board bitmap. Callers reset the editor first,
    /// because this method does not clear objects or undo history.
    /// </summary>
    private void SetBoard(BitmapSource bmp, string fileName, bool fromImage, string sourcePath = null)
    {
        _board = bmp;
        _boardSourcePath = sourcePath;
        _boardW = bmp.PixelWidth;
        _boardH = bmp.PixelHeight;
        _boardReady = true;
        _boardFromImage = fromImage;
        BoardImage.Opacity = _boardOpacity;

        BoardWrap.Visibility = Visibility.Visible;
        StageEmpty.Visibility = Visibility.Collapsed;
        BoardSizeText.Text = $"{_boardW} × {_boardH}";
        var shortSide = Math.Min(_boardW, _boardH);
        // Suggests a default font size of 5.5% of the short side, limited to 12 to 300. A 800×600
        // board gives 600 × 0.055 = 33; a 100-pixel side gives 5.5, which is raised to 12; an
        // 8000-pixel side gives 440, which is capped at 300.
        TextSize.Text = ((int)Math.Round(Math.Clamp(shortSide * 0.055, 12, 300))).ToString();

        // 工具区的只读信息条：删除按钮 + 当前画板状态（图片名称 / 空白画板尺寸）
        BoardInfoRow.Visibility = Visibility.Visible;
        BoardNameText.Text = fromImage ? fileName : $"空白画板 {_boardW} × {_boardH}";
        ClearBoardBtn.ToolTip = fromImage ? "删除这张图片（清空画板与所有编辑，回到未上传状态）"
                                          : "清空这个空白画板（回到未创建状态）";

        ObjLayer.BoardWidth = _boardW;
        ObjLayer.BoardHeight = _boardH;
        EraseLayer.ClearSelection();
        // The cached display belongs to the previous board, so it is dropped to force
        // RebuildBoardDisplay below to build a fresh one instead of keeping the old bitmap within
        // tolerance.
        _boardDisplay = null;
        _displayPw = 0;
        _displayPh = 0;

        FitBoard();
        RebuildBoardDisplay();
        UpdateButtons();
    }

    private void FitBoard()
    {
        if (!_boardReady || _boardW <= 0 || _boardH <= 0) return;
        // Leaves an 18-unit margin inside the stage and never lets the available size reach 0,
        // which would make the scale 0 or non-finite.
        var availW = Math.Max(1, StageBox.ActualWidth - 18);
        var availH = Math.Max(1, StageBox.ActualHeight - 18);
        // Uniform fit: the smaller ratio wins. For a 1600×1200 board in an 818×618 stage, availW
        // and availH are 800 and 600, both ratios are 0.5, and the wrapper becomes 800×600.
        var scale = Math.Min(availW / _boardW, availH / _boardH);
        if (double.IsNaN(scale) || double.IsInfinity(scale) || scale <= 0) scale = 1;

        _scale = scale;
        // Floored so the wrapper never exceeds the available space, with at least one unit so the
        // board stays measurable.
        BoardWrap.Width = Math.Max(1, Math.Floor(_boardW * scale));
        BoardWrap.Height = Math.Max(1, Math.Floor(_boardH * scale));
        ObjLayer.Scale = scale;
        EraseLayer.Scale = scale;
        ObjLayer.Refresh();
        EraseLayer.Refresh();

        // The expensive downscale is deferred through the debounce timer rather than run on every
        // resize step.
        _displayTimer.Stop();
        _displayTimer.Start();
    }

    private void RebuildBoardDisplay()
    {
        if (_board == null || !_boardReady) return;
        // The wrapper size comes from FitBoard; below 2 units there is nothing worth rendering.
        if (BoardWrap.Width < 2 || BoardWrap.Height < 2) return;

        var dpi = VisualTreeHelper.GetDpi(this);
        // Converts the wrapper size from device-independent units to physical pixels using the
        // monitor DPI, treating a non-positive scale as 1, so the display copy matches the real
        // pixel count.
        var pw = BoardWrap.Width * (dpi.DpiScaleX <= 0 ? 1 : dpi.DpiScaleX);
        var ph = BoardWrap.Height * (dpi.DpiScaleY <= 0 ? 1 : dpi.DpiScaleY);
        // Display size is limited to 1 to 8192 pixels on each axis.
        var targetW = (int)Math.Round(Math.Clamp(pw, 1, 8192));
        var targetH = (int)Math.Round(Math.Clamp(ph, 1, 8192));

        // Skips a rebuild when the new target is within 12 pixels or 12% of the cached size,
        // whichever is larger. With a cached width of 800, the tolerance is 96, so a new target of
        // 850 keeps the old bitmap.
        if (_boardDisplay != null &&
            Math.Abs(targetW - _displayPw) <= Math.Max(12, _displayPw * 0.12) &&
            Math.Abs(targetH - _displayPh) <= Math.Max(12, _displayPh * 0.12))
            return;

        BitmapSource displayBitmap;
        // When the screen needs at least as many pixels as the board has, the full board is shown
        // directly with no downscaling.
        if (targetW >= _board.PixelWidth && targetH >= _board.PixelHeight)
            displayBitmap = _board;
        else
            displayBitmap = ImageEditorCore.Downscale(_board, targetW, targetH);

        _boardDisplay = displayBitmap;
        _displayPw = targetW;
        _displayPh = targetH;
        BoardImage.Source = displayBitmap;
    }

    /// <summary>
    /// Called after every pixel change to _board. The cache is cleared so the tolerance check
    /// cannot keep a stale image, and the rebuild runs at once instead of waiting for the timer.
    /// </summary>
    private void BoardContentChanged()
    {
        _displayTimer.Stop();
        _boardDisplay = null;
        _displayPw = 0;
        _displayPh = 0;
        RebuildBoardDisplay();
    }

    private void OnStageSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (!_uiReady) return;
        // Refits whenever the stage resizes, once construction has finished.
        FitBoard();
    }

    private bool ConfirmReplaceBoard()
    {
        // Asks only when there is something to lose: undo history or floating objects. An
        // unapplied erase selection alone does not trigger the prompt.
        if (_undoStack.Count == 0 && ObjLayer.Objects.Count == 0) return true;
        return System.Windows.MessageBox.Show(
            "当前画板已有编辑内容，替换画板将清空所有编辑，确定继续吗？",
            "替换画板", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    private void ResetEditor()
    {
        // An open text edit is cancelled before the objects are cleared, so the editor box is
        // hidden and detached from its object.
        if (_editingObj != null) CommitTextEdit(cancel: true);
        ObjLayer.Objects.Clear();
        ObjLayer.Select(null);
        _undoStack.Clear();
        EraseLayer.ClearSelection();
        UpdateFloatPanel();
        UpdateButtons();
    }

    /// <summary>
    /// Removes the board and shows the empty placeholder. Objects and undo history are not touched
    /// here; OnClearBoard calls ResetEditor first.
    /// </summary>
    private void ShowEmptyStage()
    {
        _board = null;
        _boardReady = false;
        _boardFromImage = false;
        _boardW = 0;
        _boardH = 0;
        _scale = 1;
        BoardImage.Source = null;
        BoardWrap.Visibility = Visibility.Collapsed;
        StageEmpty.Visibility = Visibility.Visible;
        BoardSizeText.Text = "--";
        BoardInfoRow.Visibility = Visibility.Collapsed;
        BoardNameText.Text = "--";
        _boardDisplay = null;
        _displayPw = 0;
        _displayPh = 0;
        UpdateButtons();
    }

    // 画板设置展开且处于图片模式时，设置区铺满左栏剩余高度；否则收为自适应高度。
    private void UpdateLeftColumnStretch()
    {
        if (!_uiReady) return;
        // Stretching applies only in image mode while the settings body is visible. Otherwise the
        // settings row sizes to its content and the tail row takes the remaining height.
        var stretch = BoardSettingsBody.Visibility == Visibility.Visible && !_isBlankMode;
        SettingsRow.Height = stretch ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
        TailRow.Height = stretch ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
    }

    /// <summary>
    /// When silent, the default 800×600 size is used and no confirmation is asked. When not silent,
    /// the size boxes are parsed, clamped to 5 to 4096, and written back before confirming.
    /// </summary>
    private void CreateBlankBoard(bool silent)
    {
        var w = DefaultBoardW;
        var h = DefaultBoardH;
        if (!silent)
        {
            // Examples: "10000" becomes 4096, "3" becomes 5, and text that does not parse falls
            // back to 800 for the width or 600 for the height.
            w = ParseInt(BlankW.Text, DefaultBoardW, 5, 4096);
            h = ParseInt(BlankH.Text, DefaultBoardH, 5, 4096);
            BlankW.Text = w.ToString();
            BlankH.Text = h.ToString();
            if (!ConfirmReplaceBoard()) return;
        }
        // Until the user picks a blank colour explicitly, a new blank board uses the current
        // backdrop colour.
        if (!_blankTouched) SyncBlankColorWithBackdrop();
        ResetEditor();
        SetBoard(ImageEditorCore.CreateSolidBoard(w, h, _blankColor, _blankColorAlpha), "", fromImage: false);
        if (!silent)
        {
            SetBoardMode(true);
            ShowToast($"已创建空白画板 {w}×{h}", ToastKind.Success);
        }
    }

    private void SyncBlankColorWithBackdrop()
    {
        // The colour is updated even before the UI is ready; only the swatch and hex text wait for
        // _uiReady.
        if (_blankColor == _backdropColor) return;
        _blankColor = _backdropColor;
        if (!_uiReady) return;
        BlankColorSwatch.Background = new SolidColorBrush(_blankColor);
        BlankColorHex.Text = ImageEditorCore.Hex(_blankColor);
    }

    internal void PrepareForSnapshot(string path)
    {
        // UpdateLayout forces a synchronous measure and arrange pass, so the newly loaded board is
        // laid out before the caller continues.
        LoadBoardImage(path);
        UpdateLayout();
    }

    private void LoadBoardImage(string path)
    {
        BitmapSource bmp;
        // Any exception from loading becomes an error toast and leaves the current board
        // untouched.
        try { bmp = ImageEditorCore.LoadBitmap(path); }
        catch { ShowToast("读取图片失败，请重试", ToastKind.Error); return; }
        if (bmp.PixelWidth <= 0 || bmp.PixelHeight <= 0)
        {
            ShowToast("图片尺寸无效，无法作为画板", ToastKind.Warning); return;
        }
        // Confirmation comes after a successful load, so a file that cannot be read never discards
        // the existing edits.
        if (!ConfirmReplaceBoard()) return;
        ResetEditor();
        SetBoard(bmp, $"{System.IO.Path.GetFileName(path)} ({bmp.PixelWidth}×{bmp.PixelHeight})",
            fromImage: true, sourcePath: path);
        SetBoardMode(false);
        // Remembers this path so RestoreLastSelection can reload it later.
        LastSelection.SetImages([path]);
        ShowToast("已加载画板图片", ToastKind.Success);
        // Multiplied as long so very large images cannot overflow int; 50000 × 50000 is 2.5
        // billion, which exceeds int.MaxValue. The warning replaces the success toast, because
        // ShowToast overwrites the text of the single toast element.
        if ((long)bmp.PixelWidth * bmp.PixelHeight > 2_500_000)
            ShowToast("图片较大，操作可能稍慢", ToastKind.Warning);
    }

    private void ReplaceBoardFromBitmap(BitmapSource bmp)
    {
        // Same flow as LoadBoardImage, but with no source path, so Download has no file location
        // to default to.
        if (bmp.PixelWidth <= 0 || bmp.PixelHeight <= 0) return;
        if (!ConfirmReplaceBoard()) return;
        ResetEditor();
        SetBoard(bmp, $"(剪贴板) ({bmp.PixelWidth}×{bmp.PixelHeight})",
            fromImage: true, sourcePath: null);
        SetBoardMode(false);
        ShowToast("已加载画板图片", ToastKind.Success);
    }

    /// <summary>
    /// Switches only the left-panel section (blank settings or image upload). The current board is
    /// not changed.
    /// </summary>
    private void SetBoardMode(bool blank)
    {
        _isBlankMode = blank;
        StyleModeButton(ModeBlankBtn, blank);
        StyleModeButton(ModeImageBtn, !blank);
        BlankSection.Visibility = blank ? Visibility.Visible : Visibility.Collapsed;
        ImageSection.Visibility = blank ? Visibility.Collapsed : Visibility.Visible;
        UpdateLeftColumnStretch();
    }

    private void SetTool(EditToolKind t)
    {
        _tool = t;
        StyleModeButton(ToolEraseBtn, t == EditToolKind.Erase);
        StyleModeButton(ToolImageBtn, t == EditToolKind.Image);
        StyleModeButton(ToolTextBtn, t == EditToolKind.Text);
        // Leaving the text tool commits any in-place edit, so typed text is kept rather than lost.
        if (t != EditToolKind.Text) CommitTextEdit(cancel: false);
        PanelErase.Visibility = t == EditToolKind.Erase ? Visibility.Visible : Visibility.Collapsed;
        PanelImage.Visibility = t == EditToolKind.Image ? Visibility.Visible : Visibility.Collapsed;
        PanelText.Visibility = t == EditToolKind.Text ? Visibility.Visible : Visibility.Collapsed;
        ToolHint.Text = t switch
        {
            EditToolKind.Erase => "在画板上圈出要删除的区域（矩形选区：按住拖动；自由选区：左键落点、右键取消、双击闭合），最后点下方「应用到画板」，选中区域会被清空为透明或用所选颜色填充。",
            EditToolKind.Image => "点击左侧「选择本地图片」添加浮动图片，拖动移动、四角/边中点缩放、顶部圆点旋转、右上角删除，最后点下方「应用到画板」。",
            _ => "在画板上双击即可添加文字并直接输入（回车确认 / Esc 取消）。选中已有文字后拖动移动、手柄缩放，左侧可随时改字号/颜色/加粗；最后点下方「应用到画板」。"
        };
        // Exactly one overlay takes input: floating objects are interactive under the image and
        // text tools, and the erase layer only under the erase tool.
        ObjLayer.Interactive = t != EditToolKind.Erase;
        EraseLayer.Active = t == EditToolKind.Erase;
        // The eyedropper belongs to the erase tool, so it is switched off when another tool is
        // chosen.
        if (t != EditToolKind.Erase && EraseLayer.PickingColor) SetPickingColor(false);
        UpdateEraseHint();
        UpdateButtons();
    }

    private void OnEraseStateChanged()
    {
        UpdateEraseHint();
        UpdateButtons();
    }

    private void UpdateEraseHint()
    {
        if (!_uiReady) return;
        // Branches are checked in order: rectangle mode, then for freehand no anchors, closed,
        // fewer than 3 anchors, or ready. With 1 anchor the hint asks for 3 − 1 = 2 more.
        if (EraseLayer.SelMode == SelectionModeKind.Rect)
            EraseHint.Text = "在画板上按住鼠标左键拖动，松开后即形成矩形选区。";
        else if (EraseLayer.Anchors.Count == 0)
            EraseHint.Text = "左键点击开始落点，路径跟随鼠标；再次左键确认，右键取消/撤销，双击完成闭合。";
        else if (EraseLayer.Finished)
            EraseHint.Text = "选区已闭合，可点下方「应用到画板」。";
        else if (EraseLayer.Anchors.Count < 3)
            EraseHint.Text = $"还需 {3 - EraseLayer.Anchors.Count} 个落点才能闭合选区。";
        else
            EraseHint.Text = "选区已就绪，双击闭合或继续添加落点。";
    }

    /// <summary>
    /// Toggles the eyedropper. The button gets fixed colours when on and returns to theme resource
    /// references when off, so it follows theme changes again.
    /// </summary>
    private void SetPickingColor(bool on)
    {
        EraseLayer.PickingColor = on;
        PickColorStatus.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        if (on)
        {
            PickColorBtn.Background = HexBrush("#5F3EF8");
            PickColorBtn.Foreground = Brushes.White;
        }
        else
        {
            PickColorBtn.SetResourceReference(BackgroundProperty, "SurfaceMutedBrush");
            PickColorBtn.SetResourceReference(ForegroundProperty, "TextPrimaryBrush");
        }
        if (on) ShowToast("吸管模式：在画板上点击取色", ToastKind.Info);
    }

    private void OnColorPicked(Color color, double alpha)
    {
        FillColorHex.Text = ImageEditorCore.Hex(color);
        FillColorSwatch.Background = new SolidColorBrush(color);
        // Alpha arrives in the range 0 to 1 and the slider works in percent; 0.5 shows as 50%.
        FillAlphaVal.Text = $"{Math.Round(alpha * 100)}%";
        FillAlpha.Value = Math.Round(alpha * 100);
    }

    /// <summary>吸管 / 屏幕取色的公用取色口：只读当前位图的指定像素，是否拖选区由调用方自己决定。</summary>
    private (Color Color, double Alpha)? ProbeBoardPixel(int x, int y)
        => _board != null ? ImageEditorCore.PickPixel(_board, x, y) : null;

    /// <summary>
    /// Snapshots the board before a destructive change. When UndoAllowed rejects the board size,
    /// nothing is stored and that step cannot be undone. At 20 entries the oldest is dropped first.
    /// </summary>
    private void PushUndo()
    {
        if (_board == null || !ImageEditorCore.UndoAllowed(_boardW, _boardH)) return;
        if (_undoStack.Count >= 20) _undoStack.RemoveAt(0);
        _undoStack.Add(ImageEditorCore.Snapshot(_board));
        UpdateButtons();
    }

    /// <summary>
    /// Bakes pending edits into the board in a fixed order: erase the selection first, then
    /// composite the floating objects on top. Each stage pushes its own undo snapshot, so an apply
    /// that does both needs two undos to fully revert.
    /// </summary>
    private void ApplyToBoard()
    {
        if (!_boardReady || _board == null) return;
        var didErase = false;
        var didCompose = false;

        if (EraseLayer.HasSelection())
        {
            // A selection can exist yet yield no geometry; then nothing is erased and no undo
            // entry is pushed.
            var geo = EraseLayer.BuildSelectionGeometry();
            if (geo != null)
            {
                PushUndo();
                _board = ImageEditorCore.ApplyErase(_board, geo, EraseLayer.FillMode, EraseLayer.FillColor, EraseLayer.FillAlpha);
                BoardContentChanged();
                EraseLayer.ClearSelection();
                didErase = true;
            }
        }

        if (ObjLayer.Objects.Count > 0)
        {
            PushUndo();
            // Composited at full opacity. Board opacity is applied only at export time in
            // Download.
            _board = ImageEditorCore.Compose(_board, ObjLayer.Objects, 1.0);
            BoardContentChanged();
            ObjLayer.Objects.Clear();
            ObjLayer.Select(null);
            didCompose = true;
        }

        UpdateFloatPanel();
        UpdateButtons();
        if (didErase && didCompose)
            ShowToast("已清除选区并渲染浮动内容", ToastKind.Success);
        else if (didErase)
            ShowToast(EraseLayer.FillMode == EraseFillKind.Color
                ? "已用所选颜色填充选区（已保存到画板）"
                : "已清除所选区域内容（已保存到画板）", ToastKind.Success);
        else if (didCompose)
            ShowToast("浮动内容已渲染到画板", ToastKind.Success);
        else
            ShowToast("暂无可应用的内容：请先添加浮动图片/文字或圈出删除区域", ToastKind.Warning);
    }

    /// <summary>
    /// Pops the newest snapshot and rebuilds the bitmap at the current board size. Because SetBoard
    /// only runs with an empty stack, that size matches every stored snapshot.
    /// </summary>
    private void UndoLast()
    {
        if (_undoStack.Count == 0 || _board == null) return;
        var snap = _undoStack[^1];
        _undoStack.RemoveAt(_undoStack.Count - 1);
        _board = ImageEditorCore.FromSnapshot(snap, _boardW, _boardH);
        BoardContentChanged();
        // 撤销只恢复上一次擦除/合成前的画板，不改动浮动对象与选区。
        UpdateButtons();
        ShowToast("已撤销上一步", ToastKind.Info);
    }

    private void Download()
    {
        if (!_boardReady || _board == null) return;
        // Timestamp in the default file name, for example 20240131_142500 for 14:25:00 on 31
        // January 2024.
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var path = ExportTarget.SinglePath(_boardSourcePath, "图片编辑结果_" + stamp, ".png",
            "保存图片", "PNG 图片|*.png");
        // A null path means the save dialog was cancelled.
        if (path == null) return;
        try
        {
            // Composing with no objects and the board opacity applies the preview opacity to the
            // exported PNG, while _board itself stays fully opaque.
            ImageEditorCore.SavePng(ImageEditorCore.Compose(_board, Array.Empty<EditObject>(), _boardOpacity), path);
            ShowToast("图片下载成功", ToastKind.Success);
        }
        catch { ShowToast("导出失败，请重试", ToastKind.Error); }
    }

    private void AddFloatImage()
    {
        var dlg = new OpenFileDialog
        {
            Filter = "图片|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.tif;*.tiff|所有文件|*.*",
            Multiselect = false
        };
        if (dlg.ShowDialog() != true) return;
        // Checked after the dialog closes, so picking a file with no board loaded does nothing.
        if (!_boardReady) return;
        BitmapSource bmp;
        try { bmp = ImageEditorCore.LoadBitmap(dlg.FileName); }
        catch { ShowToast("图片加载失败，请重试", ToastKind.Error); return; }
        if (bmp.PixelWidth <= 0 || bmp.PixelHeight <= 0)
        {
            ShowToast("图片尺寸无效，无法添加", ToastKind.Warning); return;
        }

        var w = (double)bmp.PixelWidth;
        var h = (double)bmp.PixelHeight;
        // Oversized images are scaled uniformly to fit inside the board. A 1600×400 image on an
        // 800×600 board gives f = min(0.5, 1.5) = 0.5, so 800×200; it is then centred at X = 0, Y
        // = 200.
        if (w > _boardW || h > _boardH)
        {
            var f = Math.Min(_boardW / w, _boardH / h);
            w *= f;
            h *= f;
        }
        var o = new EditObject
        {
            IsImage = true,
            Image = bmp,
            PreviewImage = ImageEditorCore.MakePreview(bmp),
            X = (_boardW - w) / 2.0,
            Y = (_boardH - h) / 2.0,
            W = w,
            H = h,
            Angle = 0
        };
        ObjLayer.Objects.Add(o);
        ObjLayer.Select(o);
        ObjLayer.Refresh();
        UpdateFloatPanel();
        ShowToast("图片已添加，拖动/缩放/旋转调整后点下方「应用到画板」", ToastKind.Success);
    }

    private void OnObjectSelectionChanged()
    {
        UpdateFloatPanel();
        SyncTextPanelFromSelection();
    }

    // ── 画板内文字编辑（Canvas 上放一个 TextBox，回车确认） ──────────────

    private void BeginTextEdit(EditObject o)
    {
        // Opens the overlay TextBox over a text object. Any other object still being edited is
        // committed first, so only one edit is open at a time.
        if (!_boardReady) return;
        if (_editingObj != null && !ReferenceEquals(_editingObj, o)) CommitTextEdit(cancel: false);
        _editingObj = o;
        _editingOriginalText = o.Text;
        // Marking the object as being edited lets the object layer treat it differently while the
        // TextBox covers it.
        ObjLayer.EditingObject = o;
        ObjLayer.Select(o);
        ObjLayer.Refresh();

        TextEditorBox.Text = o.Text;
        TextEditorBox.Visibility = Visibility.Visible;
        StyleTextEditor(o);
        PositionTextEditor(o);

        // 光标颜色跟随主题强调色
        TextEditorBox.SetResourceReference(TextBoxBase.CaretBrushProperty, "AccentBrush");
        TextEditorBox.Focus();
        Keyboard.Focus(TextEditorBox);
        // Focus set right away can be lost while layout is still pending, so a second check is
        // queued at Input priority to refocus and move the caret to the end, unless the edit has
        // ended by then.
        TextEditorBox.CaretIndex = TextEditorBox.Text.Length;
        // 布局完成后再确认一次焦点，并把光标放到末尾
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            if (_editingObj == null) return;
            if (!TextEditorBox.IsKeyboardFocused)
            {
                TextEditorBox.Focus();
                Keyboard.Focus(TextEditorBox);
            }
            TextEditorBox.CaretIndex = TextEditorBox.Text.Length;
        }));
        UpdateButtons();
    }

    private void StyleTextEditor(EditObject o)
    {
        // Scale is floored at 0.05 so the box never collapses. The on-screen font is the object
        // font times the scale, limited to 6 to 400; a 40-point object at scale 0.5 shows at 20.
        var s = Math.Max(0.05, ObjLayer.Scale);
        TextEditorBox.FontSize = ImageEditorCore.Clamp(o.FontSize * s, 6, 400);
        TextEditorBox.FontWeight = o.Bold ? FontWeights.Bold : FontWeights.Normal;
        TextEditorBox.Foreground = new SolidColorBrush(o.TextColor);
        // 边框用主题强调色；按文字亮度选深/浅底色，保证可读性。
        TextEditorBox.SetResourceReference(Control.BorderBrushProperty, "AccentBrush");
        // Rec. 601 luma of the text colour, from 0 to 255. Above 150 (white gives 255) the first,
        // translucent background is used; otherwise (black gives 0) the second background is used.
        var lum = 0.299 * o.TextColor.R + 0.587 * o.TextColor.G + 0.114 * o.TextColor.B;
        TextEditorBox.Background = lum > 150
            ? new SolidColorBrush(Color.FromArgb(0xB8, 0x10, 0x18, 0x28))
            : new SolidColorBrush(Color.FromArgb(0xE6, 0xFF, 0xFF, 0xFF));
    }

    private void PositionTextEditor(EditObject o)
    {
        var s = Math.Max(0.05, ObjLayer.Scale);
        // Converts board coordinates to screen units. The box is 10 units wider and 4 units taller
        // than the object, and is shifted left by 5 and up by 2 so the padding is centred. An
        // object at X = 100 with scale 0.5 gets a left edge of 45.
        TextEditorBox.Width = Math.Max(60, o.W * s + 10);
        TextEditorBox.Height = Math.Max(24, o.H * s + 4);
        Canvas.SetLeft(TextEditorBox, o.X * s - 5);
        Canvas.SetTop(TextEditorBox, o.Y * s - 2);
        // Rotating around the box centre matches the object angle.
        TextEditorBox.RenderTransformOrigin = new Point(0.5, 0.5);
        TextEditorBox.RenderTransform = new RotateTransform(o.Angle);
    }

    private void CommitTextEdit(bool cancel)
    {
        // Returns when nothing is being edited or when already inside a commit. _editingObj is
        // cleared before the box is collapsed, so a LostFocus raised by hiding it finds nothing to
        // commit.
        if (_editingObj == null || _committingText) return;
        _committingText = true;
        var o = _editingObj;
        _editingObj = null;
        TextEditorBox.Visibility = Visibility.Collapsed;
        ObjLayer.EditingObject = null;
        // On commit, the text is trimmed. On cancel, the original text comes back untrimmed.
        var txt = cancel ? _editingOriginalText : (TextEditorBox.Text ?? "").Trim();
        // An empty result removes the object. This covers whitespace-only input and cancelling a
        // new object whose original text was empty.
        if (txt.Length == 0) ObjLayer.RemoveObject(o);
        else
        {
            o.Text = txt;
            // The top-left corner is kept, so a committed edit grows to the right and down from
            // where the user placed it.
            UpdateTextObjectGeometry(o, keepTopLeft: true);
        }
        ObjLayer.Refresh();
        UpdateFloatPanel();
        UpdateButtons();
        _committingText = false;
    }

    /// <summary>
    /// 改文本内容或字号/加粗后，按渲染尺寸刷新文字框尺寸。
    /// keepTopLeft 时保持左上角，否则以原中心为锚点；最后都夹紧在画板范围内。
    /// </summary>
    private void UpdateTextObjectGeometry(EditObject o, bool keepTopLeft = false)
    {
        // Width and height come from the measured text, with 8 as the minimum. The position is
        // then limited to [0, board − size]; on an 800-wide board a 200-wide box at X = 700 moves
        // to 600.
        var size = ImageEditorCore.MeasureTextSize(o.Text, o.FontSize, o.Bold);
        // The centre is read before W and H change, so the centred branch can re-centre around the
        // old midpoint.
        var cx = o.CenterX;
        var cy = o.CenterY;
        o.W = Math.Max(8, size.Width);
        o.H = Math.Max(8, size.Height);
        if (keepTopLeft)
        {
            // When the box is larger than the board, the upper limit is raised to 0 and the box is
            // pinned at 0.
            o.X = ImageEditorCore.Clamp(o.X, 0, Math.Max(0, _boardW - o.W));
            o.Y = ImageEditorCore.Clamp(o.Y, 0, Math.Max(0, _boardH - o.H));
        }
        else
        {
            o.X = ImageEditorCore.Clamp(cx - o.W / 2.0, 0, Math.Max(0, _boardW - o.W));
            o.Y = ImageEditorCore.Clamp(cy - o.H / 2.0, 0, Math.Max(0, _boardH - o.H));
        }
    }

    private void OnRootPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_editingObj == null) return;
        // Presses inside the editor box, including on its inner parts, are ignored so the user can
        // click to move the caret.
        if (e.OriginalSource is DependencyObject dep && IsInsideTextEditor(dep)) return;
        CommitTextEdit(cancel: false);
    }

    /// <summary>
    /// Walks up from the clicked element looking for the editor box, for at most 64 steps. Visual
    /// and 3D nodes are walked through the visual tree; other nodes, such as text elements inside a
    /// control, are walked through the logical tree, because VisualTreeHelper accepts only visuals.
    /// </summary>
    private bool IsInsideTextEditor(DependencyObject node)
    {
        var cur = node;
        var guard = 0;
        while (cur != null && guard++ < 64)
        {
            if (ReferenceEquals(cur, TextEditorBox)) return true;
            cur = (cur is Visual || cur is System.Windows.Media.Media3D.Visual3D)
                ? VisualTreeHelper.GetParent(cur)
                : LogicalTreeHelper.GetParent(cur);
        }
        return false;
    }

    private void OnTextEditorKeyDown(object sender, KeyEventArgs e)
    {
        // 回车确认，Esc 取消
        if (e.Key == Key.Enter) { e.Handled = true; CommitTextEdit(cancel: false); }
        else if (e.Key == Key.Escape) { e.Handled = true; CommitTextEdit(cancel: true); }
    }

    /// <summary>
    /// Losing focus keeps what was typed, the same as pressing Enter.
    /// </summary>
    private void OnTextEditorLostFocus(object sender, RoutedEventArgs e) => CommitTextEdit(cancel: false);

    private void OnTextEditorTextChanged(object sender, TextChangedEventArgs e)
    {
        // Also skipped during a commit, because changing Text then would resize an object that is
        // being finalised.
        if (_editingObj == null || _committingText) return;
        var o = _editingObj;
        var size = ImageEditorCore.MeasureTextSize(TextEditorBox.Text ?? "", o.FontSize, o.Bold);
        // Resizes live while typing, in board units, with minimums tied to the font size. A
        // 40-point empty box stays at least 24 wide and 56 tall. No limiting to the board happens
        // until commit.
        o.W = Math.Max(o.FontSize * 0.6, size.Width + 2);
        o.H = Math.Max(o.FontSize * 1.4, size.Height);
        PositionTextEditor(o);
    }

    private void OnBoardDoubleClick(Point boardPoint, EditObject hit)
    {
        if (!_uiReady || !_boardReady) return;
        // Double-click creates or edits text only under the text tool. Double-clicking an image
        // does nothing.
        if (_tool != EditToolKind.Text) return;
        if (hit != null)
        {
            if (hit.IsImage) return;
            // 双击已有文字 = 进入它的编辑状态
            BeginTextEdit(hit);
            return;
        }

        // 双击空白处：以左侧工具区当前选择的字号/颜色/粗体直接创建一个文字对象并进入编辑，
        // 放在双击点击点位，不再使用「文字内容」输入框。
        var size = ParseDouble(TextSize.Text, 32, 8, 300);
        // The parsed size (32 if unreadable, limited to 8 to 300) is written back so the box shows
        // the value actually used.
        TextSize.Text = size.ToString("0.##");
        var bold = TextBold.IsChecked == true;
        var color = (TextColorSwatch.Background as SolidColorBrush)?.Color ?? Colors.Black;
        var obj = ImageEditorCore.CreateTextObject("", size, bold, color, _boardW, _boardH);
        // A new empty object still needs a clickable area: at least twice the font size wide and
        // 1.4 times as tall.
        obj.W = Math.Max(obj.W, size * 2);
        obj.H = Math.Max(obj.H, size * 1.4);
        // Centred on the click, then limited to the board. A 32-point box at (10, 10) gets X =
        // clamp(10 − 32) = 0.
        obj.X = ImageEditorCore.Clamp(boardPoint.X - obj.W / 2.0, 0, Math.Max(0, _boardW - obj.W));
        obj.Y = ImageEditorCore.Clamp(boardPoint.Y - obj.H / 2.0, 0, Math.Max(0, _boardH - obj.H));
        ObjLayer.Objects.Add(obj);
        BeginTextEdit(obj);
        ShowToast("直接输入文字，回车确认，Esc 取消", ToastKind.Info);
    }

    /// <summary>
    /// Reads the size, bold and colour controls and applies them to the selected text object,
    /// re-centring it on its old midpoint. The size box is normalised even when no text object is
    /// selected.
    /// </summary>
    private void ApplyTextStyleToSelection()
    {
        if (!_uiReady || !_boardReady) return;
        var size = ParseDouble(TextSize.Text, 32, 8, 300);
        TextSize.Text = size.ToString("0.##");
        var bold = TextBold.IsChecked == true;
        var color = (TextColorSwatch.Background as SolidColorBrush)?.Color ?? Colors.Black;
        var o = ObjLayer.Selected;
        if (o == null || o.IsImage) return;
        o.FontSize = size;
        o.Bold = bold;
        o.TextColor = color;
        UpdateTextObjectGeometry(o, keepTopLeft: false);
        ObjLayer.Refresh();
        // When the restyled object is the one being edited, the overlay box is updated too so its
        // font and bounds match.
        if (ReferenceEquals(o, _editingObj))
        {
            StyleTextEditor(o);
            PositionTextEditor(o);
        }
        UpdateFloatPanel();
    }

    /// <summary>
    /// Fills the style controls from the selected text object. Images and an empty selection leave
    /// the controls as they are.
    /// </summary>
    private void SyncTextPanelFromSelection()
    {
        if (!_uiReady) return;
        var o = ObjLayer.Selected;
        if (o == null || o.IsImage) return;
        _syncingTextPanel = true;
        TextSize.Text = o.FontSize.ToString("0.##");
        TextBold.IsChecked = o.Bold;
        TextColorSwatch.Background = new SolidColorBrush(o.TextColor);
        _syncingTextPanel = false;
    }

    private void OnTextStyleChanged(object sender, RoutedEventArgs e)
    {
        // Ignores changes caused by SyncTextPanelFromSelection filling the controls.
        if (_syncingTextPanel) return;
        ApplyTextStyleToSelection();
    }

    private void OnTextSizeKeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter applies a typed font size; other keys edit the box normally.
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        ApplyTextStyleToSelection();
    }

    /// <summary>
    /// Rebuilds the whole floating-object list and its counters from ObjLayer.Objects on every
    /// call. Rows are numbered from 1 for images and labelled with the text for text objects.
    /// </summary>
    private void UpdateFloatPanel()
    {
        if (!_uiReady) return;
        var nImg = 0;
        var nText = 0;
        foreach (var o in ObjLayer.Objects)
        {
            if (o.IsImage) nImg++;
            else nText++;
        }
        FloatImgCount.Text = nImg.ToString();
        FloatTextCount.Text = nText.ToString();
        FloatCount.Text = ObjLayer.Objects.Count.ToString();

        FloatListPanel.Children.Clear();
        for (var i = 0; i < ObjLayer.Objects.Count; i++)
        {
            var o = ObjLayer.Objects[i];
            var row = new Border
            {
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(9, 5, 9, 5),
                Margin = new Thickness(0, 0, 0, 5)
            };
            row.SetResourceReference(Border.BackgroundProperty, "SurfaceMutedBrush");
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var label = o.IsImage ? $"🖼 图片 {i + 1}" : "T " + o.Text;
            var tb = new TextBlock
            {
                Text = label,
                FontSize = 11.5,
                Foreground = HexBrush("#344054"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            var del = new Button
            {
                Content = "删除",
                FontSize = 11,
                Foreground = HexBrush("#EF4444"),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Padding = new Thickness(4, 0, 0, 0)
            };
            // Copied per iteration so each delete button removes the object of its own row.
            var captured = o;
            del.Click += (_, _) => ObjLayer.RemoveObject(captured);
            Grid.SetColumn(tb, 0);
            Grid.SetColumn(del, 1);
            g.Children.Add(tb);
            g.Children.Add(del);
            row.Child = g;
            FloatListPanel.Children.Add(row);
        }
        FloatEmptyText.Visibility = ObjLayer.Objects.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        if (!_uiReady) return;
        var hasSel = EraseLayer.HasSelection();
        // A draft also counts unfinished freehand anchors and point lists, so Clear Selection
        // works before a selection is complete.
        var hasDraft = hasSel || EraseLayer.Anchors.Count > 0 || EraseLayer.SelPoints != null;
        ClearSelBtn.IsEnabled = hasDraft;
        // Apply needs a board plus either a finished selection or at least one floating object.
        ApplyBtn.IsEnabled = _boardReady && (hasSel || ObjLayer.Objects.Count > 0);
        UndoBtn.IsEnabled = _boardReady && _undoStack.Count > 0;
        FloatBubbleBtn.IsEnabled = ObjLayer.Objects.Count > 0;
        DownloadBtn.IsEnabled = _boardReady;
        DownloadBtn.Opacity = _boardReady ? 1 : 0.45;
    }

    // ── 交互 ──

    private void OnToggleBoardSettings(object sender, RoutedEventArgs e)
    {
        // Toggles the settings body and its label, then recomputes how the left column shares its
        // height.
        var expanded = BoardSettingsBody.Visibility == Visibility.Visible;
        BoardSettingsBody.Visibility = expanded ? Visibility.Collapsed : Visibility.Visible;
        BoardSettingsToggleText.Text = expanded ? "展开" : "折叠";
        UpdateLeftColumnStretch();
    }

    private void OnClearBoard(object sender, RoutedEventArgs e)
    {
        // Uses the same confirmation as replacing the board, and leaves the editor empty and in
        // image mode.
        if (!_boardReady) return;
        if (!ConfirmReplaceBoard()) return;
        ResetEditor();
        ShowEmptyStage();
        SetBoardMode(false);
        ShowToast("已删除图片，画板已清空", ToastKind.Success);
    }

    private void OnModeImage(object sender, RoutedEventArgs e) => SetBoardMode(false);
    private void OnModeBlank(object sender, RoutedEventArgs e) => SetBoardMode(true);

    private void OnPickBoardImage(object sender, MouseButtonEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = "图片|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.tif;*.tiff|所有文件|*.*"
        };
        // A cancelled dialog leaves the board unchanged.
        if (dlg.ShowDialog() == true) LoadBoardImage(dlg.FileName);
    }

    private void OnCreateBlankBoard(object sender, RoutedEventArgs e) => CreateBlankBoard(silent: false);

    private void OnBlankColorAlphaChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_uiReady) return;
        // The slider works in percent; 75 becomes an alpha of 0.75. The blank board is regenerated
        // if it is still untouched.
        _blankColorAlpha = e.NewValue / 100.0;
        BlankColorAlphaVal.Text = $"{Math.Round(e.NewValue)}%";
        UpdateBoardFillPreview();
    }

    private void OnBoardOpacityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_uiReady) return;
        // 画板整体透明度：只改预览舞台与导出透明度，不改画板像素/undo，滑块与数值文本同步更新
        _boardOpacity = e.NewValue / 100.0;
        BlankOpacityVal.Text = $"{Math.Round(e.NewValue)}%";
        BoardImage.Opacity = _boardOpacity;
    }

    /// <summary>
    /// Regenerates the blank board with the current colour and alpha, but only for an unedited
    /// blank board in blank mode. Once something has been applied, or when the board came from an
    /// image, only the opacity is refreshed.
    /// </summary>
    private void UpdateBoardFillPreview()
    {
        BoardImage.Opacity = _boardOpacity;
        if (!_boardReady || !_isBlankMode || _boardFromImage || _undoStack.Count > 0) return;
        // 改底色/透明度/背景色预设时重建空白画板
        _board = ImageEditorCore.CreateSolidBoard(_boardW, _boardH, _blankColor, _blankColorAlpha);
        BoardContentChanged();
    }

    private void OnToolErase(object sender, RoutedEventArgs e) => SetTool(EditToolKind.Erase);
    private void OnToolImage(object sender, RoutedEventArgs e) => SetTool(EditToolKind.Image);
    private void OnToolText(object sender, RoutedEventArgs e) => SetTool(EditToolKind.Text);

    private void OnSelModeChanged(object sender, RoutedEventArgs e)
    {
        if (!_uiReady) return;
        // Any existing selection is dropped because rectangle and freehand drafts are not
        // interchangeable.
        EraseLayer.SelMode = SelModeFree.IsChecked == true ? SelectionModeKind.Free : SelectionModeKind.Rect;
        EraseLayer.ClearSelection(silent: true); // 切换模式先重置已有选区
        UpdateEraseHint();
    }

    private void OnFillModeChanged(object sender, RoutedEventArgs e)
    {
        if (!_uiReady) return;
        var color = FillModeColor.IsChecked == true;
        EraseLayer.FillMode = color ? EraseFillKind.Color : EraseFillKind.Transparent;
        // The fill colour row appears only in colour-fill mode, and the eyedropper, which feeds
        // that colour, is turned off with it.
        FillColorRow.Visibility = color ? Visibility.Visible : Visibility.Collapsed;
        if (!color && EraseLayer.PickingColor) SetPickingColor(false);
        EraseLayer.Refresh();
    }

    private void OnFillAlphaChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_uiReady) return;
        // Percent to fraction, the same scale that OnColorPicked writes back.
        EraseLayer.FillAlpha = e.NewValue / 100.0;
        FillAlphaVal.Text = $"{Math.Round(e.NewValue)}%";
    }

    private void OnTogglePickColor(object sender, RoutedEventArgs e)
    {
        // The eyedropper needs a board to sample from.
        if (!_boardReady) return;
        SetPickingColor(!EraseLayer.PickingColor);
    }

    private void OnClearSelection(object sender, RoutedEventArgs e) => EraseLayer.ClearSelection(silent: true);

    private void OnAddFloatImage(object sender, RoutedEventArgs e) => AddFloatImage();
    private void OnToggleFloatPopup(object sender, RoutedEventArgs e) => FloatPopup.IsOpen = !FloatPopup.IsOpen;
    private void OnCloseFloatPopup(object sender, RoutedEventArgs e) => FloatPopup.IsOpen = false;

    private void OnUndo(object sender, RoutedEventArgs e) => UndoLast();
    private void OnApplyToBoard(object sender, RoutedEventArgs e) => ApplyToBoard();
    private void OnDownload(object sender, RoutedEventArgs e) => Download();

    private void OnToggleBackdrop(object sender, RoutedEventArgs e)
        => BackdropPanel.Visibility = BackdropPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;

    private void OnBackdropPreset(object sender, RoutedEventArgs e)
    {
        // Preset buttons carry their colour as a hex string in Tag. A value that does not parse
        // falls back to the theme preview colour.
        if (sender is Button b && b.Tag is string hex)
            ApplyBackdropColor(ImageEditorCore.ParseHex(hex, Theme.PreviewColor));
    }

    /// <summary>
    /// Marks the backdrop as chosen by the user, so later theme switches stop overriding it. In
    /// blank mode with a board present, the colour also becomes the blank fill.
    /// </summary>
    private void ApplyBackdropColor(Color c)
    {
        _backdropColor = c;
        _backdropTouched = true;
        UpdateBackdropUi();
        // 空白模式下已有画板时，把背景色同步为空白画板底色
        if (_boardReady && _isBlankMode)
        {
            _blankColor = c;
            BlankColorSwatch.Background = new SolidColorBrush(c);
            BlankColorHex.Text = ImageEditorCore.Hex(c);
            UpdateBoardFillPreview();
        }
    }

    private void UpdateBackdropUi()
    {
        // One brush is shared by every element that shows the backdrop, so they always agree.
        var brush = new SolidColorBrush(_backdropColor);
        BackdropLayer.Background = brush;
        StageBox.Background = brush;
        BackdropDot.Background = brush;
        BackdropSwatch.Background = brush;
        BackdropHex.Text = ImageEditorCore.Hex(_backdropColor);
    }

    /// <summary>
    /// Called on theme switches. Colours the user never set follow the theme. A blank board that is
    /// still pristine (not from an image, colour not set by the user, no undo, no objects) is
    /// rebuilt in the new colour through SetBoard.
    /// </summary>
    public void ApplySystemTheme(bool isDark)
    {
        if (!_uiReady) return;
        if (!_backdropTouched) _backdropColor = Theme.PreviewColor;
        if (!_blankTouched) SyncBlankColorWithBackdrop();
        UpdateBackdropUi();
        if (_boardReady && !_boardFromImage && !_blankTouched
            && _undoStack.Count == 0 && ObjLayer.Objects.Count == 0)
            SetBoard(ImageEditorCore.CreateSolidBoard(_boardW, _boardH, _blankColor, _blankColorAlpha),
                "", false);
        // StyleModeButton assigns brushes directly rather than as resource references, so the
        // buttons must be restyled here to pick up the new theme.
        StyleModeButton(ModeBlankBtn, _isBlankMode);
        StyleModeButton(ModeImageBtn, !_isBlankMode);
        StyleModeButton(ToolEraseBtn, _tool == EditToolKind.Erase);
        StyleModeButton(ToolImageBtn, _tool == EditToolKind.Image);
        StyleModeButton(ToolTextBtn, _tool == EditToolKind.Text);
    }

    // ── 拖拽导入 / 粘贴导入 ──
    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Only file drops are accepted; anything else shows the no-drop cursor.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
        if (paths == null || paths.Length == 0) return;
        e.Handled = true;
        // Only the first dropped path is used, and non-image extensions are ignored without a
        // message.
        if (IsImageFile(paths[0])) LoadBoardImage(paths[0]);
    }

    /// <summary>
    /// Case-insensitive check on the extension; ".PNG" matches.
    /// </summary>
    private static bool IsImageFile(string path) => System.IO.Path.GetExtension(path).ToLowerInvariant()
        is ".png" or ".jpg" or ".jpeg" or ".bmp" or ".gif" or ".webp" or ".tif" or ".tiff";

    private void TryPasteImage()
    {
        try
        {
            // Any exception from clipboard access is swallowed, so a failed paste does nothing.
            if (!System.Windows.Clipboard.ContainsImage()) return;
            var bmp = System.Windows.Clipboard.GetImage();
            if (bmp == null) return;
            ReplaceBoardFromBitmap(bmp);
        }
        catch { }
    }

    /// <summary>
    /// Keyboard shortcuts for the whole control, handled in the preview phase so they run before
    /// child controls.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        if (!_uiReady) return;
        // Escape first leaves eyedropper mode and stops there. Otherwise it hides the backdrop
        // panel and clears the object selection, without marking the key handled.
        if (e.Key == Key.Escape)
        {
            // Esc 先退出吸管模式；否则收起背景色面板并取消选中
            if (EraseLayer.PickingColor)
            {
                SetPickingColor(false);
                e.Handled = true;
                return;
            }
            BackdropPanel.Visibility = Visibility.Collapsed;
            ObjLayer.Select(null);
            return;
        }
        // Matches Ctrl alone; Ctrl+Shift+V does not paste.
        if (e.Key == Key.V &&
            Keyboard.Modifiers == ModifierKeys.Control)
        {
            TryPasteImage();
            e.Handled = true;
            return;
        }
        // Delete and Backspace remove the selected floating object under the image or text tool,
        // but not while any TextBox has focus, so editing text keeps normal key behaviour.
        if ((e.Key == Key.Delete || e.Key == Key.Back) && _tool != EditToolKind.Erase && ObjLayer.Selected != null)
        {
            if (Keyboard.FocusedElement is TextBox) return; // 正在编辑文本框时不拦截删除
            ObjLayer.RemoveObject(ObjLayer.Selected);
            e.Handled = true;
        }
    }

    // ── 颜色 ──
    private void OnPickBlankColor(object sender, RoutedEventArgs e)
    {
        // Marking the blank colour as chosen stops theme and backdrop syncing from replacing it.
        var picked = PickColor(_blankColor);
        if (picked == null) return;
        _blankColor = picked.Value;
        _blankTouched = true;
        BlankColorSwatch.Background = new SolidColorBrush(picked.Value);
        BlankColorHex.Text = ImageEditorCore.Hex(picked.Value);
        UpdateBoardFillPreview();
    }

    private void OnPickFillColor(object sender, RoutedEventArgs e)
    {
        // The new colour is stored on the erase layer, where ApplyToBoard reads it.
        var picked = PickColor(EraseLayer.FillColor);
        if (picked == null) return;
        EraseLayer.FillColor = picked.Value;
        FillColorSwatch.Background = new SolidColorBrush(picked.Value);
        FillColorHex.Text = ImageEditorCore.Hex(picked.Value);
    }

    private void OnPickTextColor(object sender, RoutedEventArgs e)
    {
        // The swatch brush holds the current text colour, with black as the fallback. Picking then
        // restyles the selected text object.
        var cur = (TextColorSwatch.Background as SolidColorBrush)?.Color ?? Colors.Black;
        var picked = PickColor(cur);
        if (picked == null) return;
        TextColorSwatch.Background = new SolidColorBrush(picked.Value);
        ApplyTextStyleToSelection();
    }

    private void OnPickBackdropColor(object sender, RoutedEventArgs e)
    {
        var picked = PickColor(_backdropColor);
        if (picked != null) ApplyBackdropColor(picked.Value);
    }

    /// <summary>弹出调色板选色；返回的颜色保留原有透明度。</summary>
    private Color? PickColor(Color current)
    {
        // The dialog result is recombined with the alpha of the current colour; a half-transparent
        // colour stays half-transparent after picking.
        var picked = ColorWheelDialog.Pick(Window.GetWindow(this), current);
        return picked == null ? null : Color.FromArgb(current.A, picked.Value.R, picked.Value.G, picked.Value.B);
    }

    /// <summary>
    /// Puts every swatch, hex label and percentage label into the starting state that matches the
    /// field defaults.
    /// </summary>
    private void UpdateColorUi()
    {
        BlankColorSwatch.Background = new SolidColorBrush(_blankColor);
        BlankColorHex.Text = ImageEditorCore.Hex(_blankColor);
        FillColorSwatch.Background = new SolidColorBrush(EraseLayer.FillColor);
        FillColorHex.Text = ImageEditorCore.Hex(EraseLayer.FillColor);
        TextColorSwatch.Background = new SolidColorBrush(Colors.Black);
        UpdateBackdropUi();
        FillAlphaVal.Text = "100%";
        BlankColorAlphaVal.Text = "100%";
        BlankOpacityVal.Text = "100%";
        BoardImage.Opacity = _boardOpacity;
    }

    // ── 小工具 ──
    private static SolidColorBrush HexBrush(string hex)
    {
        // Frozen brushes cannot be changed, which lets them be shared.
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Resources are looked up at call time, and a fixed hex is the fallback when a key is missing,
    /// so styling still works without theme resources.
    /// </summary>
    private static void StyleModeButton(Button b, bool active)
    {
        var accent = ThemeBrush("AccentBrush", "#6366F1");
        var accentLine = ThemeBrush("AccentLineBrush", "#CDCEFA");
        var muted = ThemeBrush("SurfaceMutedBrush", "#F2F3F5");
        var borderStrong = ThemeBrush("BorderStrongBrush", "#F1F2F4");
        var textSecondary = ThemeBrush("TextSecondaryBrush", "#667085");
        var accentSoft = ThemeBrush("AccentSoftBrush", "#EEF2FF");
        b.Background = active ? accentSoft : muted;
        b.BorderBrush = active ? accentLine : borderStrong;
        b.Foreground = active ? accent : textSecondary;
        b.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
    }

    /// <summary>
    /// Falls back to the hex brush when there is no running application or the key is missing or is
    /// not a brush.
    /// </summary>
    private static Brush ThemeBrush(string key, string fallback)
        => Application.Current?.TryFindResource(key) as Brush ?? HexBrush(fallback);

    /// <summary>
    /// Shows one shared toast. A new message replaces the current one, fades in from whatever
    /// opacity the toast has, and restarts the hide timer.
    /// </summary>
    private void ShowToast(string message, ToastKind kind)
    {
        var bg = kind switch
        {
            ToastKind.Success => "#10B981",
            ToastKind.Warning => "#F59E0B",
            ToastKind.Error => "#EF4444",
            _ => "#5F3EF8"
        };
        var icon = kind switch
        {
            ToastKind.Success => "✓ ",
            ToastKind.Warning => "! ",
            ToastKind.Error => "✕ ",
            _ => "i "
        };
        Toast.Background = HexBrush(bg);
        ToastText.Text = icon + message;
        Toast.Visibility = Visibility.Visible;
        var fadeIn = new DoubleAnimation(
            1,
            TimeSpan.FromMilliseconds(140))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Toast.BeginAnimation(OpacityProperty, fadeIn);
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    private void HideToast()
    {
        var fadeOut = new DoubleAnimation(
            0,
            TimeSpan.FromMilliseconds(180))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
        };
        // A toast shown during the fade-out restarts the timer, so the element is not collapsed
        // then. Clearing the animation stops its held value from overriding the opacity.
        fadeOut.Completed += (_, _) =>
        {
            if (_toastTimer.IsEnabled) return;
            Toast.Visibility = Visibility.Collapsed;
            Toast.BeginAnimation(OpacityProperty, null);
        };
        Toast.BeginAnimation(OpacityProperty, fadeOut);
    }

    private enum ToastKind { Info, Success, Warning, Error }

    /// <summary>
    /// Unreadable input returns the fallback; readable input is limited to [min, max]. With range 8
    /// to 300, "500" gives 300 and "" gives the fallback.
    /// </summary>
    private static int ParseInt(string text, int fallback, int min, int max)
        => int.TryParse(text?.Trim(), out var v) ? (int)ImageEditorCore.Clamp(v, min, max) : fallback;

    private static double ParseDouble(string text, double fallback, double min, double max)
        => double.TryParse(text?.Trim(), out var v) ? ImageEditorCore.Clamp(v, min, max) : fallback;
}
