/*
 * A WPF overlay that collects an erase/modify selection in board coordinates, either as a freehand
 * outline or as a dragged rectangle, and draws it scaled to screen with the chosen fill preview.
 * Freehand clicks add anchors, and mouse moves extend a trail that becomes a segment at the next
 * click; a double click copies everything into SelPoints and marks the outline finished. Rectangle
 * drags keep a live start/current pair until button up, then store four corners in SelPoints. A
 * separate picking mode reads colours through PixelProbe. StateChanged fires after each selection
 * change, and BuildSelectionGeometry hands the board-space shape to callers.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using JallaVo.Core;

namespace JallaVo.Tools
{
    // ★ 修改/擦除圖層 —— 在畫布上以「自由框線」或「矩形選取」建立選區，供修改/擦除使用
    //    自由框線：單擊加錨點，拖動沿途記錄軌跡，雙擊結束；右鍵回溯上一段。
    //    矩形選取：在畫布拖出矩形；右鍵清空。
    public sealed class EraseLayer : FrameworkElement
    {
        private static readonly Brush AccentBrush = EditLayerUtil.Freeze(new SolidColorBrush(Color.FromRgb(95, 62, 248)));
        private static readonly Brush SelStroke = EditLayerUtil.Freeze(new SolidColorBrush(Color.FromRgb(239, 68, 68)));
        private static readonly Brush WhiteBrush = EditLayerUtil.Freeze(new SolidColorBrush(Colors.White));
        /// <summary>
        /// All pens share the red stroke: SolidPen outlines a stored rectangle, ThinDashPen a
        /// rectangle being dragged, ClosePen the dashed closing line, CurvePen the freehand outline
        /// and AnchorPen the anchor circles.
        /// </summary>
        private static readonly Pen SolidPen = EditLayerUtil.FreezePen(SelStroke, 2);
        private static readonly Pen ThinDashPen = EditLayerUtil.FreezePen(SelStroke, 1.5, 5, 4);
        private static readonly Pen ClosePen = EditLayerUtil.FreezePen(SelStroke, 2.5, 6, 4);
        private static readonly Pen CurvePen = EditLayerUtil.FreezePen(SelStroke, 2.5);
        private static readonly Pen AnchorPen = EditLayerUtil.FreezePen(SelStroke, 2);
        /// <summary>
        /// Alpha 64 of 255; used as the preview fill whenever FillMode is not Color.
        /// </summary>
        private static readonly Brush TransparentModeFill = EditLayerUtil.Freeze(new SolidColorBrush(Color.FromArgb(64, 239, 68, 68)));

        private bool _active = true;
        public bool Active
        {
            get => _active;
            // Turning hit testing off stops this layer from receiving mouse input, and OnRender
            // then draws only the transparent backdrop.
            set { _active = value; IsHitTestVisible = value; Cursor = value ? Cursors.Cross : Cursors.Arrow; InvalidateVisual(); }
        }

        // 板面座標 → 螢幕座標的縮放比
        public double Scale { get; set; } = 1;

        /// <summary>
        /// Only selects which state OnRender, HasSelection and BuildSelectionGeometry read;
        /// switching modes does not clear the other mode's points.
        /// </summary>
        public SelectionModeKind SelMode { get; set; }

        public EraseFillKind FillMode { get; set; }
        // 填色狀態：顏色與不透明度
        private Color _fillColor = Colors.White;
        private double _fillAlpha = 1;
        private System.Windows.Media.Brush _fillBrushCache; // 選區填色半透明預覽，改色/改不透明度時失效
        public Color FillColor
        {
            get => _fillColor;
            set { _fillColor = value; _fillBrushCache = null; InvalidateVisual(); }
        }
        public double FillAlpha
        {
            get => _fillAlpha;
            set { _fillAlpha = value; _fillBrushCache = null; InvalidateVisual(); }
        }

        /// <summary>
        /// Freehand invariant: Segments[i] runs from Anchors[i] to Anchors[i+1], and CurrentTrail
        /// starts at the last anchor, so Segments.Count is Anchors.Count - 1 whenever anchors
        /// exist.
        /// </summary>
        public List<Point> Anchors { get; } = new();
        public List<List<Point>> Segments { get; } = new();
        public List<Point> CurrentTrail { get; } = new();
        public bool Finished;
        /// <summary>
        /// Board-space snapshot: the joined freehand points after a double click, or the four
        /// rectangle corners after a drag.
        /// </summary>
        public List<Point> SelPoints;

        // 矩形選取拖曳狀態
        private Point? _rectStart, _rectCur;
        private bool _dragging;

        /// <summary>
        /// Called with floored integer board coordinates; a null result leaves the fill colour
        /// untouched.
        /// </summary>
        public Func<int, int, (Color color, double alpha)?> PixelProbe;

        // ── 取色模式 ── 由外部按鈕觸發，下一次點畫布即取色並結束取色模式，不動現有選區
        private bool _picking;
        public bool PickingColor
        {
            get => _picking;
            set { _picking = value; Cursor = value ? Cursors.Hand : Cursors.Cross; }
        }

        public event Action StateChanged;
        public event Action<Color, double> ColorPicked;

        // 外部要求重畫選區覆蓋層
        public void Refresh() => InvalidateVisual();

        // 拉選取時滑鼠移動頻繁：坐標/資料仍即時更新，繪製合併到下一個 Render 優先級執行 ——
        // 每一幀最多一次重繪。
        private bool _repaintQueued;
        private void QueueRepaint()
        {
            // The flag keeps at most one pending dispatcher callback, however many moves arrive
            // before it runs.
            if (_repaintQueued) return;
            _repaintQueued = true;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render,
                new Action(() => { _repaintQueued = false; InvalidateVisual(); }));
        }

        /// <summary>
        /// silent skips StateChanged for callers that report the change themselves.
        /// </summary>
        public void ClearSelection(bool silent = false)
        {
            Anchors.Clear(); Segments.Clear(); CurrentTrail.Clear();
            Finished = false; SelPoints = null;
            _rectStart = null; _rectCur = null;
            InvalidateVisual();
            if (!silent) StateChanged?.Invoke();
        }

        public bool HasSelection()
        {
            // Freehand needs a finished outline with three anchors; rectangle needs SelPoints,
            // which holds four corners only after a large enough drag.
            if (SelMode == SelectionModeKind.Free) return Finished && Anchors.Count >= 3;
            return SelPoints != null && SelPoints.Count >= 3;
        }

        /// <summary>
        /// Anchor points appear twice, as one segment's end and the next one's start: anchors A,B
        /// with segment [A,p,B] and trail [B,q] give [A,p,B,B,q].
        /// </summary>
        public List<Point> GetOpenPoints() // 把所有已完成段 + 目前路徑併成單一陣列
        {
            var all = new List<Point>();
            foreach (var s in Segments) all.AddRange(s);
            all.AddRange(CurrentTrail);
            return all;
        }

        // 先把板面座標一次換算成螢幕座標，再交給幾何建立。
        private List<Point> ToScreenPoints(IReadOnlyList<Point> boardPts)
        {
            var screen = new List<Point>(boardPts.Count);
            for (int i = 0; i < boardPts.Count; i++) screen.Add(ToScreen(boardPts[i]));
            return screen;
        }

        // 選區填色半透明快取：延遲建立；非填色模式一律用 TransparentModeFill
        private Brush GetSelFill()
        {
            if (FillMode != EraseFillKind.Color) return TransparentModeFill;
            if (_fillBrushCache == null)
            {
                // Alpha is floored at 0.08: FillAlpha 0 gives byte 20 (20.4 rounded), and 0.5
                // gives 127.5, which Math.Round takes to even, 128.
                var b = new SolidColorBrush(Color.FromArgb((byte)Math.Round(Math.Max(_fillAlpha, 0.08) * 255),
                    _fillColor.R, _fillColor.G, _fillColor.B));
                b.Freeze();
                _fillBrushCache = b;
            }
            return _fillBrushCache;
        }

        protected override void OnRender(DrawingContext dc)
        {
            // 填滿整個畫布讓 hit 測試命中
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
            if (!Active) return;
            var fill = GetSelFill();
            if (SelMode == SelectionModeKind.Rect)
            {
                // A drag in progress wins over the stored polygon; mouse down also clears
                // SelPoints.
                if (_rectStart != null && _rectCur != null)
                {
                    var r = RectFrom(ToScreen(_rectStart.Value), ToScreen(_rectCur.Value));
                    dc.DrawRectangle(fill, ThinDashPen, r);
                }
                else if (SelPoints != null && SelPoints.Count >= 3)
                {
                    var g = ImageEditorCore.BuildPolygonPath(ToScreenPoints(SelPoints), true);
                    if (g != null) dc.DrawGeometry(fill, SolidPen, g);
                }
                return;
            }

            var pts = ToScreenPoints(GetOpenPoints());
            // With a single anchor just placed the point list is [A], so nothing is drawn, not
            // even its circle.
            if (pts.Count < 2) return;

            // Fill needs a closed shape of at least three points; the outline is drawn open and
            // closed visually by the dashed line below.
            if (pts.Count >= 3)
            {
                var fillGeo = ImageEditorCore.BuildSmoothPath(pts, true);
                if (fillGeo != null) dc.DrawGeometry(fill, null, fillGeo);
            }
            var g2 = ImageEditorCore.BuildSmoothPath(pts, false);
            if (g2 != null) dc.DrawGeometry(null, CurvePen, g2);
            // 最後一點↔第一點的閉合虛直線
            var p0 = pts[0];
            var p1 = pts[pts.Count - 1];
            // Skipped when the ends already coincide within 0.01, as after drawing back to the
            // start.
            if (Math.Abs(p0.X - p1.X) > 0.01 || Math.Abs(p0.Y - p1.Y) > 0.01)
                dc.DrawLine(ClosePen, p1, p0);
            foreach (var a in Anchors) dc.DrawEllipse(WhiteBrush, AnchorPen, ToScreen(a), 5, 5);
        }

        // ── screen <-> board ──
        private Point ToScreen(Point board) => new Point(board.X * Scale, board.Y * Scale);
        /// <summary>
        /// Scale is the divisor here, so it must be non-zero for board positions to be finite.
        /// </summary>
        private Point ToBoard(Point screen) => new Point(screen.X / Scale, screen.Y / Scale);
        private static Rect RectFrom(Point a, Point b)
            => new Rect(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (!Active) return;
            var sp = e.GetPosition(this);
            var bp = ToBoard(sp);
            // 自由框線：雙擊結束
            if (e.ClickCount >= 2 && SelMode == SelectionModeKind.Free && Anchors.Count >= 3)
            {
                Finished = true;
                SelPoints = GetOpenPoints();
                InvalidateVisual();
                StateChanged?.Invoke();
                e.Handled = true;
                return;
            }
            // 取色模式：取得該點顏色+alpha 後結束取色，呼叫端顯示於 UI
            if (PickingColor)
            {
                // Math.Floor maps a position such as -0.3 to pixel -1 rather than 0.
                var px = PixelProbe?.Invoke((int)Math.Floor(bp.X), (int)Math.Floor(bp.Y));
                if (px is { } p) { FillColor = p.color; FillAlpha = p.alpha; ColorPicked?.Invoke(p.color, p.alpha); }
                PickingColor = false; Cursor = Cursors.Cross;
                StateChanged?.Invoke();
                return;
            }
            if (SelMode == SelectionModeKind.Rect)
            {
                // Starts a fresh rectangle and drops the old one; capture keeps button-up arriving
                // here even if released outside the layer.
                _rectStart = bp; _rectCur = bp;
                SelPoints = null;
                _dragging = true;
                CaptureMouse();
                InvalidateVisual();
                StateChanged?.Invoke();
                e.Handled = true;
                return;
            }
            if (Anchors.Count == 0)
            {
                Anchors.Add(bp);
                CurrentTrail.Clear(); CurrentTrail.Add(bp);
            }
            else
            {
                var last = Anchors[Anchors.Count - 1];
                // A click within 0.01 of the last anchor adds nothing, but still clears Finished
                // and SelPoints below.
                if (Math.Abs(last.X - bp.X) > 0.01 || Math.Abs(last.Y - bp.Y) > 0.01)
                {
                    var tailLast = CurrentTrail.Count > 0 ? (Point?)CurrentTrail[CurrentTrail.Count - 1] : null;
                    // Avoids appending bp again when the trail already ends exactly there.
                    if (tailLast == null || Math.Abs(tailLast.Value.X - bp.X) > 0.01 || Math.Abs(tailLast.Value.Y - bp.Y) > 0.01)
                        CurrentTrail.Add(bp);
                    // Copied, because CurrentTrail is cleared and reused for the next segment.
                    Segments.Add(new List<Point>(CurrentTrail));
                    Anchors.Add(bp);
                    CurrentTrail.Clear(); CurrentTrail.Add(bp);
                }
            }
            Finished = false; SelPoints = null;
            InvalidateVisual();
            StateChanged?.Invoke();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!Active) return;
            var sp = e.GetPosition(this);
            var bp = ToBoard(sp);
            // 取色模式：滑過畫布即時回報顏色
            if (PickingColor)
            {
                var px = PixelProbe?.Invoke((int)Math.Floor(bp.X), (int)Math.Floor(bp.Y));
                if (px is { } p) ColorPicked?.Invoke(p.color, p.alpha);
                return;
            }
            // Checked before the mode test, so a rectangle drag keeps updating even though it only
            // begins in Rect mode.
            if (_dragging && _rectStart != null)
            {
                _rectCur = bp;
                QueueRepaint();
                return;
            }
            // Moves are recorded whether or not a button is held, but only after the first anchor
            // and before finishing.
            if (SelMode != SelectionModeKind.Free || Finished) return;
            if (CurrentTrail.Count == 0) return;
            var last = CurrentTrail[CurrentTrail.Count - 1];
            double dx = bp.X - last.X, dy = bp.Y - last.Y;
            // Squared distance 4 means 2 board units: a move of (1.5, 1.5) gives 4.5 and adds a
            // point, while (1, 1) gives 2 and is ignored.
            if (dx * dx + dy * dy >= 4.0) // 板面座標移動至少 2px 才加點
            {
                CurrentTrail.Add(bp);
                QueueRepaint(); // ★ 不用同步 InvalidateVisual()：每個滑鼠事件都同步重繪會把
                                // UI 執行緒堆爆；QueueRepaint 每幀最多重繪一次
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            // Only a rectangle drag sets _dragging, so freehand clicks end here.
            if (!_dragging) return;
            _dragging = false;
            ReleaseMouseCapture();
            if (_rectStart != null && _rectCur != null)
            {
                var rr = RectFrom(_rectStart.Value, _rectCur.Value);
                // Smaller rectangles leave SelPoints null, so a plain click clears the rectangle
                // selection; corners run top-left, top-right, bottom-right, bottom-left.
                if (rr.Width >= 2 && rr.Height >= 2)
                    SelPoints = new List<Point> { new Point(rr.Left, rr.Top), new Point(rr.Right, rr.Top), new Point(rr.Right, rr.Bottom), new Point(rr.Left, rr.Bottom) };
            }
            _rectStart = null; _rectCur = null;
            InvalidateVisual();
            StateChanged?.Invoke();
        }

        // 右鍵：自由框線回溯上一動作，矩形直接清空
        protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonDown(e);
            if (!Active) return;
            if (SelMode == SelectionModeKind.Rect) ClearSelection(false);
            else CancelLastPath();
            e.Handled = true;
        }

        public void CancelLastPath()
        {
            if (Anchors.Count == 0) return;
            // If the trail holds dragged points beyond the anchor, only that unfinished drag is
            // discarded and the anchor stays.
            if (CurrentTrail.Count > 1)
            {
                CurrentTrail.Clear();
                CurrentTrail.Add(Anchors[Anchors.Count - 1]);
            }
            else
            {
                // Otherwise the last anchor and the segment leading to it go: anchors A,B with
                // trail [B] become anchor A with trail [A]; a lone anchor leaves everything empty.
                Anchors.RemoveAt(Anchors.Count - 1);
                if (Segments.Count > 0) Segments.RemoveAt(Segments.Count - 1);
                CurrentTrail.Clear();
                if (Anchors.Count > 0) CurrentTrail.Add(Anchors[Anchors.Count - 1]);
            }
            Finished = false; SelPoints = null;
            InvalidateVisual();
            StateChanged?.Invoke();
        }

        // 板面座標幾何（供呼叫端把選區轉成裁切幾何）：自由框線用完整路徑，矩形用多邊形。
        public Geometry BuildSelectionGeometry()
        {
            // Unlike HasSelection, freehand does not require Finished; any three joined points
            // yield a closed path.
            if (SelMode == SelectionModeKind.Free)
            {
                var pts = GetOpenPoints();
                return pts.Count >= 3 ? ImageEditorCore.BuildSmoothPath(pts, true) : null;
            }
            return (SelPoints != null && SelPoints.Count >= 3) ? ImageEditorCore.BuildPolygonPath(SelPoints, true) : null;
        }
    }

    // ★ Pen/Brush 的建立+冰凍工具
    internal static class EditLayerUtil
    {
        /// <summary>
        /// Returns the same instance after freezing, which makes it unmodifiable and shareable
        /// across threads.
        /// </summary>
        public static Brush Freeze(Brush b) { b.Freeze(); return b; }
        public static Pen FreezePen(Brush brush, double thickness, double dash = 0, double gap = 0)
        {
            var p = new Pen(brush, thickness);
            // WPF dash lengths scale with pen thickness: ThinDashPen at 1.5 with (5, 4) draws
            // 7.5-unit dashes and 6-unit gaps.
            if (dash > 0) { p.DashStyle = new DashStyle(new[] { dash, gap }, 0); p.DashCap = PenLineCap.Flat; }
            p.Freeze();
            return p;
        }
    }
}
