// Stand-in for the maker's ACL library (ACL.Sys): argument parsing, paths, process running and JSON files, only what bob calls.
using System.Diagnostics;
using Newtonsoft.Json;

namespace ACL.Sys;

public class AppArguments
{
    readonly Dictionary<string, string> Values = new(StringComparer.OrdinalIgnoreCase);

    public AppArguments(string[] args)
    {
        foreach (var arg in args)
        {
            int i = arg.IndexOf('=');
            Values[i < 0 ? arg : arg[..i]] = i < 0 ? "" : arg[(i + 1)..];
        }
    }

    public string this[string name] => Values.TryGetValue(name, out var value) ? value : null;

    public bool Exists(string name) => Values.ContainsKey(name);

    public int GetInt(int defaultValue, string name) => int.TryParse(this[name], out var value) ? value : defaultValue;
}

public static class Tools
{
    public static string ExeDirectory { get; private set; } = AppContext.BaseDirectory;

    public static void SetExeDirectory(string dir) => ExeDirectory = dir is null ? AppContext.BaseDirectory : Path.GetFullPath(dir);

    public static string GetAppRelativePath(string path, bool create)
    {
        var full = Path.GetFullPath(Path.Combine(ExeDirectory, path));
        if (create)
            Directory.CreateDirectory(full);
        return full;
    }
}

public class ProcessRunner
{
    readonly ProcessStartInfo StartInfo;

    public int ExitCode;

    public ProcessRunner(string program, params string[] args) =>
        StartInfo = new ProcessStartInfo(program, string.Join(' ', args)) { RedirectStandardOutput = true, RedirectStandardError = true };

    public string Run()
    {
        using var process = Process.Start(StartInfo);
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        ExitCode = process.ExitCode;
        return output + error.Result;
    }
}

public static class JsonHelper
{
    public static T[] LoadArray<T>(string file) => JsonConvert.DeserializeObject<T[]>(File.ReadAllText(file));

    public static void Save(object value, string file) => File.WriteAllText(file, JsonConvert.SerializeObject(value, Formatting.Indented));
}
