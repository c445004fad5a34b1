using System.Runtime.InteropServices;
using System.Windows;

namespace JallaVo;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args.Length > 0 && OperatingSystem.IsWindows())
        {
            // A WinExe has no console of its own: print to the one it was started from.
            AttachConsole(-1);
        }
        bool bench = e.Args.Length == 3 && e.Args[0] == "--bench", selftest = e.Args.Length == 2 && e.Args[0] == "--selftest";
        if ((bench || selftest) && !CommandLineUsable())
        {
            Console.WriteLine(Core.LicenseRuntime.StatusText);
            Shutdown(1);
            return;
        }
        if (bench)
        {
            Shutdown(Infrastructure.MediaBench.Run(e.Args[1], e.Args[2]));
            return;
        }
        if (selftest)
        {
            Core.MediaSelfTest.Run(e.Args[1]).ForEach(Console.WriteLine);
            Shutdown(0);
            return;
        }
        DispatcherUnhandledException += (_, a) => CrashLog.Write(a.Exception, "Dispatcher");
        new MainWindow().Show();
    }

    /// <summary>命令行与主窗口过同一道许可证闸门：启动检查放到线程池上等，免得其 await 回到被阻塞的 UI 线程而死锁。</summary>
    private static bool CommandLineUsable()
    {
        Task.Run(Core.LicenseRuntime.InitializeAsync).GetAwaiter().GetResult();
        return Core.LicenseRuntime.EnsureUsable();
    }

    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);
}
