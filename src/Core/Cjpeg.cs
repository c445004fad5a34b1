namespace JallaVo.Core;

/// <summary>JPEG 压缩用的 cjpeg（libjpeg-turbo），在 PATH 上找；Rust 核心按这个路径调用它。</summary>
internal static class Cjpeg
{
    public static string? Path { get; } = Ffmpeg.FindOnPath("cjpeg");
    public static bool Available => Path != null;
    public const string MissingHint = "未找到 cjpeg：JPEG 压缩需要 libjpeg-turbo 的 cjpeg，请安装并加入 PATH。";
}
