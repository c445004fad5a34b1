using System.Reflection;
using System.Runtime.InteropServices;

namespace JallaVo;

/// <summary>程序版本与系统名，随授权与更新请求上报。</summary>
internal static class AppInfo
{
    public static string Version { get; } =
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    public static string OsName { get; } = RuntimeInformation.OSDescription;
}
