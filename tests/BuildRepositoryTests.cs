/*
 * Builds one GitLab repository three times through bob's buildRepositoryId mode, publishing a new
 * commit between runs, and checks the release folder and the tags bob pushes back. The existing
 * 1.0.0 tag is packed first. A commit by Sandbox.Author is expected to come out as 1.0.1, and a
 * later commit by another author must add neither a tag nor a release folder.
 */
namespace Bob.Tests;

public class BuildRepositoryTests
{
    [Fact]
    public async Task BuildsTheTaggedCommitAndBumpsOnlyOwnCommits()
    {
        using var box = new Sandbox();
        var work = box.Commit("Lib", "alice", ("Lib.csproj", Sandbox.Project()), ("C.cs", "public class C { }"));
        box.Git(work, "tag", "1.0.0");
        var bare = box.Publish(work);
        box.StartGitLab();
        var release = Path.Combine(box.Dir, "release", "1-Lib");
        string build() => box.Bob($"listen=127.0.0.1:{box.Port}", "buildRepositoryId=1", "debugtoconsole").WaitForExit();

        var output = build();
        Assert.True(File.Exists(Path.Combine(release, "1.0.0", "Lib.1.0.0.nupkg")), output);
        Assert.Contains("Lib.csproj", File.ReadAllText(Path.Combine(release, "build.log")));

        box.Publish(box.Commit("Lib", Sandbox.Author, ("C.cs", "public class C { public int X; }")));
        output = build();
        Assert.True(File.Exists(Path.Combine(release, "1.0.1", "Lib.1.0.1.nupkg")), output);
        Assert.Contains("1.0.1", box.Git(bare, "tag"));

        box.Publish(box.Commit("Lib", "alice", ("C.cs", "public class C { public int Y; }")));
        output = build();
        // git tag prints one name per line in name order, so this holds only if the last run made
        // no further tag.
        Assert.Equal(["1.0.0", "1.0.1"], box.Git(bare, "tag").Split('\n', StringSplitOptions.RemoveEmptyEntries));
        Assert.Equal(2, Directory.GetDirectories(release).Length);

        Assert.Contains($"\"url\": \"http://127.0.0.1:{box.Port}/\"", await box.GitLab.GetStringAsync("projects/1/hooks"));
    }
}
