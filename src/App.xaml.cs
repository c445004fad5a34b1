using System.Windows;

namespace JallaVo;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += (_, a) => CrashLog.Write(a.Exception, "Dispatcher");
        new MainWindow().Show();
    }
}
