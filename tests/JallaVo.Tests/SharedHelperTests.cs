/*
 * Checks three shared helpers: building export file names, choosing an export path that does not
 * overwrite, and the ETA model learning from an observed time.
 */
using JallaVo.Core;
using Xunit;

namespace JallaVo.Tests;

public class SharedHelperTests
{
    [Theory]
    [InlineData("photo.jpg", ".png", "photo.png")]
    [InlineData("photo", ".png", "photo.png")]
    [InlineData("icon.png", ".9.png", "icon.9.png")]
    [InlineData("v1.2", "mp3", "v1.2.mp3")]
    public void ExportNamesSwapTheOwnExtensionForTheTarget(string name, string ext, string expected)
    {
        // Cases: .jpg is swapped for .png, a bare name is extended, a .9.png target is appended
        // whole, and a target without a dot gets one while v1.2 stays whole.
        Assert.Equal(expected, ExportTarget.BuildFileName(name, ext));
    }

    [Fact]
    public void ExportPathNeverOverwritesAnExistingFile()
    {
        string dir = Directory.CreateTempSubdirectory("jallavo-export-").FullName;
        try
        {
            File.WriteAllText(Path.Combine(dir, "a.9.png"), "x");
            File.WriteAllText(Path.Combine(dir, "a (1).9.png"), "x");

            // The counter goes before the whole .9.png suffix. a.9.png and a (1).9.png exist, so a
            // (2).9.png is chosen, while a free name comes back unchanged.
            Assert.Equal(Path.Combine(dir, "a (2).9.png"), ExportTarget.UniqueFilePath(dir, "a.9.png"));
            Assert.Equal(Path.Combine(dir, "b.png"), ExportTarget.UniqueFilePath(dir, "b.png"));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void EtaLearnsFromObservedTimes()
    {
        double first = EtaModel.AnimSeconds(10, 1_000_000, 1, 1);

        // Reporting three times the estimate must raise the next estimate by more than 30%.
        // EtaModel is called statically, so this observation stays for later estimates in the same
        // process.
        EtaModel.Observe("anim", first, first * 3);

        Assert.True(EtaModel.AnimSeconds(10, 1_000_000, 1, 1) > first * 1.3);
    }
}
