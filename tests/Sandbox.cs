/*
 * Gives each test its own temp folder and runs bob, git, dotnet and the GitLab server as child
 * processes whose output is collected line by line. Sandbox writes the nuget.config and, through
 * StartGitLab, the Credentials.json that bob reads, and builds repositories with Commit and
 * Publish. It records each process it starts, so Dispose can kill those still running before
 * deleting the folder. Run's waits turn timeouts into assertion failures that carry the output so
 * far.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Bob.Tests;

/// <summary>A running program whose output is collected as it comes.</summary>
public sealed class Run : IDisposable
{
    public readonly Process Process;
    readonly StringBuilder Output = new();

    public Run(ProcessStartInfo info)
    {
        info.RedirectStandardOutput = info.RedirectStandardError = info.RedirectStandardInput = true;
        Process = Process.Start(info);
        // The handlers run on other threads while tests read Text, hence the lock. Stdout and
        // stderr are interleaved in one buffer in arrival order.
        Process.OutputDataReceived += (_, e) => { lock (Output) Output.AppendLine(e.Data); };
        Process.ErrorDataReceived += (_, e) => { lock (Output) Output.AppendLine(e.Data); };
        Process.BeginOutputReadLine();
        Process.BeginErrorReadLine();
    }

    public string Text { get { lock (Output) return Output.ToString(); } }

    /// <summary>
    /// This counts non-overlapping occurrences: "a x b x" split at "x" gives three parts, so 2.
    /// </summary>
    public int Count(string text) => Text.Split(text).Length - 1;

    /// <summary>Waits until text was printed count times and returns all output.</summary>
    public string WaitFor(string text, int count = 1, int seconds = 240)
    {
        var watch = Stopwatch.StartNew();
        while (Count(text) < count)
        {
            // This fails at once if the process exits without printing the text, instead of
            // waiting out the timeout.
            Assert.True(watch.Elapsed.TotalSeconds < seconds && !Process.HasExited, $"no '{text}' in:\n{Text}");
            Thread.Sleep(100);
        }
        return Text;
    }

    public string WaitForExit()
    {
        Assert.True(Process.WaitForExit(300_000), Text);
        // The parameterless overload waits until the redirected output has been read to its end,
        // so Text is complete when returned.
        Process.WaitForExit();
        return Text;
    }

    public void Dispose()
    {
        if (!Process.HasExited) Process.Kill(true);
    }
}

/// <summary>A temp folder laid out for bob: bin (its ExeDirectory), etc, feed (a folder feed named in nuget.config), repos (bare repositories), work.</summary>
public sealed class Sandbox : IDisposable
{
    public const string Author = "bob", Token = "secret-token";
    public readonly string Dir = Directory.CreateTempSubdirectory("bob-").FullName;
    /// <summary>
    /// The port is found by binding port 0 and is released before use. Bob is told to listen on it,
    /// and StartGitLab writes it as WebHookURL.
    /// </summary>
    public readonly int Port = FreePort();
    readonly List<Run> Runs = new();

    public string Bin => Path.Combine(Dir, "bin");
    public string Feed => Path.Combine(Dir, "feed");
    public string Repos => Path.Combine(Dir, "repos");

    public Sandbox(bool credentials = true)
    {
        foreach (var dir in new[] { Bin, Feed, Repos })
            Directory.CreateDirectory(dir);
        // The file sits in Dir, the parent of bin. <clear /> drops inherited sources so only the
        // feed folder is used, and the credentials element is what FeedTests' no-credentials case
        // leaves out.
        File.WriteAllText(Path.Combine(Dir, "nuget.config"), $"""
            <configuration>
              <packageSources>
                <clear />
                <add key="feed" value="{Feed}" />
              </packageSources>
              {(credentials ? "<packageSourceCredentials><feed><add key=\"Username\" value=\"bob\" /><add key=\"ClearTextPassword\" value=\"x\" /></feed></packageSourceCredentials>" : "")}
            </configuration>
            """);
    }

    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public Run Start(string program, params string[] args)
    {
        var info = new ProcessStartInfo(program, args) { WorkingDirectory = Dir };
        // Restores fill a per-sandbox package folder instead of the user's global one. Disabling
        // node reuse keeps MSBuild worker nodes from outliving the build and holding files in Dir.
        info.Environment["NUGET_PACKAGES"] = Path.Combine(Dir, "packages");
        info.Environment["MSBUILDDISABLENODEREUSE"] = "1";
        foreach (var who in new[] { "AUTHOR", "COMMITTER" })
        {
            info.Environment[$"GIT_{who}_NAME"] = Author;
            info.Environment[$"GIT_{who}_EMAIL"] = "bob@example.com";
        }
        var run = new Run(info);
        Runs.Add(run);
        return run;
    }

    /// <summary>Starts bob as a user does, with this sandbox's bin as its exe directory.</summary>
    public Run Bob(params string[] args) =>
        Start("dotnet", [typeof(Program).Assembly.Location, $"ExeDirectory={Bin}", .. args]);

    public string Git(string dir, params string[] args)
    {
        var run = Start("git", ["-C", dir, .. args]);
        var output = run.WaitForExit();
        Assert.True(run.Process.ExitCode == 0, output);
        return output;
    }

    /// <summary>Writes the files into work/name and commits them there, by author; returns the work folder.</summary>
    public string Commit(string name, string author, params (string Path, string Text)[] files)
    {
        var work = Path.Combine(Dir, "work", name);
        if (!Directory.Exists(work))
            Git(Dir, "init", "-q", "-b", "main", work);
        foreach (var (path, text) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(work, path)));
            File.WriteAllText(Path.Combine(work, path), text);
        }
        Git(work, "add", "-A");
        // --author sets only the author; the committer still comes from the GIT_COMMITTER
        // variables set in Start.
        Git(work, "commit", "-q", "--author", $"{author} <{author}@example.com>", "-m", "change");
        return work;
    }

    /// <summary>The bare repository repos/name.git that the GitLab stand-in serves, made from or updated by the work folder.</summary>
    public string Publish(string work)
    {
        var bare = Path.Combine(Repos, Path.GetFileName(work) + ".git");
        // A bare clone takes every branch and tag. Later calls push only main and the tags.
        if (!Directory.Exists(bare))
            Git(Dir, "clone", "-q", "--bare", work, bare);
        else
            Git(work, "push", "-q", "--tags", bare, "main");
        return bare;
    }

    /// <summary>Starts the GitLab stand-in on the bare repositories and writes bob's Credentials.json for it.</summary>
    public void StartGitLab()
    {
        var root = AppContext.BaseDirectory;
        // Walks up from the test's output folder until a parent holds stubs/gitlab_server.py.
        while (!File.Exists(Path.Combine(root, "stubs", "gitlab_server.py")))
            root = Path.GetDirectoryName(root);
        int port = FreePort();
        var server = Start("python3", Path.Combine(root, "stubs", "gitlab_server.py"), "--repos", Repos, "--port", $"{port}", "--token", Token);
        server.WaitFor("GitLab stand-in on", seconds: 30);
        Directory.CreateDirectory(Path.Combine(Dir, "etc"));
        // The etc folder sits beside bin, where ConfigurationTests shows that bob looks for
        // Credentials.json. GitLabUrl points at the server, and WebHookURL at bob's own listen
        // Port.
        File.WriteAllText(Path.Combine(Dir, "etc", "Credentials.json"),
            $$"""{"GitLabUrl": "http://127.0.0.1:{{port}}", "GitLabToken": "{{Token}}", "AuthorName": "{{Author}}", "WebHookURL": "http://127.0.0.1:{{Port}}/"}""");
        GitLab = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/api/v4/") };
        GitLab.DefaultRequestHeaders.Add("PRIVATE-TOKEN", Token);
    }

    public HttpClient GitLab;

    public static string Project(string properties = "", string items = "") => $"""
        <Project Sdk="Microsoft.NET.Sdk">
          <PropertyGroup>
            <TargetFramework>net10.0</TargetFramework>{properties}
          </PropertyGroup>
          <ItemGroup>{items}</ItemGroup>
        </Project>
        """;

    public const string App = "<OutputType>Exe</OutputType><IsPackable>false</IsPackable>";

    public void Dispose()
    {
        foreach (var run in Runs)
            run.Dispose();
        // Deletion can fail with IOException while files are still in use, and the folder is then
        // left behind.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
