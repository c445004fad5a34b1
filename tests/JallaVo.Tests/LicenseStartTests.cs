using JallaVo.Core;
using Xunit;

namespace JallaVo.Tests;

[Collection("Licence")]
public class LicenseStartTests
{
    [Fact]
    public async Task StartWithoutCacheOrServerLeavesProgramUnlicensed()
    {
        Environment.SetEnvironmentVariable("JALLAVO_API_URL", null);
        LicenseStore.Clear();

        var status = await LicenseRuntime.InitializeAsync();

        Assert.Equal(LicenseStatusKind.Unlicensed, status);
        Assert.Equal("未激活", LicenseRuntime.StatusText);
        Assert.False(LicenseRuntime.EnsureUsable());
    }
}
