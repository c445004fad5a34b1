using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace JallaVo.Core;

/// <summary>在 PATH 上找 ffmpeg / ffprobe，并运行它们（超时、取消、逐行回调）。</summary>
internal static class Ffmpeg
{
    public static string? FfmpegPath { get; } = FindOnPath("ffmpeg");
    public static string? FfprobePath { get; } = FindOnPath("ffprobe");
    public static bool Available => FfmpegPath != null;
    public const string MissingHint = "未找到 ffmpeg：请安装 ffmpeg（含 ffprobe）并把它加入 PATH。";

    public sealed record RunResult(bool Ok, bool Canceled, string Stdout, string ErrorText);

    /// <summary>PATH 里第一个名为 name（Windows 上 name.exe）的文件；没有就是 null。</summary>
    internal static string? FindOnPath(string name)
    {
        string file = OperatingSystem.IsWindows() ? name + ".exe" : name;
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
        {
            if (dir.Length == 0) continue;
            string p = Path.Combine(dir.Trim('"'), file);
            if (File.Exists(p)) return p;
        }
        return null;
    }

    /// <summary>运行 exe；超时或取消时结束进程。Ok 表示按时退出且退出码为 0。</summary>
    public static RunResult Run(string exe, IReadOnlyList<string> args, TimeSpan timeout,
        CancellationToken ct = default, Action<string>? onStderrLine = null, Action<string>? onStdoutLine = null)
    {
        var psi = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        using var proc = new Process { StartInfo = psi };
        proc.OutputDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            lock (stdout) stdout.AppendLine(e.Data);
            onStdoutLine?.Invoke(e.Data);
        };
        proc.ErrorDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            lock (stderr) stderr.AppendLine(e.Data);
            onStderrLine?.Invoke(e.Data);
        };
        proc.Start();
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();
        var deadline = DateTime.UtcNow + timeout;
        bool canceled = false, timedOut = false;
        while (!proc.WaitForExit(100))
        {
            canceled = ct.IsCancellationRequested;
            timedOut = DateTime.UtcNow > deadline;
            if (canceled || timedOut)
            {
                try { proc.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                break;
            }
        }
        proc.WaitForExit();
        string err = stderr.ToString().Trim();
        if (timedOut) err = $"超时（{timeout.TotalSeconds:0} 秒）" + (err.Length > 0 ? "：" + err : "");
        // 只留最后几行错误，ffmpeg 的前面大多是版本与配置信息。
        var tail = string.Join('\n', err.Split('\n').TakeLast(6));
        return new RunResult(!canceled && !timedOut && proc.ExitCode == 0, canceled, stdout.ToString(), tail);
    }

    /// <summary>从 -progress 输出的一行里读 out_time_us（或同为微秒的 out_time_ms），换算成秒；别的行为 null。</summary>
    public static double? ParseProgressSeconds(string line)
    {
        int eq = line.IndexOf('=');
        if (eq < 0) return null;
        var key = line[..eq];
        if (key != "out_time_us" && key != "out_time_ms") return null;
        return long.TryParse(line[(eq + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out long us)
            ? us / 1_000_000.0 : null;
    }
}
