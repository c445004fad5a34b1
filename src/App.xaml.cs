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
        if (e.Args.Length == 3 && e.Args[0] == "--bench")
        {
            Shutdown(Infrastructure.MediaBench.Run(e.Args[1], e.Args[2]));
            return;
        }
        if (e.Args.Length == 2 && e.Args[0] == "--selftest")
        {
            Core.MediaSelfTest.Run(e.Args[1]).ForEach(Console.WriteLine);
            Shutdown(0);
            return;
        }
        DispatcherUnhandledException += (_, a) => CrashLog.Write(a.Exception, "Dispatcher");
        new MainWindow().Show();
    }

    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);
}
