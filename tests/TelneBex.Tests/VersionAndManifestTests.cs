/*
 * Tests how version strings are compared and how GameUpdater parses manifest lines and picks stale
 * local files.
 */
using TelneBex.Domain;
using TelneBex.Infrastructure;
using Xunit;

namespace TelneBex.Tests;

public class VersionAndManifestTests
{
    [Fact]
    public void Differs_ComparesAsVersionsThenAsText()
    {
        // "1.4" and "1.4.0" count as the same version. Text that is not a version is compared
        // trimmed and without regard to case.
        Assert.False(VersionUtil.Differs("1.4", "1.4.0"));
        Assert.True(VersionUtil.Differs("1.4.1", "1.4.0"));
        Assert.False(VersionUtil.Differs(" Beta ", "beta"));
        Assert.True(VersionUtil.Differs("beta", "1.4.0"));
    }

    [Fact]
    public void ParseManifest_SplitsAtFirstColonAndNormalisesSlashes()
    {
        // Empty lines, empty keys and empty values are dropped. Only the first colon splits, so
        // "b.dll:1:2" keeps "1:2". Slashes become backslashes, and a repeated key keeps its last
        // hash.
        var dict = GameUpdater.ParseManifest(new[]
        {
            "Data/a.pak:ff", "", ":nokey", "novalue:", "b.dll:1:2", "Data/a.pak:ee"
        });

        Assert.Equal(2, dict.Count);
        Assert.Equal("ee", dict["Data\\a.pak"]);
        Assert.Equal("1:2", dict["b.dll"]);
    }

    [Fact]
    public void ComputeStaleFiles_NeverNamesSaves()
    {
        var local = new Dictionary<string, string>
        {
            ["RustX.exe"] = "1", ["old.dll"] = "2", ["Saves\\slot1.sav"] = "3"
        };
        var server = new Dictionary<string, string> { ["RustX.exe"] = "1" };

        // old.dll exists only locally, so it is stale. The save is local-only too but is never
        // listed.
        Assert.Equal(new[] { "old.dll" }, GameUpdater.ComputeStaleFiles(local, server));
    }
}
