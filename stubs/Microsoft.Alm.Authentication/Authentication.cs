// Stand-in for the Microsoft.Alm.Authentication package (not served by NuGet): asks git's own credential helper (`git credential fill`).
using System.Diagnostics;

namespace Microsoft.Alm.Authentication;

public class TargetUri
{
    public readonly Uri ActualUri;

    public TargetUri(string url) => ActualUri = new Uri(url);
}

public class SecretStore
{
    public readonly string Namespace;

    public SecretStore(string @namespace) => Namespace = @namespace;
}

public class Credential
{
    public string Username;
    public string Password;
}

public class BasicAuthentication
{
    public readonly SecretStore Store;

    public BasicAuthentication(SecretStore store) => Store = store;

    /// <summary>The credential that git's credential helper has for the uri, null when it has none.</summary>
    public Credential GetCredentials(TargetUri targetUri)
    {
        var uri = targetUri.ActualUri;
        // The store's namespace is started as a program with "credential fill", which asks git's
        // credential helper, unlike the library, whose secret store reads credentials saved under
        // that namespace.
        var info = new ProcessStartInfo(Store.Namespace, "credential fill") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.Environment["GIT_TERMINAL_PROMPT"] = "0";
        using var process = Process.Start(info);
        process.StandardInput.Write($"protocol={uri.Scheme}\nhost={uri.Authority}\npath={uri.AbsolutePath.TrimStart('/')}\n\n");
        process.StandardInput.Close();
        var values = process.StandardOutput.ReadToEnd().Split('\n').Where(l => l.Contains('='))
            .ToDictionary(l => l[..l.IndexOf('=')], l => l[(l.IndexOf('=') + 1)..]);
        process.WaitForExit();
        return process.ExitCode == 0 && values.TryGetValue("username", out var user)
            ? new Credential { Username = user, Password = values.GetValueOrDefault("password") }
            : null;
    }
}
