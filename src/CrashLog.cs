using System.IO;

namespace JallaVo;

/// <summary>把未处理的异常追加到本机应用数据目录下的 crash.log。</summary>
internal static class CrashLog
{
    public static void Write(Exception ex, string where)
    {
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JallaVo");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "crash.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {where}\n{ex}\n\n");
        }
        catch
        {
            // 日志写不进去也不能再抛。
        }
    }
}
