/*
 * Shows purchasable plans as radio-button cards, creates a payment order for the chosen plan,
 * renders its QR code and polls the order until a license arrives. LoadPlansAsync fetches plans on
 * Loaded and hands them to FillPlans, whose card Checked handlers keep _selectedProductId and the
 * total price in step. OnPay creates the order, ShowQr switches to the scan view, and PollPayAsync
 * queries every three seconds. On activation the state is verified by LicenseRuntime, saved and
 * kept in _activatedState, and the dialog closes with true, which Show turns into its return
 * value. _pollCts is shared by PollPayAsync and OnClose so that closing stops polling.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using JallaVo.Core;

namespace JallaVo.Controls;

/// <summary>购买授权对话框（无边框）。左侧权益列表、右侧套餐卡片 + 支付按钮。
/// 套餐从授权服务拉取（不硬编码）；支付先创建订单并显示扫码二维码，再轮询订单状态直到开通。
/// 取消：点"暂不购买"或右上 ✕ 关闭（关闭前会停掉轮询）。</summary>
public partial class PurchaseDialog : ModalDialogBase
{
    private bool _busy;                       // 支付成功开通中
    private int _selectedProductId;           // 当前选中的套餐 id（>0 为可支付）
    private bool _skipLoad;                   // 测试用：加载时不拉取套餐
    private LicenseState? _activatedState;    // 成功开通后的套餐（调用方据此推进 UI）
    /// <summary>
    /// Token source of the running poll. A new poll cancels and replaces it, and OnClose cancels it
    /// so the pending delay throws and polling ends.
    /// </summary>
    private CancellationTokenSource? _pollCts;

    public PurchaseDialog()
    {
        InitializeComponent();
        // Plans are fetched only once the tree is loaded, because LoadPlansAsync writes to named
        // elements. Test instances skip the fetch so they can fill content themselves.
        Loaded += async (_, _) =>
        {
            if (!_skipLoad) await LoadPlansAsync();
        };
    }

    /// <summary>打开购买对话框并等待结果。返回已开通的套餐（未开通返回 null）。</summary>
    internal static LicenseState? Show(Window? owner)
    {
        var dlg = new PurchaseDialog();
        // Only a dialog result of true yields the state. Cancelling, or closing before activation,
        // returns null even if an order was created.
        return dlg.RunModal(owner) == true ? dlg._activatedState : null;
    }

    internal static PurchaseDialog CreateForTest() => new() { _skipLoad = true };

    internal void ShowPlansForTest()
    {
        PlanStatusText.Visibility = Visibility.Collapsed;
        ProductGrid.Visibility = Visibility.Visible;
        // Fills cards directly without a fetch. With these durations the 3-year plan wins the
        // per-day comparison (299 / 1095 ≈ 0.27, against 129 / 365 ≈ 0.35 and 49 / 30 ≈ 1.63), so
        // it gets the badge.
        FillPlans(new List<LicenseClient.PayProduct>
        {
            new(1, "基础版", "49.00", "30 天"),
            new(2, "专业版", "129.00", "1 年"),
            new(3, "旗舰版", "299.00", "3 年"),
        });
    }

    internal void ShowQrForTest()
    {
        var wip = new string('A', 344);
        var qrUrl = "https://openapi.alipay.com/gateway.do?app_id=YOUR_APP_ID&method=alipay.trade.wap.pay&format=JSON&charset=utf-8&sign_type=RSA2&timestamp=2026-11-25+12%3A00%3A00&version=1.0&" +
                    "notify_url=https%3A%2F%2Fpay.example%2Fapi%2Fv1%2Fpay%2Ftools%2Fnotify&return_url=https%3A%2F%2Fpay.example%2Fapi%2Fv1%2Fpay%2Ftools%2Freturn&" +
                    "biz_content=%7B%22out_trade_no%22%3A%22TY20261125120000123456%22%2C%22total_amount%22%3A%22129.00%22%7D&sign=" + wip;
        // Drives ShowQr with a long payment URL so the scan view, QR rendering and order line can
        // be checked without creating a real order.
        ShowQr(new LicenseClient.PayOrder(
            "TY20261125120000123456",
            qrUrl,
            "https://erp.pay.example/api/v1/pay/t/TY20261125120000123456",
            "129.00", "专业版"));
    }

    // ---- 套餐加载 ----

    private async Task LoadPlansAsync()
    {
        var (ok, msg, products) = await LicenseClient.GetPayProductsAsync();
        // An empty list is handled here like a failure. FillPlans indexes cards[0] and takes the
        // column count modulo, so it must never receive zero products.
        if (!ok || products.Count == 0)
        {
            PlanStatusText.Text = string.IsNullOrWhiteSpace(msg) ? "暂无可购买套餐，请联系客服" : msg;
            return;
        }
        PlanStatusText.Visibility = Visibility.Collapsed;
        ProductGrid.Visibility = Visibility.Visible;
        FillPlans(products);
    }

    private void FillPlans(IReadOnlyList<LicenseClient.PayProduct> products)
    {
        ProductGrid.Children.Clear();
        // At most three columns, so five products wrap into a row of three and a row of two.
        var cols = Math.Min(products.Count, 3);
        ProductGrid.Columns = cols;
        // Resets the selection so the pay button stays disabled until a card is checked below.
        _selectedProductId = 0;
        TotalPriceText.Text = "—";
        PayBtn.IsEnabled = false;

        // 性价比最优（每天单价最低）的套餐高亮为推荐
        var bestIdx = -1;
        var bestUnit = double.MaxValue;
        for (int i = 0; i < products.Count; i++)
        {
            var unit = DayUnitPrice(products[i]);
            // Unparseable durations give 0 and are skipped. Ties keep the earlier plan because the
            // comparison is strict.
            if (unit > 0 && unit < bestUnit) { bestUnit = unit; bestIdx = i; }
        }

        // Cards are collected so the first one can be checked after all are wired. The badge
        // appears only when there is more than one plan to compare.
        var cards = new List<RadioButton>();
        for (int i = 0; i < products.Count; i++)
        {
            var p = products[i];
            // The last card of each row and the final card get no right margin. With three
            // columns, indices 2 and 5 end their rows.
            var isLastCol = i % cols == cols - 1 || i == products.Count - 1;
            // 每张卡片是一个 RadioButton：默认选中第一张，选中时联动当前套餐与总价
            var card = new RadioButton
            {
                GroupName = "payPlans",
                Style = (Style?)FindResource("PlanCard"),
                Tag = p.Id,
                Margin = new Thickness(0, 0, isLastCol ? 0 : 12, 0),
                Content = new PayPlanOption(p.Name, p.Price, p.DurationText,
                    i == bestIdx && products.Count > 1 ? "最划算" : ""),
            };
            card.Checked += (_, _) => SelectPlan(card);
            ProductGrid.Children.Add(card);
            cards.Add(card);
        }
        // Checking the first card raises its Checked handler, which sets _selectedProductId and
        // the price before the button is enabled.
        cards[0].IsChecked = true;
        PayBtn.IsEnabled = true;
    }

    private void SelectPlan(RadioButton card)
    {
        // Tag holds the product id set in FillPlans. A card without an int tag leaves the
        // selection unchanged.
        if (card.Tag is not int id) return;
        _selectedProductId = id;
        TotalPriceText.Text = card.Content is PayPlanOption o ? "¥" + o.Price : "—";
    }

    /// <summary>套餐每天单价（价格 / 折算天数）；无法解析返回 0。</summary>
    private static double DayUnitPrice(LicenseClient.PayProduct p)
    {
        var dur = p.DurationText ?? "";
        // Only leading digits count, so "30 天" gives 30. Text that starts with a space or a unit
        // gives an empty string, which fails to parse and yields 0.
        var digits = new string(dur.TakeWhile(char.IsDigit).ToArray());
        if (!double.TryParse(digits, out var n) || n <= 0) return 0;
        // Years count as 365 days and months as 30, so "1 年" at 129.00 gives 129 / 365 ≈ 0.353 per
        // day. A duration with none of these unit characters gives 0 days.
        var days = dur.Contains('年') ? n * 365 : dur.Contains('月') ? n * 30 : dur.Contains('天') || dur.Contains('日') ? n : 0;
        // A price that double.TryParse cannot read also returns 0.
        return days > 0 && double.TryParse(p.Price, out var price) ? price / days : 0;
    }

    // ---- 支付 ----

    private async void OnPay(object sender, RoutedEventArgs e)
    {
        // _busy is set once activation succeeds, so a late click cannot start another order.
        if (_busy) return;
        if (_selectedProductId <= 0) { SetHint("请先选择套餐", true); return; }
        // Disabled while the order is created to avoid duplicate orders. It is re-enabled here
        // only on failure; otherwise PollPayAsync controls it.
        PayBtn.IsEnabled = false;
        SetHint("正在创建订单…", false);
        var (ok, msg, order) = await LicenseClient.CreatePayOrderAsync(_selectedProductId);
        if (!ok || order == null)
        {
            PayBtn.IsEnabled = true;
            SetHint(string.IsNullOrWhiteSpace(msg) ? "下单失败，请稍后重试" : msg, true);
            return;
        }
        ShowQr(order);
        SetHint($"订单已创建（{order.ProductName} ¥{order.Money}），扫码付款后这里会自动开通…", false);
        // The handler runs until polling ends through activation, closure, timeout, error or
        // cancellation.
        await PollPayAsync(order.OrderNo);
    }

    private void ShowQr(LicenseClient.PayOrder order)
    {
        QrOrderText.Text = $"订单号 {order.OrderNo}　{order.ProductName}　¥{order.Money}";
        try
        {
            var generator = new QRCoder.QRCodeGenerator();
            var data = generator.CreateQrCode(order.QrUrl, QRCoder.QRCodeGenerator.ECCLevel.Q);
            // Uses error correction level Q and 8 pixels per module. The PNG bytes are then
            // decoded into a WPF bitmap.
            var qrBytes = new QRCoder.PngByteQRCode(data).GetGraphic(8);
            var bmp = new BitmapImage();
            using (var ms = new MemoryStream(qrBytes))
            {
                bmp.BeginInit();
                // OnLoad makes EndInit read the whole stream, so the MemoryStream can be disposed
                // right after.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                bmp.EndInit();
            }
            // Freezing makes the image immutable and usable from other threads.
            bmp.Freeze();
            QrImage.Source = bmp;
        }
        catch
        {
            // If encoding fails the image is cleared, but the order line and the scan view are
            // still shown.
            QrImage.Source = null;
        }
        SetScanView(true);
    }

    /// <summary>scanning=true 进扫码态（隐藏权益/套餐，显示二维码）；false 回套餐选择态。</summary>
    private void SetScanView(bool scanning)
    {
        BenefitsPanel.Visibility = scanning ? Visibility.Collapsed : Visibility.Visible;
        PlanHeader.Visibility = scanning ? Visibility.Collapsed : Visibility.Visible;
        PlanArea.Visibility = scanning ? Visibility.Collapsed : Visibility.Visible;
        PurchaseNotes.Visibility = scanning ? Visibility.Collapsed : Visibility.Visible;
        QrPanel.Visibility = scanning ? Visibility.Visible : Visibility.Collapsed;
        // In the scan view the same button runs OnPay again, which creates a new order whose poll
        // replaces the old one.
        PayBtn.Content = scanning ? "重新生成二维码" : "生成支付二维码";
    }

    private async Task PollPayAsync(string orderNo)
    {
        // Cancels any earlier poll so only the newest order is watched.
        _pollCts?.Cancel();
        var cts = new CancellationTokenSource();
        _pollCts = cts;
        PayBtn.IsEnabled = false;
        try
        {
            // 200 rounds with a 3000 ms delay each take at least 600 seconds before the timeout
            // message appears.
            for (int i = 0; i < 200; i++)
            {
                await Task.Delay(3000, cts.Token);
                var progress = await LicenseClient.QueryPayOrderAsync(orderNo);
                // The query takes no token, so cancellation is checked again after it returns and
                // before the UI is touched.
                if (cts.IsCancellationRequested) return;
                if (progress.Activated && progress.State is { } state && state.HasToken)
                {
                    // 落盘前先交给授权运行时校验：校验不通过时 State 仍为空
                    LicenseRuntime.Adopt(progress.State);
                    if (LicenseRuntime.State == null)
                    {
                        SetHint("授权证明校验失败，请稍后重试或联系客服", true);
                        return;
                    }
                    LicenseStore.Save(progress.State);
                    _activatedState = progress.State;
                    // _busy blocks OnPay and keeps the finally block from re-enabling the button
                    // while the dialog closes.
                    _busy = true;
                    PayBtn.IsEnabled = false;
                    SetHint("已开通：" + progress.State.Plan + "　" + progress.State.ExpireText, false);
                    // A short pause keeps the activation message visible before the close
                    // animation.
                    await Task.Delay(600);
                    CloseWithAnimation(true);
                    return;
                }
                // A status of 3 ends polling with the closed-order message and returns to plan
                // selection.
                if (progress.Status == 3)
                {
                    SetScanView(false);
                    SetHint("订单已关闭，请重新选择套餐下单", true);
                    return;
                }
                SetHint(progress.Paid ? "支付成功，正在开通授权…" : "等待支付完成…", false);
            }
            SetScanView(false);
            SetHint("等待超时：若已付款，请稍后重新打开本窗口查看授权状态", true);
        }
        catch (OperationCanceledException)
        {
            // 用户关闭对话框
        }
        catch (Exception ex)
        {
            SetHint("查询订单失败：" + ex.Message, true);
        }
        finally
        {
            // Clears the shared field only if a newer poll has not already replaced it.
            if (ReferenceEquals(_pollCts, cts)) _pollCts = null;
            cts.Dispose();
            // Re-enables the button unless activation succeeded or the dialog is no longer
            // visible.
            if (IsVisible && !_busy) PayBtn.IsEnabled = true;
        }
    }

    private void SetHint(string text, bool warn)
    {
        HintText.Text = text;
        // A resource reference, not a fixed brush, so the colour follows changes to that resource.
        HintText.SetResourceReference(TextBlock.ForegroundProperty, warn ? "TextSecondaryBrush" : "TextTertiaryBrush");
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        _pollCts?.Cancel();
        // Cancels first so the pending delay throws OperationCanceledException and the poll ends
        // without a message.
        CloseWithAnimation(false);
    }

    private void OnHeaderDrag(object sender, MouseButtonEventArgs e)
    {
        // DragMove works only while a mouse button is held, so release events are ignored.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}

/// <summary>套餐卡片内容（仅承载数据）。
/// Name=套餐名 / Price=售价 / DurationText=时长；Badge 为空表示无徽标。</summary>
public sealed record PayPlanOption(string Name, string Price, string DurationText, string Badge)
{
    /// <summary>是否有徽标文字。</summary>
    public bool HasBadge => Badge.Length > 0;
}
