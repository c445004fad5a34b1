using System.Windows;
using System.Windows.Threading;

namespace JallaVo.Core;

/// <summary>
/// 切回工具页时带入共享的上次选择（<see cref="LastSelection"/>）：页面再次显示（Loaded /
/// IsVisibleChanged）且还没有内容时，调用页面自己的还原方法。
/// </summary>
internal static class SelectionRestore
{
    /// <summary>
    /// 挂到 <paramref name="page"/> 上。<paramref name="hasContent"/> 为 true 时什么都不做，
    /// 否则调用 <paramref name="restore"/>。
    /// </summary>
    public static void Attach(FrameworkElement page, Func<bool> hasContent, Action restore)
    {
        bool queued = false;
        void Queue()
        {
            // Loaded and IsVisibleChanged usually arrive together; one deferred check serves both,
            // so a restore that leaves the page empty (nothing saved) runs only once per showing.
            if (queued) return;
            queued = true;
            page.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                queued = false;
                if (!page.IsVisible || hasContent()) return;
                try { restore(); }
                catch (Exception ex) { CrashLog.Write(ex, "SelectionRestore." + page.GetType().Name); }
            });
        }
        page.Loaded += (_, _) => Queue();
        page.IsVisibleChanged += (_, e) => { if (e.NewValue is true) Queue(); };
    }
}
