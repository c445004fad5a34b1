/*
 * Draws a board's floating edit objects at the current scale and lets the user select, move,
 * resize, rotate and delete them with the mouse. OnRender draws every object through
 * ImageEditorCore, then draws the selected object's frame, handles, rotate ball and delete button
 * in a frame translated to the object's centre and rotated by its angle. Hit tests undo that
 * rotation with ToLocalScreen, so drawing and hit tests share the same handle positions. A mouse
 * press picks a gesture, and Begin records the object's starting geometry and captures the mouse.
 * Each move then recomputes the object from that record, and release or lost capture ends the
 * gesture and raises ObjectsChanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using JallaVo.Core;

namespace JallaVo.Tools
{

    /// <summary>
    /// 飘浮对象编辑层（与画笔 DrawingLayer 同职能）。
    /// 一套逻辑：在本元素上同时实现鼠标交互和渲染。
    /// 对象支持放大/移动/旋转，手柄/删除按钮与对象外框同以旋转角绕自身中心呈现。
    /// ActualWidth/Height = 画布(板)像素*缩放，与板缩放在同一坐标系。
    /// </summary>
    public sealed class FloatObjectLayer : FrameworkElement
    {
        /// <summary>
        /// List order is paint order: later entries are drawn on top and are tested first by the
        /// reverse hit loops.
        /// </summary>
        public List<EditObject> Objects { get; } = new List<EditObject>();
        /// <summary>
        /// Converts board pixels to element pixels; at Scale 2, board point (100,50) appears at
        /// (200,100), and ToBoard divides back.
        /// </summary>
        public double Scale { get; set; } = 1.0;
        /// <summary>
        /// The board size is passed only to ImageEditorCore.ApplyResize during a resize gesture.
        /// </summary>
        public int BoardWidth { get; set; } = 800;
        public int BoardHeight { get; set; } = 600;

        // 重绘合并：拖动/旋转同一帧只排队一次，Render 优先级之后执行。
        // 这样连续事件不会堆积成一串滞后的重绘。
        private bool _repaintQueued;
        /// <summary>
        /// The flag keeps at most one repaint pending; it is cleared inside the queued callback, so
        /// the first move after that repaint queues a new one.
        /// </summary>
        private void QueueRepaint()
        {
            if (_repaintQueued) return;
            _repaintQueued = true;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render,
                new System.Action(() => { _repaintQueued = false; InvalidateVisual(); }));
        }

        /// <summary>是否处于选择工具（关闭时不响应鼠标编辑）</summary>
        public bool Interactive { get; set; }

        // 飘浮对象手势：
        // 一次左键按住，移动 ⇒ 搬。按住上方的旋转球，顺势拨动改转向。
        // 边上的方柄放大缩小。右上「×」删除。
        private enum Gesture { None, Move, Resize, Rotate }
        /// <summary>
        /// None means no drag is active; mouse move, button up and lost capture all check this
        /// before acting.
        /// </summary>
        private Gesture _gesture = Gesture.None;
        private System.Windows.Point _startScreen;
        private System.Windows.Point _startLocal;
        private System.Windows.Point _startBoard;
        /// <summary>
        /// Snapshot taken by Begin; Move adds the total pointer delta to these values instead of
        /// adding each small step, so positions do not drift.
        /// </summary>
        private double _origX, _origY, _origW, _origH;
        private EditObject _dragObj;
        /// <summary>
        /// Name of the grabbed handle, such as "nw" or "e", as returned by HitHandle; it is empty
        /// for move and rotate.
        /// </summary>
        private string _resizeMode = "";

        // 选中与通知
        public EditObject Selected { get; private set; }
        public event Action SelectionChanged;
        public event Action ObjectsChanged;
        /// <summary>在板上空白单击（没落在任何对象上、且没按住旋转/缩放/移动手势）。
        /// 参数是按板缩放折算过的坐标。</summary>
        public event System.Action<System.Windows.Point> EmptyClicked;
        /// <summary>双击板面；携带命中的飘浮对象（没命中就是 null）。</summary>
        public event System.Action<System.Windows.Point, EditObject> BoardDoubleClicked;
        /// <summary>正被编辑框编辑的对象：渲染时跳过，不绘制它和它的选框。</summary>
        public EditObject EditingObject { get; set; }

        private static readonly Brush AccentBrush =
            EditLayerUtil.Freeze(new SolidColorBrush(Color.FromRgb(95, 62, 248)));
        private static readonly Brush WhiteBrush =
            EditLayerUtil.Freeze(new SolidColorBrush(Colors.White));
        private static readonly Brush DeleteBrush =
            EditLayerUtil.Freeze(new SolidColorBrush(Color.FromRgb(239, 68, 68)));
        private static readonly Pen AccentPen =
            EditLayerUtil.FreezePen(AccentBrush, 1.5);
        private static readonly Pen DeletePen =
            EditLayerUtil.FreezePen(WhiteBrush, 1.5);
        /// <summary>
        /// Half-width of the square hit area around each handle point, so each 10-pixel handle can
        /// be grabbed within a 14-pixel square.
        /// </summary>
        private const double HitTolerance = 7;

        public FloatObjectLayer()
        {
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.Linear);
        }

        /// <summary>外部改完对象列表/参数后调用以重绘</summary>
        public void Refresh() { InvalidateVisual(); }

        /// <summary>选中对象，并把它收到最上层（画在其他对象之上）</summary>
        public void Select(EditObject obj)
        {
            // Selecting the already selected object returns early, so it is not reordered and
            // SelectionChanged is not raised.
            if (ReferenceEquals(Selected, obj)) return;
            Selected = obj;
            if (obj != null)
            {
                // Removing and re-adding moves the object to the end of the list, so it is painted
                // last and tested first.
                Objects.Remove(obj);
                Objects.Add(obj);
            }
            InvalidateVisual();
            SelectionChanged?.Invoke();
        }

        /// <summary>移除对象，并通知选择与对象列表发生变化</summary>
        public void RemoveObject(EditObject obj)
        {
            // Both events fire even if the object was not in the list.
            Objects.Remove(obj);
            if (ReferenceEquals(Selected, obj)) Selected = null;
            InvalidateVisual();
            SelectionChanged?.Invoke();
            ObjectsChanged?.Invoke();
        }

        /// <summary>
        /// 常驻渲染：在 WPF 矢量管线里把对象以缩放后的实际像素尺寸绘制，
        /// 再在选中对象上绘制选框与手柄。
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            // A transparent fill over the whole area makes every point of the element
            // hit-testable, so clicks on empty board still reach the mouse handlers.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
            foreach (EditObject o in Objects)
            {
                if (ReferenceEquals(o, EditingObject)) continue;
                // 按屏幕物理像素绘制，否则高 DPI 屏上会被等比拉大发糊。
                DpiScale m = VisualTreeHelper.GetDpi(this);
                // Passing the DPI scale lets the object be drawn at physical-pixel size.
                ImageEditorCore.DrawObject(dc, o, Scale, m.PixelsPerDip, preview: true);
            }
            // The Contains check keeps an object that was removed from Objects by other code from
            // still getting a frame.
            if (Selected != null && Objects.Contains(Selected) && !ReferenceEquals(Selected, EditingObject))
                DrawSelection(dc, Selected);
        }

        private void DrawSelection(DrawingContext dc, EditObject o)
        {
            // Sizes here are in element pixels, because the frame is drawn at screen scale rather
            // than board scale.
            double w = o.W * Scale;
            double h = o.H * Scale;

            // 顶层：换到屏幕坐标绘制（保持清晰）
            dc.PushTransform(new TranslateTransform(o.CenterX * Scale, o.CenterY * Scale));
            // Translating first and then rotating puts the origin at the object's centre, so
            // everything below uses the same local coordinates that ToLocalScreen produces.
            dc.PushTransform(new RotateTransform(o.Angle));
            double l = -w / 2, t = -h / 2;

            // 外框
            dc.DrawRectangle(null, AccentPen, new Rect(l, t, w, h));
            // 顶部旋转柄（白底紫边紫图标）
            const double rotDist = 37;
            // The stem runs from just above the top edge up into the ball (ball centre 37 above
            // the edge, radius 9); the ball is drawn afterwards and covers its end.
            dc.DrawLine(AccentPen, new Point(0, t - 6), new Point(0, t - rotDist + 3));
            dc.DrawEllipse(WhiteBrush, AccentPen, new Point(0, t - rotDist), 9, 9);
            DrawGlyph(dc, "↻", new Point(0, t - rotDist), AccentBrush, 10);
            // 八个白底紫边方柄
            foreach (var (m, p) in HandlePoints(w, h))
            {
                // Each handle is a 10x10 square centred on its point.
                dc.DrawRectangle(WhiteBrush, AccentPen, new Rect(p.X - 5, p.Y - 5, 10, 10));
            }
            // 删除按钮（右上角红底白×）
            dc.DrawEllipse(DeleteBrush, DeletePen, new Point(w / 2 + 1, t + 1), 9, 9);
            DrawGlyph(dc, "×", new Point(w / 2 + 1, t + 1), WhiteBrush, 9);

            // Two pops undo the rotate and translate pushed above.
            dc.Pop();
            dc.Pop();
        }

        private static void DrawGlyph(DrawingContext dc, string text, Point center, Brush brush, double size)
        {
            var ft = new FormattedText(text,
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                ImageEditorCore.Face,
                size,
                brush,
                1.0);
            // Offsets by half the measured text size so the glyph is centred on the point.
            dc.DrawText(ft, new Point(center.X - ft.Width / 2, center.Y - ft.Height / 2));
        }

        /// <summary>
        /// Handles are yielded clockwise from "nw"; HitHandle returns the first match, so when
        /// handles overlap on a tiny object the earlier name wins (for w = h = 0, every point is
        /// the origin and "nw" is returned).
        /// </summary>
        private static IEnumerable<(string mode, Point p)> HandlePoints(double w, double h)
        {
            double l = -w / 2, t = -h / 2, r = w / 2, b = h / 2;
            yield return ("nw", new Point(l, t));
            yield return ("n", new Point(0, t));
            yield return ("ne", new Point(r, t));
            yield return ("e", new Point(r, 0));
            yield return ("se", new Point(r, b));
            yield return ("s", new Point(0, b));
            yield return ("sw", new Point(l, b));
            yield return ("w", new Point(l, 0));
        }

        // --- 逆变换到对象本地坐标（未旋转的屏幕坐标），便于判定 ---

        private Point ToLocalScreen(EditObject o, Point screen)
        {
            // Moves the point relative to the centre and rotates it by minus the angle. Example:
            // Scale 1, centre (100,100), Angle 90, screen (100,150): dx 0, dy 50, cos 0, sin −1,
            // giving local (50,0), which the 90° draw rotation maps back to (0,50) from the
            // centre.
            double cx = o.CenterX * Scale, cy = o.CenterY * Scale;
            double rad = -o.Angle * Math.PI / 180.0;
            double cos = Math.Cos(rad), sin = Math.Sin(rad);
            double dx = screen.X - cx, dy = screen.Y - cy;
            return new Point(cos * dx - sin * dy, sin * dx + cos * dy);
        }

        private bool HitDelete(EditObject o, Point local)
        {
            double h = o.H * Scale;
            var p = new Point(o.W * Scale / 2 + 1, -h / 2 + 1);
            // Circle test with the same centre and radius as the drawn delete button.
            return Dist(local, p) <= 9;
        }

        private bool HitRotate(EditObject o, Point local)
        {
            double h = o.H * Scale;
            var p = new Point(0, -h / 2 - 37);
            // The hit radius of 11 is 2 pixels larger than the drawn ball radius of 9.
            return Dist(local, p) <= 11;
        }

        private string HitHandle(EditObject o, Point local)
        {
            double w = o.W * Scale, h = o.H * Scale;
            foreach (var (m, p) in HandlePoints(w, h))
            {
                // A square tolerance test on each axis, not a circular distance.
                if (Math.Abs(local.X - p.X) <= HitTolerance && Math.Abs(local.Y - p.Y) <= HitTolerance)
                    return m;
            }
            return null;
        }

        private bool HitBody(EditObject o, Point local)
        {
            double w = o.W * Scale / 2, h = o.H * Scale / 2;
            // Bounds are inclusive on the unrotated rectangle centred at the origin.
            return local.X >= -w && local.X <= w && local.Y >= -h && local.Y <= h;
        }

        private static double Dist(Point a, Point b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private Point ToBoard(Point screen)
        {
            return new Point(screen.X / Scale, screen.Y / Scale);
        }

        // ==================== 鼠标交互 ====================

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (!Interactive) return;
            Point pos = e.GetPosition(this);
            Point boardPos = ToBoard(pos);

            // 双击：命中哪个飘浮对象（没命中就是 null）→ 由调用方决定如何处理
            if (e.ClickCount >= 2)
            {
                // A double click reports the topmost object under the pointer, or null, and starts
                // no gesture.
                EditObject hit = null;
                for (int i = Objects.Count - 1; i >= 0; i--)
                    if (HitBody(Objects[i], ToLocalScreen(Objects[i], pos))) { hit = Objects[i]; break; }
                BoardDoubleClicked?.Invoke(boardPos, hit);
                e.Handled = true;
                return;
            }

            // 1. 若已选中对象，优先判定手柄/删除/旋转
            if (Selected != null)
            {
                // The selected object's controls are checked before any other object, so its
                // handles win even where another object lies on top.
                Point local = ToLocalScreen(Selected, pos);
                // Delete is checked before the handles because its centre sits one pixel from the
                // "ne" handle.
                if (HitDelete(Selected, local))
                {
                    RemoveObject(Selected);
                    e.Handled = true;
                    return;
                }
                if (HitRotate(Selected, local))
                {
                    // Rotation needs no handle name; ApplyRotate works from the current board
                    // point.
                    Begin(Selected, Gesture.Rotate, "", pos, boardPos);
                    e.Handled = true;
                    return;
                }
                string mode = HitHandle(Selected, local);
                if (mode != null)
                {
                    Begin(Selected, Gesture.Resize, mode, pos, boardPos);
                    e.Handled = true;
                    return;
                }
                if (HitBody(Selected, local))
                {
                    Begin(Selected, Gesture.Move, "", pos, boardPos);
                    e.Handled = true;
                    return;
                }
            }

            // 2. 倒序命中其他对象（后添加的在上层）
            for (int i = Objects.Count - 1; i >= 0; i--)
            {
                EditObject o = Objects[i];
                Point local = ToLocalScreen(o, pos);
                if (HitBody(o, local))
                {
                    // Select moves the hit object to the end of the list; the loop returns right
                    // away, so changing the list during the loop is not a problem.
                    Select(o);
                    Begin(o, Gesture.Move, "", pos, boardPos);
                    e.Handled = true;
                    return;
                }
            }

            // 3. 空白
            Select(null);
            // The press is left unhandled after the deselect, and the listener gets board
            // coordinates.
            EmptyClicked?.Invoke(boardPos);
        }

        /// <summary>
        /// Records the target and its starting state for OnMouseMove to use.
        /// </summary>
        private void Begin(EditObject o, Gesture g, string mode, Point screen, Point board)
        {
            _gesture = g;
            _dragObj = o;
            _resizeMode = mode;
            _startScreen = screen;
            _startBoard = board;
            _origX = o.X;
            _origY = o.Y;
            _origW = o.W;
            _origH = o.H;
            // The press point is converted into the object's local frame for ApplyResize, which
            // receives it together with the original geometry.
            _startLocal = ImageEditorCore.ToLocal(o, board);
            // Capturing the mouse keeps move and button-up events arriving while the pointer is
            // outside the element.
            CaptureMouse();
            Cursor = g == Gesture.Rotate ? Cursors.Hand : Cursors.SizeAll;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Point pos = e.GetPosition(this);

            // With no gesture active, a move only updates the hover cursor.
            if (_gesture == Gesture.None || _dragObj == null)
            {
                UpdateCursor(pos);
                return;
            }

            Point board = ToBoard(pos);
            switch (_gesture)
            {
                case Gesture.Move:
                    // Example: original X 40, press at board x 100, pointer now at 130, so X
                    // becomes 70.
                    _dragObj.X = _origX + (board.X - _startBoard.X);
                    _dragObj.Y = _origY + (board.Y - _startBoard.Y);
                    break;
                case Gesture.Rotate:
                    ImageEditorCore.ApplyRotate(_dragObj, board);
                    break;
                case Gesture.Resize:
                    // Each resize step is computed from the press snapshot, not from the previous
                    // step.
                    ImageEditorCore.ApplyResize(_dragObj, _resizeMode,
                        _startLocal, board,
                        _origX, _origY, _origW, _origH,
                        BoardWidth, BoardHeight);
                    break;
            }
            // 用 Render 优先级合并重绘 —— 比直接 InvalidateVisual 更不容易「落后一拍」。
            QueueRepaint();
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            // A release with no active gesture, such as after a plain empty click, does nothing.
            if (_gesture == Gesture.None) return;
            EndGesture();
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            // Losing capture, for example when another element takes it, ends the gesture so the
            // drag state is not left active.
            if (_gesture != Gesture.None) EndGesture();
        }

        private void EndGesture()
        {
            // The gesture is cleared before ReleaseMouseCapture; releasing raises
            // LostMouseCapture, and the handler then sees None and does not end the gesture a
            // second time.
            _gesture = Gesture.None;
            _dragObj = null;
            ReleaseMouseCapture();
            Cursor = Cursors.Arrow;
            // Raised at the end of every gesture, even if the pointer never moved.
            ObjectsChanged?.Invoke();
        }

        private void UpdateCursor(Point screen)
        {
            // Hover checks follow the same priority as a press on the selected object: delete,
            // then handles or rotate ball, then body.
            if (!Interactive) { Cursor = Cursors.Arrow; return; }
            if (Selected == null) { Cursor = Cursors.Arrow; return; }
            Point local = ToLocalScreen(Selected, screen);
            if (HitDelete(Selected, local)) { Cursor = Cursors.Hand; return; }
            string mode = HitHandle(Selected, local);
            if (mode != null || HitRotate(Selected, local))
            {
                Cursor c;
                // A null mode here means the rotate ball was hit, which falls to the default Hand
                // cursor.
                switch (mode)
                {
                    case "nw": case "se": c = Cursors.SizeNWSE; break;
                    case "ne": case "sw": c = Cursors.SizeNESW; break;
                    case "n": case "s": c = Cursors.SizeNS; break;
                    case "e": case "w": c = Cursors.SizeWE; break;
                    default: c = Cursors.Hand; break;
                }
                Cursor = c;
                return;
            }
            // The body shows the move cursor; anywhere else shows the arrow, even over unselected
            // objects.
            Cursor = HitBody(Selected, local) ? Cursors.SizeAll : Cursors.Arrow;
        }
    }
}
