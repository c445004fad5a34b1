/*
 * Checks that start-up leaves the program unusable when nothing valid backs a license: once with
 * no API URL and an empty store, and once with a license file written by hand. Both tests join the
 * "Licence" collection, so xUnit never runs them in parallel with other tests that change the same
 * environment variables and license store.
 */
using JallaVo.Core;
using Xunit;

namespace JallaVo.Tests;

[Collection("Licence")]
public class LicenseStartTests
{
    [Fact]
    public async Task StartWithoutCacheOrServerLeavesProgramUnlicensed()
    {
        // With no API URL the runtime has no server to ask, so start can rely only on the cache,
        // which the next line empties.
        Environment.SetEnvironmentVariable("JALLAVO_API_URL", null);
        LicenseStore.Clear();

        var status = await LicenseRuntime.InitializeAsync();

        Assert.Equal(LicenseStatusKind.Unlicensed, status);
        Assert.Equal("未激活", LicenseRuntime.StatusText);
        Assert.False(LicenseRuntime.EnsureUsable());
    }

    [Fact]
    public async Task HandWrittenLicenceFileWithoutProofIsRefusedAtStart()
    {
        // The license file lives under this per-user data folder. Pointing the variable at a fresh
        // temp directory keeps any real license out of the test, and finally restores the old
        // value.
        var appDataVar = OperatingSystem.IsWindows() ? "APPDATA" : "XDG_DATA_HOME";
        var before = Environment.GetEnvironmentVariable(appDataVar);
        var appData = Directory.CreateTempSubdirectory("jallavo-hand-").FullName;
        Environment.SetEnvironmentVariable(appDataVar, appData);
        Environment.SetEnvironmentVariable("JALLAVO_API_URL", null);
        try
        {
            Directory.CreateDirectory(Path.Combine(appData, "JallaVo"));
            // The file carries a token, number, plan and permanent flag but nothing issued by a
            // server, and start must still refuse it.
            File.WriteAllText(Path.Combine(appData, "JallaVo", "license.json"),
                """{"token":"made-by-hand","license_no":"HAND-1","plan":"pro","permanent":true}""");

            await LicenseRuntime.InitializeAsync();

            Assert.False(LicenseRuntime.EnsureUsable());
            Assert.Equal("未激活", LicenseRuntime.StatusText);
        }
        finally
        {
            Environment.SetEnvironmentVariable(appDataVar, before);
            Directory.Delete(appData, true);
        }
    }
}
