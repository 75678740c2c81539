/*
 * Sets up four repositories for one bob run cycle: a package whose newest commit needs a release,
 * an app that uses it through an AutoUpdate reference, a project that fails to compile, and a
 * repository whose newest commit is by another author. The first cycle must release Lib as 1.0.1
 * into the feed before building App, leave Foreign's tags alone and skip Broken. A webhook push
 * then starts a second cycle that commits the raised Lib version into App.
 */
namespace Bob.Tests;

public class BuildServiceTests
{
    [Fact]
    public async Task BuildsOutdatedPackagesThenAppsAndAutoUpdatesReferences()
    {
        using var box = new Sandbox();
        // the stand-in numbers the repositories by name: 1 App, 2 Broken, 3 Foreign, 4 Lib
        var lib = box.Commit("Lib", "alice", ("Lib.csproj", Sandbox.Project()), ("C.cs", "namespace Lib; public static class C { public static int X => 1; }"));
        box.Git(lib, "tag", "1.0.0");
        // Lib 1.0.0 is packed into the feed by hand, so App's reference restores before bob has
        // released anything.
        box.Start("dotnet", "pack", lib, "-p:Version=1.0.0", "-o", box.Feed).WaitForExit();
        var libBare = box.Publish(box.Commit("Lib", Sandbox.Author, ("C.cs", "namespace Lib; public static class C { public static int X => 2; }")));
        var app = box.Commit("App", "alice",
            ("App.csproj", Sandbox.Project(Sandbox.App, """<PackageReference Include="Lib" Version="1.0.0" AutoUpdate="true" />""")),
            ("Program.cs", "System.Console.WriteLine(Lib.C.X);"));
        box.Git(app, "tag", "1.0.0");
        var appBare = box.Publish(app);
        box.Git(box.Commit("Broken", "alice", ("Broken.csproj", Sandbox.Project()), ("C.cs", "class {")), "tag", "1.0.0");
        // Git returns git's output rather than the folder, so the Broken work folder is rebuilt
        // from its name here.
        box.Publish(Path.Combine(box.Dir, "work", "Broken"));
        box.Git(box.Commit("Foreign", "alice", ("Foreign.csproj", Sandbox.Project())), "tag", "1.0.0");
        var foreignBare = box.Publish(box.Commit("Foreign", "alice", ("C.cs", "class C { }")));
        box.StartGitLab();

        var bob = box.Bob($"listen=127.0.0.1:{box.Port}", "run", "WaitTime=600", "debugtoconsole");
        var log = bob.WaitFor("cycle completed");

        Assert.True(log.IndexOf("checkout 4 Lib") < log.IndexOf("checkout 1 App"), log);
        Assert.Contains("1.0.1", box.Git(libBare, "tag"));
        // The search ignores case and descends into subfolders, so it matches whatever casing and
        // folder layout the package takes in the feed.
        Assert.Single(Directory.GetFiles(box.Feed, "lib.1.0.1.nupkg", new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive, RecurseSubdirectories = true }));
        Assert.True(File.Exists(Path.Combine(box.Dir, "release", "1-App", "1.0.0", "App.dll")), log);
        Assert.True(File.Exists(Path.Combine(box.Dir, "data", "repositories.json")));
        Assert.Contains("3 Foreign @", log);
        Assert.Contains("can be tagged for release, ignoring for build", log);
        Assert.Equal("1.0.0", box.Git(foreignBare, "tag").Trim());
        Assert.Contains("some projects failed to build for 2 Broken", log);
        Assert.False(Directory.Exists(Path.Combine(box.Dir, "release", "2-Broken", "1.0.0")));

        var hook = await new HttpClient().PostAsync($"http://127.0.0.1:{box.Port}/", new StringContent("""{"project_id": 1, "event_name": "push"}"""));
        Assert.Equal("ok", await hook.Content.ReadAsStringAsync());
        // Text keeps all output since bob started, so the second "cycle completed" is the cycle
        // that the webhook started.
        log = bob.WaitFor("cycle completed", 2, seconds: 120);

        Assert.Contains("touch 1 App", log);
        Assert.Equal($"{Sandbox.Author} autoupdate", box.Git(appBare, "log", "-1", "--format=%an %s").Trim());
        Assert.Contains("""<PackageReference Include="Lib" Version="1.0.1" AutoUpdate="true" />""", box.Git(appBare, "show", "main:App.csproj"));
        Assert.Equal(1, bob.Count("exit code 1 for build of")); // Broken's error keeps it from building again
    }
}
