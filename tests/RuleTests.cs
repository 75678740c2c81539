using ACL.Sys;

namespace Bob.Tests;

public class RuleTests
{
    [Theory]
    [InlineData("<PackageId>P</PackageId><AssemblyName>A</AssemblyName>", "P")]
    [InlineData("<AssemblyName>A</AssemblyName>", "A")]
    [InlineData("", "File")]
    public void PackageNameIsPackageIdElseAssemblyNameElseFileName(string properties, string name) =>
        Assert.Equal(name, new ProjectInfo("dir/File.csproj", Sandbox.Project(properties)).PackageName);

    [Fact]
    public void AutoUpdateReferenceVersionIsWrittenBackIntoTheProject()
    {
        using var box = new Sandbox();
        var project = new ProjectInfo("App.csproj", Sandbox.Project(items: """
            <PackageReference Include="Lib" Version="1.0.0" AutoUpdate="true" />
            <PackageReference Include="Other" Version="2.0.0" />
            """));
        var (lib, other) = (project.PackageReferences[0], project.PackageReferences[1]);
        Assert.True(lib.AutoUpdate);
        Assert.False(other.AutoUpdate);

        lib.Version = "1.0.1";
        project.Write(box.Dir);

        var written = File.ReadAllText(Path.Combine(box.Dir, "App.csproj"));
        Assert.Contains("""<PackageReference Include="Lib" Version="1.0.1" AutoUpdate="true" />""", written);
        Assert.Contains("""<PackageReference Include="Other" Version="2.0.0" />""", written);
    }

    [Fact]
    public void AppArgumentsTakePairsAndFlagsWithoutRegardToCase()
    {
        var arguments = new AppArguments(["listen=127.0.0.1:80", "Verbose", "WaitTime=x", "NuGetVersion=A=B", "buildRepositoryId=7"]);
        Assert.Equal("127.0.0.1:80", arguments["LISTEN"]);
        Assert.Equal("A=B", arguments["nugetversion"]);
        Assert.Equal("", arguments["verbose"]);
        Assert.True(arguments.Exists("VERBOSE"));
        Assert.Null(arguments["run"]);
        Assert.False(arguments.Exists("run"));
        Assert.Equal(7, arguments.GetInt(3, "BuildRepositoryId"));
        Assert.Equal(3, arguments.GetInt(3, "WaitTime"));
        Assert.Equal(3, arguments.GetInt(3, "missing"));
    }

    [Fact]
    public void ProcessRunnerRunsOneCommandLineAndGivesOutputAndExitCode()
    {
        var runner = new ProcessRunner("sh", "-c", ProjectInfo.QuoteArg("echo 'hello world'; exit 3"));
        Assert.Equal("hello world\n", runner.Run());
        Assert.Equal(3, runner.ExitCode);
    }
}
