/*
 * Drives the license client, store and runtime and the update client against a local Python API
 * stub, and checks the device code from the native layer. ApiStub is a class fixture, so one stub
 * process and one copy of its data file serve every test in LicenseTests. Each test gets a fresh
 * data folder and the stub URL through environment variables, set in the constructor and restored
 * in Dispose. The update theory rewrites the shared data copy and sets every field it checks on
 * each case.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using JallaVo.Core;
using Xunit;

namespace JallaVo.Tests;

/// <summary>stubs/jallavo_api_stub.py on a free loopback port, answering from a copy of its data file.</summary>
public sealed class ApiStub : IDisposable
{
    private readonly Process _process;
    public string Url { get; }
    public string DataPath { get; }

    public ApiStub()
    {
        // Walks up from the test output folder until one holds stubs/jallavo_api_stub.py. If no
        // folder up to the root holds it, GetDirectoryName returns null and the next Path.Combine
        // throws.
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", "jallavo_api_stub.py"))) dir = Path.GetDirectoryName(dir)!;
        // The stub works on a temp copy of the data file, so tests can rewrite it without changing
        // the file under stubs.
        DataPath = Path.Combine(Directory.CreateTempSubdirectory("jallavo-api-").FullName, "data.json");
        File.Copy(Path.Combine(dir, "stubs", "jallavo_api_stub.json"), DataPath);
        // Arguments are the script, "0" and the data path. Standard output is redirected because
        // the port is read from it.
        _process = Process.Start(new ProcessStartInfo("python3")
        {
            ArgumentList = { Path.Combine(dir, "stubs", "jallavo_api_stub.py"), "0", DataPath },
            RedirectStandardOutput = true,
        })!;
        // The first line the stub prints is taken as its port; ReadLine blocks until that line
        // arrives.
        Url = $"http://127.0.0.1:{_process.StandardOutput.ReadLine()}/";
    }

    public void Dispose()
    {
        // WaitForExit after Kill makes sure the process has ended before the temp folder holding
        // its data file is deleted.
        _process.Kill();
        _process.WaitForExit();
        Directory.Delete(Path.GetDirectoryName(DataPath)!, true);
    }
}

/// <summary>
/// Shares the collection with LicenseStartTests, so these tests never run in parallel with those,
/// which change the same environment variables and the static LicenseRuntime.
/// </summary>
[Collection("Licence")]
public class LicenseTests : IClassFixture<ApiStub>, IDisposable
{
    private static readonly string AppDataVar = OperatingSystem.IsWindows() ? "APPDATA" : "XDG_DATA_HOME";
    private readonly ApiStub _stub;
    /// <summary>
    /// Field initialisers run before the constructor, so the old data-folder value is captured
    /// before SetEnv replaces it.
    /// </summary>
    private readonly string? _appDataBefore = Environment.GetEnvironmentVariable(AppDataVar);
    private readonly string _appData = Directory.CreateTempSubdirectory("jallavo-appdata-").FullName;

    public LicenseTests(ApiStub stub)
    {
        _stub = stub;
        SetEnv("JALLAVO_API_URL", stub.Url);
        SetEnv(AppDataVar, _appData);
        LicenseRuntime.Adopt(null);
    }

    public void Dispose()
    {
        SetEnv("JALLAVO_API_URL", null);
        SetEnv(AppDataVar, _appDataBefore);
        Directory.Delete(_appData, true);
    }

    /// <summary>
    /// setenv is called with overwrite 1, so an existing value is replaced. Neither libc import is
    /// called on Windows.
    /// </summary>
    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int NativeSetEnv(string name, string value, int overwrite);

    [DllImport("libc", EntryPoint = "unsetenv")]
    private static extern int NativeUnsetEnv(string name);

    /// <summary>.NET on Linux keeps its own copy of the environment; the native core reads the process's.</summary>
    internal static void SetEnv(string name, string? value)
    {
        // On Windows the managed call is the only one made. Elsewhere the libc environment is
        // updated too: unsetenv for null, setenv otherwise.
        Environment.SetEnvironmentVariable(name, value);
        if (OperatingSystem.IsWindows()) return;
        if (value is null) NativeUnsetEnv(name);
        else NativeSetEnv(name, value, 1);
    }

    /// <summary>
    /// Builds a cache entry with a fixed token, number and plan. ExpiresAt is local time as text to
    /// the second, for example now plus 30 days.
    /// </summary>
    private static LicenseState Licence(DateTime expires) => new()
    {
        Token = "test-token",
        LicenseNo = "T-1",
        Plan = "pro",
        ExpiresAt = expires.ToString("yyyy-MM-dd HH:mm:ss"),
    };

    [Fact]
    public async Task ActivationIsRefusedAndLeavesProgramUnlicensed()
    {
        // The stub refuses this key. The call must return a status from 401 to 403, a message and
        // no state, and must leave the store empty.
        var (ok, message, state, status) = await LicenseClient.ActivateAsync("JV-TEST-0000");

        Assert.False(ok);
        Assert.Null(state);
        Assert.InRange(status, 401, 403);
        Assert.NotEmpty(message);
        Assert.Null(LicenseStore.Load());
        Assert.False(LicenseRuntime.EnsureUsable());
        Assert.Equal("未激活", LicenseRuntime.StatusText);
    }

    [Fact]
    public async Task TrialAtStartIsRefused()
    {
        var (_, _, _, status) = await LicenseClient.TrialAsync();
        Assert.InRange(status, 401, 403);

        // Even after the refused trial, start finds no license and nothing has been stored.
        Assert.Equal(LicenseStatusKind.Unlicensed, await LicenseRuntime.InitializeAsync());
        Assert.Null(LicenseStore.Load());
    }

    [Fact]
    public async Task StartDropsACachedLicenceThatTheServerRefuses()
    {
        // A 30-day entry in the cache is not enough. Start asks the server, is refused, clears the
        // cache and keeps the dropped entry in LastExpired.
        LicenseStore.Save(Licence(DateTime.Now.AddDays(30)));

        Assert.Equal(LicenseStatusKind.Unlicensed, await LicenseRuntime.InitializeAsync());
        Assert.Null(LicenseStore.Load());
        Assert.Equal("test-token", LicenseRuntime.LastExpired?.Token);
    }

    [Fact]
    public void StoreKeepsAndClearsAState()
    {
        var state = Licence(DateTime.Now.AddDays(30));
        LicenseStore.Save(state);

        var back = LicenseStore.Load();
        Assert.NotNull(back);
        Assert.Equal((state.Token, state.LicenseNo, state.Plan, state.ExpiresAt), (back.Token, back.LicenseNo, back.Plan, back.ExpiresAt));
        // Licence never sets LastCheckAt, so the save-and-load round trip must fill it in.
        Assert.NotEqual(default, back.LastCheckAt);
        Assert.True(File.Exists(Path.Combine(_appData, "JallaVo", "license.json")));

        LicenseStore.Clear();
        Assert.Null(LicenseStore.Load());
    }

    [Theory]
    [InlineData(-1, 0, false, "expired")]
    [InlineData(24, 24, false, "clock_rollback")]
    [InlineData(24, 0, false, "invalid_proof")]
    public void EvaluateJudgesExpiryAndClockRollback(int expiresInHours, int lastCheckInHours, bool ok, string reason)
    {
        // Cases: expiry one hour ago gives expired. A last check 24 hours in the future gives
        // clock_rollback, even with a day left. An entry valid for a day and checked now still
        // gives invalid_proof, so none of the three is accepted.
        var state = Licence(DateTime.Now.AddHours(expiresInHours));
        state.LastCheckAt = DateTime.Now.AddHours(lastCheckInHours);

        var verdict = LicenseStore.Evaluate(state);

        Assert.Equal((ok, reason), (verdict.Ok, verdict.Reason));
        // The ExpiresAt text is read back as local time and converted to Unix milliseconds. The
        // format keeps whole seconds, so both sides agree exactly.
        Assert.Equal(new DateTimeOffset(DateTime.Parse(state.ExpiresAt!)).ToUnixTimeMilliseconds(), verdict.ExpiresAtMs);
        Assert.Equal(("T-1", "pro", false), (verdict.LicenseNo, verdict.Plan, verdict.Trial));
    }

    [Fact]
    public void AdoptingAnExpiredLicenceDropsItAndClearsTheCache()
    {
        // Expired by one minute, and also saved, so the test can see Adopt clear the cache.
        var expired = Licence(DateTime.Now.AddMinutes(-1));
        LicenseStore.Save(expired);

        LicenseRuntime.Adopt(expired);

        Assert.Equal(LicenseStatusKind.Unlicensed, LicenseRuntime.Status);
        Assert.Same(expired, LicenseRuntime.LastExpired);
        Assert.Null(LicenseStore.Load());
    }

    [Fact]
    public async Task PurchaseListsPlansCreatesAnOrderAndStaysUnpaid()
    {
        var (ok, message, products) = await LicenseClient.GetPayProductsAsync();
        Assert.True(ok, message);
        // Expected plan names come from the stub's data copy and must match the returned products
        // in the same order.
        var plans = JsonNode.Parse(File.ReadAllText(_stub.DataPath))!["products"]!.AsArray();
        Assert.Equal(plans.Select(p => (string)p!["name"]!), products.Select(p => p.Name));

        // products[1] needs at least two plans in the data file. The QR URL must point under the
        // stub's pay/ path.
        var (created, createMessage, order) = await LicenseClient.CreatePayOrderAsync(products[1].Id);
        Assert.True(created, createMessage);
        Assert.StartsWith(_stub.Url + "pay/", order!.QrUrl);
        Assert.Equal((products[1].Price, products[1].Name), (order.Money, order.ProductName));

        var progress = await LicenseClient.QueryPayOrderAsync(order.OrderNo);
        // A new order reads as status 0, unpaid and not activated, with no license state.
        Assert.Equal((0, false, false), (progress.Status, progress.Paid, progress.Activated));
        Assert.Null(progress.State);
    }

    [Fact]
    public async Task PaymentCallsReportFailures()
    {
        // Product 9999 is not in the stub data, and the server's refusal message is returned as it
        // is.
        var (created, message, order) = await LicenseClient.CreatePayOrderAsync(9999);
        Assert.False(created);
        Assert.Null(order);
        Assert.Equal("套餐不存在", message);

        // Without an API URL, listing fails with a network-error message prefix and an empty list,
        // and an order query returns status -1.
        SetEnv("JALLAVO_API_URL", null);
        var (ok, listMessage, products) = await LicenseClient.GetPayProductsAsync();
        Assert.False(ok);
        Assert.Empty(products);
        Assert.StartsWith("网络异常", listMessage);
        Assert.Equal(-1, (await LicenseClient.QueryPayOrderAsync("ST1")).Status);
    }

    [Theory]
    [InlineData("99.0.0", "https://127.0.0.1/JallaVo-Setup.exe", true)]
    [InlineData(null, "https://127.0.0.1/JallaVo-Setup.exe", false)]
    [InlineData("99.0.0", "http://127.0.0.1/JallaVo-Setup.exe", false)]
    public async Task UpdateClientReadsWhetherAnUpdateExists(string? latest, string url, bool hasUpdate)
    {
        // Cases: a newer version on https is an update. A latest version equal to AppInfo.Version
        // is not. A newer version offered over plain http is not either.
        var data = JsonNode.Parse(File.ReadAllText(_stub.DataPath))!;
        // A null latest version is replaced by the current AppInfo.Version, so the server reports
        // nothing newer.
        data["update"]!["latest_version"] = latest ?? AppInfo.Version;
        data["update"]!["download_url"] = url;
        data["update"]!["notes"] = "notes";
        File.WriteAllText(_stub.DataPath, data.ToJsonString());

        var info = await UpdateClient.CheckAsync();

        Assert.NotNull(info);
        Assert.Equal(hasUpdate, info.HasUpdate);
        Assert.Equal((AppInfo.Version, latest ?? AppInfo.Version, "notes"), (info.CurrentVersion, info.LatestVersion, info.Notes));
    }

    [Fact]
    public async Task UpdateCheckWithoutServerFails()
    {
        SetEnv("JALLAVO_API_URL", null);

        // With no server the check returns null instead of throwing.
        Assert.Null(await UpdateClient.CheckAsync());
    }

    [Fact]
    public void MachineCodeIsStable()
    {
        // The code must be four groups of four uppercase hex digits and the same on a second call,
        // and its source must be non-empty.
        var (code, source, _) = RustApi.DeviceInfo();

        Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){3}$", code);
        Assert.Equal(code, RustApi.DeviceInfo().Item1);
        Assert.NotEmpty(source);
    }
}
