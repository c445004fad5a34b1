/*
 * Renders nine-patch preview bitmaps: the source scaled up with its stretch segments and content
 * padding marked along the edges, and a target image scaled the same way. Each preview is capped
 * at 4x and at a 300-pixel longest side, drawn over a backdrop colour, and returned frozen at 96
 * DPI. Seg and NormalSeg split a length into start, middle and end spans.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JallaVo.Core {

  /// <summary>拉伸段：闭区间 [A,B]</summary>
  public class StretchSegment { public int A; public int B; }

  public class ContentPadding { public int Left, Right, Top, Bottom; }

  public class NinePatchStretch {
    public int BaseW, BaseH;
    public List<StretchSegment> HSegs = new();
    public List<StretchSegment> VSegs = new();
    public ContentPadding Pad = new();
  }

  public class LayoutPart {
    public int Src, Dst;
    public bool Stretch;
  }

  public class NinePatchPadCfg {
    public double Value;
    public string Mode = "ratio";
  }

  /// <summary>九宫格预览图渲染。</summary>
  internal static class NinePatchUi {

    private static int Clamp(int v, int min, int max)
      => Math.Min(max, Math.Max(min, v));

    /// <summary><paramref name="marks"/> 中为 true 的区段：起点、长度、尾部余量。</summary>
    public static (int Start, int Length, int EndMargin) Seg(IReadOnlyList<bool> marks, int len) {
      // Spans from the first to the last true mark, so any false gaps in between count toward the
      // length; e.g. marks F,T,T,F,F with len 5 give (1, 2, 2), and no true mark gives (0, len,
      // 0).
      int a = -1, b = -1;
      for (int i = 0; i < marks.Count; i++)
        if (marks[i]) { if (a < 0) a = i; b = i; }
      if (a >= 0) return (a, b - a + 1, len - b - 1);
      return (0, len, 0);
    }

    public static (int Start, int Mid, int End) NormalSeg(int len, int a, int b) {
      // a is clamped first, then b to whatever remains after a, so Mid stays at least 1 when len
      // is at least 1; e.g. len 10, a 12, b 5 gives (9, 1, 0).
      a = Clamp(a, 0, Math.Max(0, len - 1));
      b = Clamp(b, 0, Math.Max(0, len - a - 1));
      return (a, len - a - b, b);
    }

    /// <summary>源图 + 拉伸段示意。</summary>
    public static BitmapSource RenderSourcePreview(BitmapSource src, NinePatchStretch st, Color backdrop) {
      int W = src.PixelWidth, H = src.PixelHeight;
      // e.g. a 50x30 source gives 300/50 = 6, capped to 4, so 200x120; a 1000x500 source gives
      // 0.3, so 300x150.
      double scale = Math.Min(4, 300.0 / Math.Max(1, Math.Max(W, H)));
      int w = (int)Math.Round(W * scale), h = (int)Math.Round(H * scale);
      double mk = scale;
      const int thick = 2; // 标记线厚

      var dv = new DrawingVisual();
      using (var dc = dv.RenderOpen()) {
        // 衬底按当前背景色，避免暗色主题下示意衬底硬编码亮色
        dc.DrawRectangle(new SolidColorBrush(backdrop), null, new Rect(0, 0, w, h));
        // 放大的源图
        dc.DrawImage(src, new Rect(0, 0, w, h));

        var hBrush = new SolidColorBrush(Color.FromRgb(0x16, 0x5D, 0xFF)); // 水平拉伸蓝
        // Horizontal segments run along the top edge. Each starts one source pixel after A and
        // spans B−A scaled pixels plus one. Vertical segments do the same down the left edge.
        foreach (var s in st.HSegs)
          dc.DrawRectangle(hBrush, null, new Rect((s.A + 1) * mk, 0, (s.B - s.A) * mk + 1, thick));

        var vBrush = new SolidColorBrush(Color.FromRgb(0x0E, 0xA5, 0xE9));
        foreach (var s in st.VSegs)
          dc.DrawRectangle(vBrush, null, new Rect(0, (s.A + 1) * mk, thick, (s.B - s.A) * mk + 1));

        var pBrush = new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B));
        var p = st.Pad;
        // Padding markers lie on the bottom and right edges, from one pixel past the leading
        // padding to the last pixel before the trailing one.
        double hx0 = (p.Left + 1) * mk, hx1 = (W - 1 - p.Right) * mk;
        dc.DrawRectangle(pBrush, null, new Rect(hx0, h - thick, hx1 - hx0 + 1, thick));
        double vy0 = (p.Top + 1) * mk, vy1 = (H - 1 - p.Bottom) * mk;
        dc.DrawRectangle(pBrush, null, new Rect(w - thick, vy0, thick, vy1 - vy0 + 1));

      }

      var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
      rtb.Render(dv);
      rtb.Freeze();
      return rtb;
    }

    /// <summary>目标图预览：直接按目标分辨率等比放大后显示。</summary>
    public static BitmapSource RenderTargetPreview(BitmapSource outBmp, Color backdrop) {
      int ow = outBmp.PixelWidth, oh = outBmp.PixelHeight;
      var maxD = Math.Max(1, Math.Max(ow, oh));
      double scale = Math.Min(4, 300.0 / maxD);
      int w = (int)Math.Round(ow * scale), h = (int)Math.Round(oh * scale);

      var dv = new DrawingVisual();
      using (var dc = dv.RenderOpen()) {
        dc.DrawRectangle(new SolidColorBrush(backdrop), null, new Rect(0, 0, w, h));
        dc.DrawImage(outBmp, new Rect(0, 0, w, h));
      }

      var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
      rtb.Render(dv);
      rtb.Freeze();
      return rtb;
    }
  }
}
