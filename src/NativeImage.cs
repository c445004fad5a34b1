using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JallaVo;

/// <summary>
/// Image loaded once for native-speed pixel work.
/// Decoded into BGRA32 so pixel work can run on a flat byte[]
/// instead of going through the per-pixel Color API.
/// </summary>
internal sealed class NativeImage
{
    public int Width { get; }
    public int Height { get; }
    public byte[] Bgra { get; }
    public BitmapSource Preview { get; }

    private NativeImage(int w, int h, byte[] bgra, BitmapSource preview)
    {
        Width = w;
        Height = h;
        Bgra = bgra;
        Preview = preview;
    }

    public static NativeImage Load(string path)
    {
        using FileStream fs = File.OpenRead(path);

        // OnLoad decodes everything before the stream is disposed at method exit; a lazy cache
        // option would read from a closed file.
        BitmapFrame frame = BitmapFrame.Create(
            fs,
            BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.OnLoad
        );
        frame.Freeze();

        BitmapSource src = frame;

        if (src.Format != PixelFormats.Bgra32)
        {
            FormatConvertedBitmap fmt = new();
            fmt.BeginInit();
            fmt.Source = src;
            fmt.DestinationFormat = PixelFormats.Bgra32;
            fmt.EndInit();
            fmt.Freeze();
            src = fmt;
        }

        int w = src.PixelWidth;
        int h = src.PixelHeight;
        // Stride is w * 4 with no padding, so pixel (x, y) starts at (y * w + x) * 4. A 100x50
        // image gives 20,000 bytes.
        byte[] buf = new byte[w * h * 4];

        src.CopyPixels(buf, w * 4, 0);

        // Preview keeps the original frame, not the Bgra32 conversion, so its format may differ
        // from the buffer.
        return new NativeImage(w, h, buf, frame);
    }
}
