using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace JallaVo.Core
{
    /// <summary>
    /// License API calls: marshal snake_case JSON ⇄ the Synera, persist state via LicenseStore.
    /// Calls run on a background thread and hand the result back to the caller to update the UI
    /// on the UI thread.
    /// (Only 404 is special-cased: it maps to the "授权服务暂不可用" message; other codes pass the server message.)
    /// </summary>
    internal static class LicenseClient
    {
        public static Task<(bool ok, string message, LicenseState state, int statusCode)> ActivateAsync(string code)
        {
            return CallAsync("license.activate", new
            {
                license_code = code,
                platform = "windows",
                os_info = AppInfo.OsName,
                app_version = AppInfo.Version,
            });
        }

        public static Task<(bool ok, string message, LicenseState state, int statusCode)> VerifyAsync()
        {
            string token = LicenseStore.CurrentToken;
            return CallAsync("license.verify", new
            {
                platform = "windows",
                os_info = AppInfo.OsName,
                app_version = AppInfo.Version,
            }, licenseToken: token);
        }

        /// <summary>Start the trial. On success the state is persisted via LicenseStore.</summary>
        public static Task<(bool ok, string message, LicenseState state, int statusCode)> TrialAsync()
        {
            return CallAsync("license.trial", new
            {
                platform = "windows",
                os_info = AppInfo.OsName,
                app_version = AppInfo.Version,
            });
        }

        /// <summary>
        /// Deactivate: tell the server to clear the device binding so this device can activate a (different) code.
        /// ok/message drive the dialog. code: the server `code` string (e.g. "deactivated" | "RATE_LIMITED").
        /// next_allowed_at is populated only when rate-limited.
        /// </summary>
        public static async Task<(bool ok, string message, string code, string nextAllowedAt)> DeactivateAsync()
        {
            string token = LicenseStore.CurrentToken;
            // This short-circuits without calling the core. Deactivating needs the stored token to
            // identify the device binding.
            if (string.IsNullOrEmpty(token))
                return (false, "本机尚未激活", "", "");
            var (ok, message, data, _) = await PostAsync("license.deactivate", new
            {
                platform = "windows",
                os_info = AppInfo.OsName,
                app_version = AppInfo.Version,
            }, token);
            // A 200 response with no data object is still reported as a failure, so the dialog
            // never shows success without a server code.
            if (!ok || data == null)
                return (false, message, "", "");
            var d = data.Value;
            string code = d.TryGetProperty("code", out var cEl) ? cEl.GetString() ?? "" : "";
            string nextAllowedAt = d.TryGetProperty("next_allowed_at", out var naEl) ? naEl.GetString() ?? "" : "";
            return (true, message, code, nextAllowedAt);
        }

        private static async Task<(bool ok, string message, LicenseState state, int statusCode)> CallAsync(
            string op, object payload, string licenseToken = null)
        {
            var (ok, message, data, statusCode) = await PostAsync(op, payload, licenseToken);
            if (!ok || data == null)
                return (false, message, (LicenseState?)null, statusCode);

            // ParseState returns null only when it throws, for example when license_no holds a
            // number so GetString fails. A missing license object still parses, leaving empty
            // fields.
            LicenseState parsed = ParseState(data.Value);
            if (parsed == null)
                return (false, "服务返回异常", (LicenseState?)null, -1);

            // If the response carries no token we reuse the token that was sent.
            if (string.IsNullOrEmpty(parsed.Token) && licenseToken != null)
                parsed.Token = licenseToken;

            // The client is responsible for persisting the core-returned state (activate/verify consistent)
            LicenseStore.Save(parsed);

            // On success the status code is fixed at 200, the only code PostAsync returns with
            // ok=true.
            return (true, message, parsed, 200);
        }

        /// <summary>Fetch the in-app buy catalog: api pay.products — no auth. Each product is
        /// {id,name,price,duration_text} (snake_case). Empty/失败 ⇒ (ok=false, message=reason, empty list).</summary>
        public static async Task<(bool ok, string message, List<PayProduct> products)> GetPayProductsAsync()
        {
            var (ok, message, data, _) = await PostAsync("pay.products", PayIdentity(), licenseToken: null);
            var list = new List<PayProduct>();
            // ok is passed through as is. ok=true with no data object would leave the flag true
            // and the list empty, but the empty-list check below never runs on this path.
            if (!ok || data == null)
                return (ok, message, list);
            var d = data.Value;
            if (d.TryGetProperty("products", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in arr.EnumerateArray())
                {
                    // Array items that are not objects are skipped rather than failing the whole
                    // catalogue.
                    if (item.ValueKind != JsonValueKind.Object) continue;
                    // A missing or non-numeric id becomes 0. Such entries are still listed, so 0
                    // can reach CreatePayOrderAsync as a product id.
                    int id = item.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number
                        ? idEl.GetInt32() : 0;
                    string name = item.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                    string price = item.TryGetProperty("price", out var p) ? p.GetString() ?? "" : "";
                    string dur = item.TryGetProperty("duration_text", out var dt) ? dt.GetString() ?? "" : "";
                    list.Add(new PayProduct(id, name, price, dur));
                }
            }
            // An empty catalogue counts as failure even on a 200 response. The server message is
            // kept when present, otherwise a default is shown.
            if (list.Count == 0)
                return (false, string.IsNullOrWhiteSpace(message) ? "暂无可购买的套餐" : message, list);
            return (true, message, list);
        }

        /// <summary>Create a pay order for productId: api pay.create, identity auto-filled. Success ⇒ (true, message, order)
        /// where order = {order_no, pay_url, qr_url, money, product_name}; qr_url falls back to pay_url.
        /// Failure ⇒ (false, message, null).</summary>
        public static async Task<(bool ok, string message, PayOrder order)> CreatePayOrderAsync(int productId)
        {
            var (ok, message, data, _) = await PostAsync("pay.create", new
            {
                product_id = productId,
                platform = "windows",
                os_info = AppInfo.OsName,
                app_version = AppInfo.Version,
            }, licenseToken: LicenseStore.CurrentToken);
            if (!ok || data == null)
                return (false, message, (PayOrder?)null);
            var d = data.Value;
            string orderNo = d.TryGetProperty("order_no", out var noEl) ? noEl.GetString() ?? "" : "";
            string payUrl = d.TryGetProperty("pay_url", out var puEl) ? puEl.GetString() ?? "" : "";
            string qrUrl = d.TryGetProperty("qr_url", out var qrEl) ? qrEl.GetString() ?? "" : "";
            // Without an order number there is nothing to poll, and without a pay URL there is
            // nothing to show, so either missing is a malformed reply.
            if (string.IsNullOrEmpty(orderNo) || string.IsNullOrEmpty(payUrl))
                return (false, "服务返回异常", (PayOrder?)null);
            return (true, message, new PayOrder(
                orderNo,
                payUrl,
                string.IsNullOrEmpty(qrUrl) ? payUrl : qrUrl,
                d.TryGetProperty("money", out var mEl) ? mEl.GetString() ?? "" : "",
                d.TryGetProperty("product_name", out var pn) ? pn.GetString() ?? "" : ""));
        }

        /// <summary>Poll the status of a pay order: api pay.query, identity auto-filled. When activated, the
        /// license state is parsed from the response and returned (not persisted here). Transient failure ⇒
        /// Status=-1, Message=core msg (caller keeps polling).</summary>
        public static async Task<PayProgress> QueryPayOrderAsync(string orderNo)
        {
            var (ok, message, data, _) = await PostAsync("pay.query", new
            {
                order_no = orderNo,
                platform = "windows",
                os_info = AppInfo.OsName,
                app_version = AppInfo.Version,
            }, licenseToken: LicenseStore.CurrentToken);
            // Status -1 marks a transient failure, and the caller is expected to keep polling. The
            // core message goes into Message.
            if (!ok || data == null)
                return new PayProgress(-1, false, false, message, null);
            var d = data.Value;
            // A missing or non-numeric status is also -1, which makes it indistinguishable from a
            // transport failure.
            int status = d.TryGetProperty("status", out var stEl) && stEl.ValueKind == JsonValueKind.Number
                ? stEl.GetInt32() : -1;
            // Only a JSON true counts. A string "true" or the number 1 reads as false.
            bool paid = d.TryGetProperty("paid", out var paidEl) && paidEl.ValueKind == JsonValueKind.True;
            bool activated = d.TryGetProperty("activated", out var actEl) && actEl.ValueKind == JsonValueKind.True;
            string msg = d.TryGetProperty("message", out var msgEl) && msgEl.ValueKind == JsonValueKind.String
                ? msgEl.GetString() ?? "" : "";
            // The state is parsed only once activated and is not saved here; persisting it is left
            // to the caller. A parse failure yields a null State while Activated stays true.
            LicenseState state = activated ? ParseState(d) : null;
            return new PayProgress(status, paid, activated, msg, state);
        }

        /// <summary>The shared identity fields for pay.products: platform/os_info/app_version.</summary>
        private static object PayIdentity() => new
        {
            platform = "windows",
            os_info = AppInfo.OsName,
            app_version = AppInfo.Version,
        };

        /// <summary>
        /// Common request/response handling: serialize payload into the Synera along with the
        /// current token, parse the core's unified response {code,message,data}. code!=200 etc. all
        /// produce ok=false with a readable message — never throws.
        /// </summary>
        private static async Task<(bool ok, string message, JsonElement? data, int statusCode)> PostAsync(
            string op, object payload, string licenseToken)
        {
            string bodyJson;
            string responseBody;
            try
            {
                bodyJson = JsonSerializer.Serialize(payload);
                // run the synchronous core call on a background thread to avoid blocking the UI thread
                responseBody = await Task.Run(() => RustApi.ApiCall(op, bodyJson, licenseToken, AppInfo.Version));
            }
            catch (Exception e)
            {
                return (false, "网络异常：" + e.Message, (JsonElement?)null, -1);
            }

            // This block handles parse and shape errors, separate from transport errors above.
            // Malformed JSON or a non-int32 code surfaces as "服务返回异常" with status -1, not "网络异常".
            try
            {
                using JsonDocument doc = JsonDocument.Parse(responseBody);
                JsonElement root = doc.RootElement;
                // A missing or non-numeric code becomes -1, so it falls into the generic non-200
                // branch rather than passing as success.
                int code = root.TryGetProperty("code", out var cEl) && cEl.ValueKind == JsonValueKind.Number
                    ? cEl.GetInt32() : -1;
                string message = root.TryGetProperty("message", out var mEl) && mEl.ValueKind == JsonValueKind.String
                    ? mEl.GetString() ?? "" : "";

                // 404 maps to "授权服务暂不可用"; any other non-200 code carries the server message.
                if (code != 200)
                {
                    // 404 gets a fixed message, whatever the server sent.
                    if (code == 404)
                        return (false, "授权服务暂不可用，请稍后再试", (JsonElement?)null, 404);
                    return (false, string.IsNullOrWhiteSpace(message) ? "操作失败，请稍后重试" : message,
                        (JsonElement?)null, code);
                }

                // Clone detaches the element from the disposed document. A data value that is
                // missing or is not an object yields null, which every caller treats as a failure
                // even though the code was 200.
                JsonElement? data = (root.TryGetProperty("data", out var dEl) && dEl.ValueKind == JsonValueKind.Object)
                    ? dEl.Clone() : (JsonElement?)null;
                return (true, string.IsNullOrWhiteSpace(message) ? "操作成功" : message, data, 200);
            }
            catch (Exception e)
            {
                return (false, "服务返回异常：" + e.Message, (JsonElement?)null, -1);
            }
        }

        /// <summary>A pay.query outcome. Status -1 means a transient failure (network/unknown);
        /// State is set only when the order is activated.</summary>
        public sealed record PayProgress(int Status, bool Paid, bool Activated, string Message, LicenseState State);

        /// <summary>One sellable plan for the buy popup: {id,name,price,duration_text}.</summary>
        public sealed record PayProduct(int Id, string Name, string Price, string DurationText);

        /// <summary>A created pay order: order_no + the payment URL (pay_url) and its QR image (qr_url).</summary>
        public sealed record PayOrder(string OrderNo, string PayUrl, string QrUrl, string Money, string ProductName);

        /// <summary>
        /// Parse the common license-state block returned by core license.* calls / embedded in
        /// pay.query data: { token, device_code, license: {license_no, plan, expires_at, permanent,
        /// rebind_count, proof} }. Returns null if parsing fails.
        /// </summary>
        private static LicenseState ParseState(JsonElement data)
        {
            try
            {
                var state = new LicenseState
                {
                    Token = data.TryGetProperty("token", out var tEl) && tEl.ValueKind == JsonValueKind.String
                        ? tEl.GetString() ?? "" : "",
                    DeviceCode = data.TryGetProperty("device_code", out var dcEl) && dcEl.ValueKind == JsonValueKind.String
                        ? dcEl.GetString() ?? "" : "",
                };
                if (data.TryGetProperty("license", out var licEl) && licEl.ValueKind == JsonValueKind.Object)
                {
                    state.LicenseNo = licEl.TryGetProperty("license_no", out var noEl)
                        ? noEl.GetString() ?? "" : "";
                    state.Plan = licEl.TryGetProperty("plan", out var planEl)
                        ? planEl.GetString() ?? "" : "";
                    // ExpiresAt stays null unless the value is a string, so a JSON null means no
                    // expiry date, unlike the other fields, which default to "".
                    state.ExpiresAt = licEl.TryGetProperty("expires_at", out var expEl) && expEl.ValueKind == JsonValueKind.String
                        ? expEl.GetString() : null;
                    // Only a JSON true marks the licence as permanent. Absent or any other value
                    // means false.
                    state.Permanent = licEl.TryGetProperty("permanent", out var perEl)
                        && perEl.ValueKind == JsonValueKind.True;
                    state.RebindCount = licEl.TryGetProperty("rebind_count", out var rbEl) && rbEl.ValueKind == JsonValueKind.Number
                        ? rbEl.GetInt32() : 0;
                    state.Proof = licEl.TryGetProperty("proof", out var pEl) && pEl.ValueKind == JsonValueKind.String
                        ? pEl.GetString() ?? "" : "";
                }
                return state;
            }
            catch
            {
                return null;
            }
        }
    }
}
