/*
 * Wraps NuGet client calls for a single feed: locating it from a project's nuget.config, listing
 * its packages, reading the highest version of a package id, and pushing a .nupkg. A PackageInfo
 * pairs a name with a version string and may link to a ProjectInfo, so IsCurrent can compare
 * against that repository's latest-commit tag. PushAsync reads the pushed file's identity and can
 * poll GetLatestVersionFromNuget until the feed reports that version. The synchronous members
 * block on the async calls.
 */
using NuGet.Common;
using NuGet.Configuration;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Repository = NuGet.Protocol.Core.Types.Repository;
using NuGet.Packaging;
using NuGet.Versioning;

namespace Bob;

public class PackageInfo
{
    public static IEnumerable<PackageInfo> GetPackages(SourceRepository repo)
    {
        // Blocks on the search via Result, and each hit becomes a PackageInfo with no Project set.
        return ListPackages(repo).Result.Select(p => new PackageInfo { Name = p.Identity.Id, Version = p.Identity.Version.ToString() });
    }

    public ProjectInfo Project;
    public string Name;
    public string Version;
    /// <summary>
    /// This is plain string equality, so "1.2.0" and a tag "v1.2.0" differ. It is false when
    /// Project or its Repository is null, unless Version is null too.
    /// </summary>
    public bool IsCurrent => Version == Project?.Repository?.TagOfLatestCommit;

    public override string ToString()
    {
        return Name + " " + Version;
    }

    private static async Task<IEnumerable<IPackageSearchMetadata>> ListPackages(
          SourceRepository repository)
    {
        var logger = NullLogger.Instance;
        var cancellationToken = CancellationToken.None;

        var filter = new SearchFilter(includePrerelease: true);
        var resource = await repository.GetResourceAsync<PackageSearchResource>();
        // A null search term with take set to int.MaxValue requests every package in one page,
        // prereleases included.
        return await resource.SearchAsync(searchTerm: null, filter, skip: 0, take: int.MaxValue, logger, cancellationToken);
    }

    /// <summary>
    /// get the most recent version of this nuget from nuget
    /// </summary>
    public static async Task<string> GetLatestVersionFromNuget(
        string packageId, SourceRepository repo)
    {
        var logger = NullLogger.Instance;
        var cancellationToken = CancellationToken.None;

        // The HTTP cache is bypassed, so each call queries the feed afresh.
        SourceCacheContext cache = new SourceCacheContext
        {
            DirectDownload = true,
            NoCache = true
        };

        FindPackageByIdResource resource = await repo.GetResourceAsync<FindPackageByIdResource>();
        IEnumerable<NuGetVersion> versions = await resource.GetAllVersionsAsync(
            packageId,
            cache,
            logger,
            cancellationToken);

        // NuGetVersion orders semantically, so 1.10.0 beats 1.9.0. An id with no versions gives
        // null.
        return versions.Max()?.ToString();
    }

    public static SourceRepository GetNugetRepo(string projectDir)
    {
        var settings = Settings.LoadDefaultSettings(projectDir);

        // Takes the first enabled source in the loaded settings that has credentials set. Sources
        // without credentials are ignored.
        var nugetSource = SettingsUtility.GetEnabledSources(settings).FirstOrDefault(s => s.Credentials != null);
        if (nugetSource == null)
        {
            throw new Exception("no nuget.config for " + projectDir + " found");
        }
        return Repository.Factory.GetCoreV3(nugetSource);
    }

    public static void Push(SourceRepository nugetRepo, string nupkgPath, bool checkVersion) => PushAsync(nugetRepo, nupkgPath, checkVersion).GetAwaiter().GetResult();

    public static async Task PushAsync(
      SourceRepository repository,
      string nupkgPath,
      bool checkVersion)
    {
        Debug.WriteLine("push " + nupkgPath);

        var logger = NullLogger.Instance;
        var cancellationToken = CancellationToken.None;

        var resource = await repository.GetResourceAsync<PackageUpdateResource>();
        // With skipDuplicate, pushing an existing version does not raise an error. The timeout is
        // 300 seconds.
        await resource.Push(
            packagePaths: new[] { nupkgPath },
            symbolSource: null,
            timeoutInSecond: 300,
            disableBuffering: false,
            getApiKey: _ => null,
            getSymbolApiKey: _ => null,
            noServiceEndpoint: false,
            skipDuplicate: true,
            symbolPackageUpdateResource: null,
            log: logger);

        // wait for package to be indexed
        if (checkVersion)
        {
            var info = LoadBasePackageInfoFromFile(nupkgPath);

            // Polls every 3 seconds until the feed's highest version string equals the package's.
            // For example, pushing 2.0.1 while the feed shows 2.0.0 repeats the check until 2.0.1
            // appears.
            while (true)
            {
                var latestVersion = await GetLatestVersionFromNuget(info.Name, repository);
                if (latestVersion == info.Version)
                {
                    break;
                }
                Debug.WriteLine($"wait for {info} to appear on nuget [{latestVersion}]");
                await Task.Delay(3000);
            }
        }
    }

    private static PackageInfo LoadBasePackageInfoFromFile(string packageFile)
    {
        // Reads the id and version from the .nuspec inside the package file.
        using var packageReader = new PackageArchiveReader(packageFile);
        var nuspec = packageReader.GetNuspecReaderAsync(CancellationToken.None).GetAwaiter().GetResult();
        var identity = nuspec.GetIdentity();

        return new PackageInfo { Name = identity.Id, Version = identity.Version.ToString() };
    }
}
