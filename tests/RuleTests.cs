/*
 * Checks ProjectInfo parsed from csproj text. PackageName comes from PackageId, else AssemblyName,
 * else the file name, so dir/File.csproj with neither gives File. A changed Version on an
 * AutoUpdate reference is written back while other references stay as they were.
 */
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
        // This relies on PackageReferences keeping document order.
        var (lib, other) = (project.PackageReferences[0], project.PackageReferences[1]);
        Assert.True(lib.AutoUpdate);
        Assert.False(other.AutoUpdate);

        lib.Version = "1.0.1";
        // Write takes a folder, and the file lands there under the relative name given to the
        // constructor, here box.Dir/App.csproj.
        project.Write(box.Dir);

        var written = File.ReadAllText(Path.Combine(box.Dir, "App.csproj"));
        Assert.Contains("""<PackageReference Include="Lib" Version="1.0.1" AutoUpdate="true" />""", written);
        Assert.Contains("""<PackageReference Include="Other" Version="2.0.0" />""", written);
    }
}
