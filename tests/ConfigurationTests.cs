/*
 * Starts bob with no etc/Credentials.json and expects it to write one with a null GitLabUrl and to
 * ask for it to be adjusted.
 */
namespace Bob.Tests;

public class ConfigurationTests
{
    [Fact]
    public void WritesMissingCredentialsAndStops()
    {
        using var box = new Sandbox();
        var output = box.Bob($"listen=127.0.0.1:{box.Port}").WaitForExit();

        var file = Path.Combine(box.Dir, "etc", "Credentials.json");
        Assert.Contains($"config file {file} needs to be adjusted", output);
        Assert.Contains("\"GitLabUrl\":null", File.ReadAllText(file));
    }
}
