/*
 * Fills the sandbox's folder feed with minimal packages, then checks bob's feed listing and its
 * newest-version lookup. It also checks that bob refuses a nuget.config whose source has no
 * credentials.
 */
using System.IO.Compression;

namespace Bob.Tests;

public class FeedTests
{
    static Sandbox FeedWithTwoPackages()
    {
        var box = new Sandbox();
        foreach (var (id, version) in new[] { ("A", "1.2.0"), ("A", "1.10.0"), ("B", "2.0.0") })
        {
            // The using declarations dispose the writer before the archive at the end of each
            // pass, so the nuspec is flushed into its entry before the zip closes.
            using var package = ZipFile.Open(Path.Combine(box.Feed, $"{id}.{version}.nupkg"), ZipArchiveMode.Create);
            using var nuspec = new StreamWriter(package.CreateEntry($"{id}.nuspec").Open());
            nuspec.Write($"""<package><metadata><id>{id}</id><version>{version}</version><authors>x</authors><description>x</description></metadata></package>""");
        }
        return box;
    }

    [Fact]
    public void ListsThePackagesOfTheFeed()
    {
        using var box = FeedWithTwoPackages();
        var output = box.Bob("listnugetpackages").WaitForExit();
        // 1.10.0 must win over 1.2.0, which plain string comparison ranks higher because '2' beats
        // '1' at the third character.
        Assert.Contains("A 1.10.0", output);
        Assert.Contains("B 2.0.0", output);
    }

    [Fact]
    public void PrintsTheNewestVersionOfEachNamedPackage()
    {
        using var box = FeedWithTwoPackages();
        var output = box.Bob("NuGetVersion=A,B").WaitForExit();
        Assert.Contains("A 1.10.0", output);
        Assert.Contains("B 2.0.0", output);
    }

    [Fact]
    public void FailsWithoutACredentialedSource()
    {
        using var box = new Sandbox(credentials: false);
        Assert.Contains($"no nuget.config for {box.Bin} found", box.Bob("listnugetpackages").WaitForExit());
    }
}
