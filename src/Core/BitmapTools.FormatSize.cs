namespace JallaVo.Core;

/// <summary>
/// 文件大小文字，沿用 <see cref="PdfConvert.FormatSize"/> 的规则。
/// Kept apart from BitmapTools.cs because PdfConvert.cs is not compiled yet; this file leaves the
/// csproj's exclusion list together with PdfConvert.cs.
/// </summary>
internal static partial class BitmapTools
{
    public static string FormatSize(long bytes) => PdfConvert.FormatSize(bytes);
}
