using System.Reflection;
using System.Text;
using System.Xml;
using ACL.Sys;
using GitLabApiClient.Models.Commits.Responses;
using Newtonsoft.Json;

namespace Bob;

public class ProjectInfo
{
    public RepositoryInfo Repository => RepositoryFile?.Repository;

    public PackageInfo Package;

    public string FilePath;

    public readonly string PackageName;
    public readonly bool ExplicitPackage;

    public readonly bool IsPackable;
    /// <summary>
    /// True when the project is not marked IsPackable false, names a PackageId, or has a
    /// PackageInfo assigned; BuildAction chooses publish only when this is false.
    /// </summary>
    public bool BuildsNugetPackage => IsPackable || ExplicitPackage || Package != null;

    private PackageReference[] _PackageReferences;
    public PackageReference[] PackageReferences => _PackageReferences ??= GetPackageReferences().ToArray();

    private readonly XmlDocument XmlDoc;
    /// <summary>
    /// Set when the text is not well-formed XML, or has no PropertyGroup element that the name-only
    /// XPath queries can find.
    /// </summary>
    public readonly bool IncompatibleProjectFormat;

    static readonly string _byteOrderMarkUtf8 = Encoding.UTF8.GetString(Encoding.UTF8.GetPreamble());

    public readonly RepositoryFile RepositoryFile;

    public static string GetDirectoryInTreeUpwards(string dir, string subDir)
    {
        // Starts at dir's parent, so dir itself is never tested: for a/b/c it checks a/b, then a,
        // and returns null once GetDirectoryName runs out of parents.
        while (true)
        {
            dir = Path.GetDirectoryName(dir);
            if (dir == null) return null;
            if (Directory.Exists(Path.Combine(dir, subDir))) return dir;
        }
    }

    static string GetFileInTreeUpwards(string dir, string name)
    {
        while (true)
        {
            dir = Path.GetDirectoryName(dir);
            if (dir == null) return null;
            var path = Path.Combine(dir, name);
            if (File.Exists(path)) return path;
        }
    }

    public override string ToString() =>
        $"{Repository} {PackageName} {FilePath} [{PackageReferences.Length}]";

    public static readonly string[] ProjectSuffixes = { ".csproj", ".proj" };

    public static bool IsProjectFile(string path) =>
        ProjectSuffixes.Any(s => path.EndsWith(s, StringComparison.InvariantCultureIgnoreCase));

    public bool IsCSharpProject => FilePath.EndsWith(".csproj", StringComparison.InvariantCultureIgnoreCase);

    public static bool IsProject(RepositoryFile repositoryFile) => IsProjectFile(repositoryFile.Path);

    public ProjectInfo(RepositoryFile repositoryFile) : this(repositoryFile.Path, repositoryFile.Content)
    {
        RepositoryFile = repositoryFile;
    }

    public ProjectInfo(string path, string xml = null)
    {
        FilePath = path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

        XmlDoc = new() { PreserveWhitespace = true };
        xml ??= File.ReadAllText(path);

        // A leading byte order mark is removed so the text handed to LoadXml starts with the
        // markup itself.
        if (xml.StartsWith(_byteOrderMarkUtf8, StringComparison.Ordinal)) xml = xml.Remove(0, _byteOrderMarkUtf8.Length);
            
        try
        {
            XmlDoc.LoadXml(xml);
        }
        catch(Exception e)
        {
            System.Diagnostics.Debug.WriteLine($"error loading {path}: {e}");
            IncompatibleProjectFormat = true;
            return;
        }

        IncompatibleProjectFormat = GetFirstPropertyGroupNode() == null;
        
        IsPackable = GetNodeText("IsPackable") != "false";
        var defaultName = Path.GetFileNameWithoutExtension(path);
        var assemblyName = GetNodeText("AssemblyName");
        var packageName = GetNodeText("PackageId");
        // Example: Foo.csproj with AssemblyName Bar and no PackageId gives PackageName Bar and
        // ExplicitPackage false.
        PackageName = packageName ?? assemblyName ?? defaultName;
        ExplicitPackage = packageName != null;
    }

    /// <summary>
    /// Returns the first element with this name anywhere in the document; unprefixed XPath names
    /// match only elements with no namespace.
    /// </summary>
    private string GetNodeText(string elementName) => XmlDoc.SelectSingleNode("//" + elementName)?.InnerText;

    public string Copyright
    {
        get => GetCopyrightNode()?.InnerText;
        set
        {
            var e = GetCopyrightNode();
            if (e == null)
            {
                var np = GetFirstPropertyGroupNode();
                if (np == null) throw new Exception("no props in " + FilePath + " - old style format project?");
                e = XmlDoc.CreateElement("Copyright");
                np.AppendChild(e);
            }

            e.InnerText = value;
        }
    }

    static readonly string DefaultCopyright = typeof(ProjectInfo).Assembly
        .GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright;

    public XmlNode GetCopyrightNode() => XmlDoc.SelectSingleNode("//Copyright");

