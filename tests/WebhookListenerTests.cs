/*
 * Starts bob in wait mode and sends three requests to its listen port: a GitLab push body, a GET
 * with an id query and an empty POST. Each must answer ok and be logged with the project id, or
 * with none. The test also checks the registered hook URL and that bob exits with code 0.
 */
namespace Bob.Tests;

public class WebhookListenerTests
{
    [Fact]
    public async Task AnswersGitLabWebhooksAndManualCalls()
    {
        using var box = new Sandbox();
        box.Publish(box.Commit("Lib", "alice", ("Lib.csproj", Sandbox.Project())));
        box.StartGitLab();
        var bob = box.Bob($"listen=127.0.0.1:{box.Port}", "wait", "debugtoconsole");
        bob.WaitFor("press enter to stop");
        var hook = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{box.Port}/") };
        async Task<string> post(string body) => await (await hook.PostAsync("", new StringContent(body))).Content.ReadAsStringAsync();

        Assert.Equal("ok", await post("""{"project_id": 1, "event_name": "push"}"""));
        bob.WaitFor("githook #1 push");
        Assert.Equal("ok", await hook.GetStringAsync("?id=1"));
        bob.WaitFor("githook #1 manual");
        Assert.Equal("ok", await post(""));
        bob.WaitFor("githook # unknown");

        Assert.Contains($"\"url\": \"http://127.0.0.1:{box.Port}/\"", await box.GitLab.GetStringAsync("projects/1/hooks"));
        // A line on standard input answers bob's "press enter to stop" prompt.
        bob.Process.StandardInput.WriteLine();
        bob.WaitForExit();
        Assert.Equal(0, bob.Process.ExitCode);
    }
}
