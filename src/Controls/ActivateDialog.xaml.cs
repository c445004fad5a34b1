/*
 * Shows this machine's license and lets the user activate a code, release the license so it can
 * move to another machine, or buy one. Every state-changing step is a LicenseClient call, and its
 * result is pushed into LicenseRuntime. The constructor renders the locally known state at once,
 * and after load RefreshAsync checks it with the server and may downgrade it. Render rebuilds the
 * status text and panel visibility from a LicenseState, while SetBusy and the _busy flag keep a
 * second action from starting while a server call is awaited. Show runs the dialog modally and
 * returns the _changed flag.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JallaVo.Core;

namespace JallaVo.Controls;

/// <summary>许可证对话框：查看状态 / 激活 / 主动反激活换机。所有会改变状态的操作都在服务端完成。</summary>
public partial class ActivateDialog : ModalDialogBase
{
    /// <summary>
    /// Set by SetBusy around each server call; the action handlers return early while it is true.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Returned by Show. It is set by a successful verify, activation, deactivation or purchase,
    /// and by a rejected verify that drops the license.
    /// </summary>
    private bool _changed;
    /// <summary>
    /// The code returned by a successful deactivation, kept so the copy button can put it on the
    /// clipboard.
    /// </summary>
    private string _releasedCode = "";

    public ActivateDialog()
    {
        InitializeComponent();
        // The core throws when it can read no machine id; the dialog still opens, without a code.
        try { DeviceCodeText.Text = RustApi.DeviceInfo().Item1; }
        catch (Exception) { DeviceCodeText.Text = "（无法读取机器码）"; }
        // The in-memory runtime state is preferred; the stored copy is read only when the runtime
        // has none.
        Render(LicenseRuntime.State ?? LicenseStore.Load());
        // Verification waits until the window has loaded, so the dialog first shows the cached
        // state.
        Loaded += async (_, _) => await RefreshAsync();
    }

    /// <summary>返回 true 表示激活状态发生了变化</summary>
    public static bool Show(Window owner)
    {
        var d = new ActivateDialog();
        d.RunModal(owner);
        return d._changed;
    }

    /// <summary>
    /// Both extra panels are collapsed first, so any caller that wants the confirm or result panel
    /// must show it after Render.
    /// </summary>
    private void Render(LicenseState? state)
    {
        ConfirmPanel.Visibility = Visibility.Collapsed;
        ResultPanel.Visibility = Visibility.Collapsed;
        // A null state, or one without a token, counts as not activated and clears the hint. The
        // trial branch leaves the current hint as it is.
        if (state == null || !state.HasToken)
        {
            StatusText.Text = "未激活";
            StatusText.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            DetailText.Text = "试用已结束或尚未开通。激活后解锁全部工具；激活码绑定本机，一年可换机一次。";
            RebindBtn.Visibility = Visibility.Collapsed;
            InputPanel.Visibility = Visibility.Visible;
            SetHint("", false);
        }
        else if (state.IsTrial)
        {
            StatusText.Text = "试用中 · 1 天试用";
            StatusText.SetResourceReference(TextBlock.ForegroundProperty, "WarningBrush");
            DetailText.Text = $"试用编号 {state.LicenseNo}　{state.ExpireText}　激活正式授权后长期使用";
            RebindBtn.Visibility = Visibility.Collapsed;
            InputPanel.Visibility = Visibility.Visible;
        }
        else
        {
            StatusText.Text = "已激活 · " + state.Plan;
            StatusText.SetResourceReference(TextBlock.ForegroundProperty, "SuccessBrush");
            // Example: RebindCount 2 appends the rebind note with 2, and zero appends nothing.
            var extra = state.RebindCount > 0 ? $"　已换机 {state.RebindCount} 次" : "";
            DetailText.Text = $"授权编号 {state.LicenseNo}　{state.ExpireText}{extra}";
            RebindBtn.Visibility = Visibility.Visible;
            InputPanel.Visibility = Visibility.Visible;
        }
    }

    /// <summary>打开时校验一次已存授权，被吊销/停用/过期则自动降级并提示</summary>
    private async Task RefreshAsync()
    {
        // Reads the store, not LicenseRuntime, so only a saved token triggers a server check.
        var cached = LicenseStore.Load();
        if (cached == null || !cached.HasToken) return;

        SetBusy(true, "正在校验授权…");
        var (ok, msg, state, status) = await LicenseClient.VerifyAsync();
        SetBusy(false, null);

        // Any successful verify sets _changed, even when the returned state matches the cache.
        if (ok && state != null)
        {
            LicenseRuntime.Adopt(state);
            Render(state);
            SetHint("授权有效", false);
            _changed = true;
        }
        else if (status is 401 or 402 or 403)
        {
            LicenseRuntime.Drop();
            Render(null);
            SetHint(msg, true);
            _changed = true;
        }
        else
        {
            // 其他失败（如网络问题）：保持缓存展示
            Render(cached);
            SetHint(msg, true);
        }
    }

    private async void OnActivate(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var code = CodeBox.Text.Trim();
        if (code.Length == 0) { SetHint("请输入激活码", true); CodeBox.Focus(); return; }

        SetBusy(true, "正在激活…");
        // The status item is ignored here; any failure only shows the message.
        var (ok, msg, state, _) = await LicenseClient.ActivateAsync(code);
        SetBusy(false, null);

        if (ok && state != null)
        {
            LicenseRuntime.Adopt(state);
            Render(state);
            CodeBox.Text = "";
            _changed = true;
            // Closes with true once the new state has been adopted and rendered.
            CloseWithAnimation(true);
        }
        else
        {
            SetHint(msg, true);
        }
    }

    /// <summary>
    /// Only reveals the confirm panel; nothing is sent until OnConfirmDeactivate.
    /// </summary>
    private void OnAskDeactivate(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        ConfirmPanel.Visibility = Visibility.Visible;
        ResultPanel.Visibility = Visibility.Collapsed;
        SetHint("换机是一次性操作，确认后本机激活会失效", true);
    }

    private void OnCancelConfirm(object sender, RoutedEventArgs e)
    {
        ConfirmPanel.Visibility = Visibility.Collapsed;
        SetHint("", false);
    }

    private async void OnConfirmDeactivate(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        SetBusy(true, "正在反激活…");
        var (ok, msg, code, nextTime) = await LicenseClient.DeactivateAsync();
        SetBusy(false, null);

        if (!ok)
        {
            SetHint(msg, true);
            return;
        }

        // Render(null) collapses ResultPanel, so the panel is made visible only after the render.
        LicenseRuntime.Drop();
        _releasedCode = code;
        _changed = true;
        Render(null);
        ConfirmPanel.Visibility = Visibility.Collapsed;
        ResultPanel.Visibility = Visibility.Visible;
        ReleasedCodeText.Text = code;
        // An empty or null next time from the server falls back to a generic one-year text.
        NextAllowedText.Text = string.IsNullOrEmpty(nextTime)
            ? "下次可换机时间：一年后"
            : "下次可换机时间：" + nextTime + " 之后（一个激活码一年一次）";
        SetHint(msg, false);
    }

    private void OnBuy(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // The dialog is made invisible, not hidden: Hide() would end its ShowDialog and hand the
        // caller false while the dialog lives on modeless. It owns the purchase dialog, so the
        // main window's overlay stays up. A null license number means cancelled.
        Opacity = 0;
        var licNo = PurchaseDialog.Show(this);
        if (licNo == null) { Opacity = 1; Activate(); return; }
        // A returned license number counts as a change, and the dialog then closes without
        // becoming visible again.
        _changed = true;
        CloseWhileHidden(true);
    }

    /// <summary>
    /// A null hint leaves the current text, so SetBusy(false, null) keeps the progress message
    /// until the caller replaces it.
    /// </summary>
    private void SetBusy(bool busy, string? hint)
    {
        _busy = busy;
        ActivateBtn.IsEnabled = !busy;
        RebindBtn.IsEnabled = !busy;
        CloseBtn.IsEnabled = !busy;
        ConfirmBtn.IsEnabled = !busy;
        BuyBtn.IsEnabled = !busy;
        if (hint != null) SetHint(hint, false);
    }

    private void SetHint(string text, bool warn)
    {
        HintText.Text = text;
        // Warnings use the secondary text brush and plain hints the tertiary one. Both are set by
        // resource reference, so they follow theme changes.
        HintText.SetResourceReference(TextBlock.ForegroundProperty, warn ? "TextSecondaryBrush" : "TextTertiaryBrush");
    }

    private void OnCopyDevice(object sender, RoutedEventArgs e) =>
        Copy(DeviceCodeText.Text, "机器码已复制，可发给客服用于绑定或换机");

    private void OnCopyReleasedCode(object sender, RoutedEventArgs e) =>
        Copy(_releasedCode, "激活码已复制，可在其他机器上激活");

    /// <summary>
    /// Any exception from the clipboard call becomes a warning hint instead of escaping the click
    /// handler.
    /// </summary>
    private void Copy(string text, string okHint)
    {
        try
        {
            Clipboard.SetText(text);
            SetHint(okHint, false);
        }
        catch
        {
            SetHint("复制失败，请手动选中复制", true);
        }
    }

    /// <summary>
    /// Closing reports _changed, so an earlier verify or deactivation still counts.
    /// </summary>
    private void OnClose(object sender, RoutedEventArgs e) => CloseWithAnimation(_changed);

    /// <summary>视觉验收用：直接展示“确认反激活”面板</summary>
    internal void ShowConfirmForTest()
    {
        ConfirmPanel.Visibility = Visibility.Visible;
        ResultPanel.Visibility = Visibility.Collapsed;
        SetHint("换机是一次性操作，确认后本机激活会失效", true);
    }

    private void OnHeaderDrag(object sender, MouseButtonEventArgs e)
    {
        // DragMove is called only while the button is pressed.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
