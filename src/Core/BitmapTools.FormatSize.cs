namespace JallaVo.Core;

/// <summary>
/// 文件大小文字，沿用 <see cref="PdfConvert.FormatSize"/> 的规则。
/// </summary>
internal static partial class BitmapTools
{
    public static string FormatSize(long bytes) => PdfConvert.FormatSize(bytes);
}
