/*
 * Runs bob on a local working folder instead of through GitLab and checks what lands in its
 * release folder. Packable projects are packed and others published under the newest version tag,
 * and a build.proj takes over from the project files. Folders without projects, or outside git,
 * are reported.
 */
using System.IO.Compression;

namespace Bob.Tests;

public class LocalBuildTests
{
    [Fact]
    public void PacksPackableProjectsAndPublishesOthersUnderTheNewestTag()
    {
        using var box = new Sandbox();
        var work = box.Commit("Repo", "alice",
            ("Lib/Lib.csproj", Sandbox.Project("<PackageId>BobLocalLib</PackageId><Copyright>Test 2020-2021</Copyright>")),
            ("Lib/C.cs", "public static class C { }"),
            ("App/App.csproj", Sandbox.Project(Sandbox.App)),
            ("App/Program.cs", "System.Console.WriteLine(1);"));
        // 1.10.0 is the expected version: it outranks 1.2.0 as a version, though not as a string,
        // and stable is not a version number.
        box.Git(work, "tag", "1.10.0");
        box.Git(work, "tag", "1.2.0");
        box.Git(work, "tag", "stable");
        var release = Directory.CreateDirectory(Path.Combine(work, "release")).FullName;
        File.WriteAllText(Path.Combine(release, "stale.txt"), "");

        var output = box.Bob(Path.GetRelativePath(box.Dir, work)).WaitForExit();

        Assert.True(File.Exists(Path.Combine(release, "App.dll")), output);
        Assert.False(File.Exists(Path.Combine(release, "stale.txt")));
        using var package = ZipFile.OpenRead(Path.Combine(release, "BobLocalLib.1.10.0.nupkg"));
        using var nuspec = new StreamReader(package.GetEntry("BobLocalLib.nuspec").Open());
        Assert.Contains($"<copyright>Test 2020-{DateTime.UtcNow.Year}</copyright>", nuspec.ReadToEnd());
    }

    [Fact]
    public void BuildsOnlyTheProjFilesWhenThereAreAny()
    {
        using var box = new Sandbox();
        // The empty Restore target lets a restore of build.proj succeed. Build writes $(Version)
        // into $(OutputPath), so the assertions below show that bob passed the tag as Version and
        // the release folder as OutputPath.
        var work = box.Commit("Repo", "alice",
            ("Lib/Lib.csproj", Sandbox.Project()),
            ("build.proj", """<Project><Target Name="Build"><WriteLinesToFile File="$(OutputPath)/version.txt" Lines="$(Version)" /></Target><Target Name="Restore" /></Project>"""));
        box.Git(work, "tag", "2.0.0");

        var output = box.Bob(work).WaitForExit();

        var release = Path.Combine(work, "release");
        Assert.Equal("2.0.0", File.ReadAllText(Path.Combine(release, "version.txt")).Trim());
        Assert.Empty(Directory.GetFiles(release, "*.nupkg"));
    }

    [Fact]
    public void ReportsFoldersWithoutProjectsOrOutsideGit()
    {
        using var box = new Sandbox();
        var outside = Directory.CreateDirectory(Path.Combine(box.Dir, "outside")).FullName;

        Assert.Contains("no project files given or found", box.Bob(outside).WaitForExit());

        File.WriteAllText(Path.Combine(outside, "X.csproj"), Sandbox.Project());
        Assert.Contains($"{outside} is no valid git directory or a sub of it", box.Bob(outside).WaitForExit());
    }
}
