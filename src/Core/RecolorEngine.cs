using SkiaSharp;

namespace JallaVo.Core
{
    internal enum RecolorMode { Flat, Shade, Mapping }
    /// <summary>
    /// Custom takes a colour chosen separately.
    /// </summary>
    internal enum RecolorBackdrop { Transparent, White, Black, Custom }
}