    private string[] _RuntimeIdentifiers;
    public IEnumerable<string> RuntimeIdentifiers => _RuntimeIdentifiers ??= GetNodeTexts("RuntimeIdentifiers");
    private string[] _TargetFrameworks;
    public IEnumerable<string> TargetFrameworks => _TargetFrameworks ??= GetNodeTexts("TargetFrameworks");

    /// <summary>
    /// A missing or empty property yields this shared one-element array whose entry is null, so
    /// enumerating it gives one null value instead of nothing.
    /// </summary>
    static readonly string[] EmptyNodeTextArray = new string[1];

    private string[] GetNodeTexts(string id)
    {
        var text = GetNodeText(id);
        return string.IsNullOrEmpty(text) ? EmptyNodeTextArray : text.Split(";");
    }

    XmlNode GetFirstPropertyGroupNode() => XmlDoc.SelectSingleNode("//PropertyGroup");

    private IEnumerable<PackageReference> GetPackageReferences() =>
        XmlDoc.SelectNodes("//PackageReference[@Include and @Version]").Cast<XmlNode>()
            .Select(n => new PackageReference(n));

    public void Write(string baseDir)
    {
        var path = Path.Combine(baseDir, FilePath);
        // Overwrites the file under baseDir; whitespace preserved on load keeps the layout, and no
        // XML declaration is written.
        using var sw = new StreamWriter(path);
        using var writer = XmlWriter.Create(sw, new() { OmitXmlDeclaration = true });
        XmlDoc.WriteTo(writer);
    }

    /// <summary>
    /// Quotes arguments containing a space and doubles a trailing backslash so it cannot escape the
    /// closing quote: C:\My Dir\ becomes "C:\My Dir\\".
    /// </summary>
    public static string QuoteArg(string s) => s.Contains(' ') ? "\"" + s + (s.EndsWith("\\") ? @"\" : null) + "\"" : s;

    public bool Build(
        string baseDir, string user,
        string outputDir = null, string version = null,
        string copyright = null,
        string runtimeIdentifier = null, string targetFramework = null, string logFile = null
    )
    {
        copyright = GetUpdatedCopyright(copyright);

        var path = Path.Combine(baseDir, FilePath);

        var buildAction = BuildAction; //"pack", "build", "publish"
        var program = "dotnet";
        // Unset options become null and are filtered out below; pack gets no self-contained flag,
        // publish with a runtime is self-contained, and other builds are framework-dependent.
        var dotnetArgs = new[]
        {
            //prettier formatting of errors and warnings
            buildAction, QuoteArg(path),
            "-clp:ErrorsOnly", // NoSummary, ErrorsOnly, NoItemAndPropertyList
            version != null ? "-p:Version=" + version : null,
            copyright != null ? "-p:Copyright=" + QuoteArg(copyright) : null,
            outputDir != null ? "-o " + QuoteArg(outputDir) : null,
            runtimeIdentifier != null ? "--runtime " + runtimeIdentifier : null,
            targetFramework != null ? "--framework " + targetFramework : null,
            buildAction != "pack"
                ? runtimeIdentifier != null && buildAction == "publish"
                    ? "--self-contained"
                    : "--no-self-contained"
                : null,
            logFile != null ? "-flp:LogFile=" + QuoteArg(logFile) + ";Append" : null //Logfile path;append
        }.Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();

        return RunProcessForRepository(program, dotnetArgs, $"build of {path} {runtimeIdentifier} {targetFramework}",
            Repository);
    }

    private string GetUpdatedCopyright(string copyright)
    {
        // update year on format of 2021-23
        copyright ??= Copyright ?? DefaultCopyright;
        // Only the part after the last hyphen is examined: if it parses as a number of at least
        // 2000 it is replaced by the current UTC year; a two-digit suffix such as 23, or text with
        // no hyphen, is left unchanged.
        var ca = copyright.Split('-');
        if (int.TryParse(ca.Last(), out var cy) && cy >= 2000)
        {
            ca[^1] = DateTime.UtcNow.Year.ToString();
            copyright = string.Join('-', ca);
        }

        return copyright;
    }

    public static bool RunProcessForRepository(string program, string[] args, string info,
        RepositoryInfo repository)
    {
        // Exceptions from running the process also produce false, with their message stored on the
        // repository.
        var result = false;
        try
        {
            var processRunner = new ProcessRunner(program, args);
            processRunner.Run();
            var status = $"exit code {processRunner.ExitCode} for {info}";
            System.Diagnostics.Debug.WriteLine(status);
            result = processRunner.ExitCode == 0;
            if (!result && repository != null) repository.Error = status;
        }
        catch (Exception e)
        {
            System.Diagnostics.Debug.WriteLine($"error running {info}: {e}");
            if (repository != null) repository.Error = info + ": " + e.Message;
        }

        return result;
    }

    /// <summary>
    /// Projects that build no package are published and a packable .csproj is packed; any other
    /// package-building project, such as a .proj file, is only built.
    /// </summary>
    string BuildAction =>
        !BuildsNugetPackage
            ? "publish"
            : IsCSharpProject &&
              IsPackable
                ? "pack"
                : "build";
}
