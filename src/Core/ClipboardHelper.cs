using System.Runtime.InteropServices;
using System.Windows;

namespace JallaVo.Core;

/// <summary>剪贴板写入：别的进程占着剪贴板时稍等重试。</summary>
internal static class ClipboardHelper
{
    private const int Attempts = 5;
    private const int RetryDelayMs = 50;

    /// <summary>写入文字；成功返回 true，失败返回 false 并在 <paramref name="error"/> 给出原因。</summary>
    public static bool TrySetText(string text, out string error)
    {
        error = "";
        for (int i = 1; ; i++)
        {
            try
            {
                Clipboard.SetText(text);
                return true;
            }
            catch (COMException ex)
            {
                // CLIPBRD_E_CANT_OPEN and similar: another process holds the clipboard for a moment.
                if (i >= Attempts) { error = ex.Message; return false; }
                Thread.Sleep(RetryDelayMs);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }
}
