/*
 * Builds .NET projects from git repositories and publishes the NuGet packages they produce. Run
 * with project files or a directory, it finds the enclosing git repository and builds the projects
 * under its highest version tag. Run with a listen address, it starts a webhook server whose
 * handler queues repository IDs in UpdatedProjectIDs under UpdateLock and pulses the main loop.
 * Each cycle loads the repository list (cached in a JSON file), links feed packages to the
 * projects producing them, and visits repositories so that a package's producer comes before its
 * consumers. Along the way it raises outdated package references, commits and pushes them, builds,
 * tags new versions and pushes the resulting packages.
 */
using ACL.Net;
using ACL.Sys;
using ACL.UI.Web;
using LibGit2Sharp;
using LibGit2Sharp.Handlers;
using NuGet.Protocol.Core.Types;
using NuGet.Versioning;
using System.Diagnostics;
using System.Reflection;

using Repository = LibGit2Sharp.Repository;
using Tag = LibGit2Sharp.Tag;
using Version = System.Version;

namespace Bob
{
    public class Program
    {
        /// <summary>
        /// Guards UpdatedProjectIDs and is the monitor the webhook handler pulses to wake the run
        /// loop from its timed wait.
        /// </summary>
        private static readonly object UpdateLock = new object();
        /// <summary>
        /// Repository IDs reported by webhook requests since the last loop pass; being a set,
        /// repeated hooks for one repository collapse to one entry.
        /// </summary>
        private static HashSet<string> UpdatedProjectIDs = new HashSet<string>();
        /// <summary>
        /// Lets LinkPackagesAndProjects list packages with several matching projects on its first
        /// call only.
        /// </summary>
        private static bool ListMultipleProjectsForSamePackage = true;
        public static bool Verbose = false;
        public const string Sudo = "/usr/bin/sudo";

        /// <summary>
        /// Root under which each repository is cloned into its own subdirectory, named by
        /// GetRepoDirectoryName.
        /// </summary>
        private static string LocalRepositoryPath;
        /// <summary>
        /// Root for build outputs, laid out as repository directory, then version.
        /// </summary>
        private static string ReleasePath;

        /// <summary>
        /// Shape of a webhook JSON body; the field names are the JSON property names read by the
        /// deserializer.
        /// </summary>
        private class GitHookEvent
        {
            public int project_id;
            public string event_name;
        }

#pragma warning disable RS0030 // Do not use banned APIs
        /// <summary>
        /// Dispatches on named arguments: the diagnostic modes print and return, no listen address
        /// means a one-shot build of local project files, and a listen address starts the webhook
        /// server and then a single-repository build, the endless run loop or an idle greeting.
        /// </summary>
        static void Main(string[] args)
        {
            var arguments = new AppArguments(args);
            string listen = arguments["listen"];
            // Without a listen address the program is a one-shot command, so trace output goes to
            // the console; "debugtoconsole" forces this in listen mode too.
            if (arguments["debugtoconsole"] is not null || listen is null)
                Trace.Listeners.Add(new ConsoleTraceListener());

            Tools.SetExeDirectory(arguments["ExeDirectory"]);

            if (arguments["waitfordebugger"] != null)
            {
                Debug.WriteLine("waiting for debugger to attach");
                // Polls every 200 ms and blocks for as long as no debugger is attached.
                for (; !Debugger.IsAttached; Thread.Sleep(200))
                    ;
                Debug.WriteLine("debugger attached");
            }
            var informationalVersionAttribute = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            string assemblyVersion = informationalVersionAttribute?.InformationalVersion;


            Debug.WriteLine($"bob v{assemblyVersion}");

            if (arguments["listnugetpackages"] != null)
            {
                var packageCollection = PackageInfo.GetPackages(NugetRepo).ToArray();
                foreach (var package in packageCollection)
                    Debug.WriteLine(package);
                return;
            }

            // Names may be separated by commas or semicolons, so "A,B;C" queries three packages;
            // the program exits afterwards.
            var nugetVersion = arguments["NuGetVersion"];
            if (nugetVersion is not null)
            {
                foreach (string name in nugetVersion.Split(',', ';'))
                {
                    // Blocks synchronously on the asynchronous feed lookup.
                    string latestVersion = PackageInfo.GetLatestVersionFromNuget(name, NugetRepo).GetAwaiter().GetResult();
                    Debug.WriteLine($"{name} {latestVersion}");
                }
                return;
            }

            Verbose = arguments.Exists("Verbose");

            if (listen is null)
            {
                // Project files named as arguments take precedence; only when there are none is a
                // directory searched recursively.
                string[] projects = args.Where(ProjectInfo.IsProjectFile).Select(Path.GetFullPath).ToArray();
                if (projects.Length == 0)
                {
                    // Arguments of the form key=value are skipped; the first remaining one naming
                    // an existing directory is used, else the current directory.
                    string dir = args.Where(a => !a.Contains('=')).FirstOrDefault(Directory.Exists) ?? ".";
                    projects = Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Where(ProjectInfo.IsProjectFile).Select(Path.GetFullPath).ToArray();
                }
                if (projects.Length == 0)
                {
                    Debug.WriteLine("no project files given or found");
                }
                else
                {
                    foreach (string proj in projects)
                        Debug.WriteLine($"build {proj}");
                    BuildProjectFiles(projects);
                }
                return;
            }
            {
                Debug.WriteLine("initial get repositories");
                // Fills CachedRepositories, and the cache file if needed, before the webhook can
                // deliver any IDs.
                GetRepositories();
                Debug.WriteLine($"starting webhook on {listen}");
                // The handler may run while the loop below is working, so the two share state only
                // through UpdateLock.
                new WebServer(HandleRequest).Listen(listen);

                // In seconds; the default of 3600 makes the loop wait at most 3,600,000 ms between
                // cycles when no hook arrives.
                int waitTime = arguments.GetInt(3600, "WaitTime");

                // Both paths default to directories beside the application directory, "../temp"
                // and "../release".
                LocalRepositoryPath = Tools.GetAppRelativePath(arguments["LocalRepositoryPath"] ?? Path.Combine("..", "temp"), true);
                ReleasePath = Tools.GetAppRelativePath(arguments["ReleasePath"] ?? Path.Combine("..", "release"), true);

                // Builds the matching repositories once and exits; packages are not linked here
                // and built packages are not pushed, since pushing happens only in
                // CheckAndBuildRepoProjects.
                var buildRepositoryId = arguments["buildRepositoryId"];
                if (buildRepositoryId is not null)
                {
                    var repositories = RepositoryServer.GetRepositories(null, id => id == buildRepositoryId).ToArray();
                    foreach(var repo in repositories)
                        BuildRepoProjects(repo, GetProjectsForRepo(repo).ToArray());
                    return;
                }

                // Runs a cycle, then sleeps until a hook arrives or the wait time passes; the loop
                // breaks only when RunCycle returns false.
                if (arguments["run"] is not null)
                {
                    while (true)
                    {
                        try
                        {
                            if (!RunCycle())
                                break;
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine($"error in cycle: {ex}");
                            // A failed cycle pauses one minute before the wait below, so repeated
                            // failures do not run back to back.
                            Thread.Sleep(60_000);
                        }
                        lock (UpdateLock)
                        {
                            // When hooks arrived during the cycle the wait is skipped so they are
                            // handled at once; Monitor.Wait releases the lock meanwhile, letting
                            // HandleRequest add IDs and pulse.
                            if (!UpdatedProjectIDs.Any())
                                Monitor.Wait(UpdateLock, waitTime * 1000);
                            // Clearing Checked makes a repository eligible again in the
                            // remaining-apps step of RunCycle and makes GetRepositories save the
                            // cache; IDs without a cached match are dropped.
                            foreach (var repo in UpdatedProjectIDs.Select(id => CachedRepositories?.FirstOrDefault(r => r.ID == id)))
                                if (repo != null)
                                {
                                    repo.Checked = false;
                                    Debug.WriteLine($"touch {repo}");
                                }
                            UpdatedProjectIDs.Clear();
                        }
                    }
                }
                else if (args.FirstOrDefault(path => ProjectInfo.IsProjectFile(path) && File.Exists(path)) is null)
                {
                    Console.WriteLine("bob the builder greets you :)");
                }

                // Blocks Main until Enter is pressed.
                if (arguments["wait"] != null)
                {
                    Console.WriteLine("press enter to stop");
                    Console.ReadLine();
                }
            }
        }

        /// <summary>
        /// Walks up from the first project's directory until a git repository is found, e.g.
        /// /src/repo/lib/a.csproj checks /src/repo/lib, then /src/repo; all given projects are
        /// built from that one repository without a build user or log file.
        /// </summary>
        private static void BuildProjectFiles(string[] projectFiles)
        {
            string first = projectFiles.Select(Path.GetDirectoryName).First();

            string repoPath = first;
            // Stops at the path root, so a project outside any repository is reported and nothing
            // is built.
            while (!Repository.IsValid(repoPath))
            {
                if (Path.GetPathRoot(repoPath) == repoPath)
                {
                    Debug.WriteLine($"{first} is no valid git directory or a sub of it");
                    return;
                }
                repoPath = Path.GetDirectoryName(repoPath);
            }

            var localRepo = new Repository(repoPath);
            // The version is the highest tag parseable as a NuGet version, so tags 1.9.0 and
            // 1.10.0 give 1.10.0, whichever commit is checked out.
            var latestTag = GetLatestTag(localRepo);
            string version = latestTag.FriendlyName;

            Debug.WriteLine($"{repoPath} {version} {latestTag.Target}");

            var projects = projectFiles.Select(p => new ProjectInfo(p, null)).ToArray();
            string releaseDirBase = Path.Combine(repoPath, "release");
            // Removes earlier outputs so the release directory holds only this build.
            if (Directory.Exists(releaseDirBase))
                Directory.Delete(releaseDirBase, true);
            Directory.CreateDirectory(releaseDirBase);
            BuildProjectsForVersion(repoPath, version, releaseDirBase, null, projects, null);
        }

        /// <summary>
        /// An "id" request parameter is taken as a manual trigger; otherwise the body is read as a
        /// GitHookEvent, and an empty body queues nothing. The reply is always "ok", because any
        /// exception is only logged.
        /// </summary>
        private static void HandleRequest(HttpHandlerArgs args)
        {
            var req = args.Request;
            try
            {
                string id = req["id"];
                string eventName = "manual";
                if (id == null)
                {
                    string content = req.ContentText;
                    if (string.IsNullOrEmpty(content))
                        eventName = "unknown";
                    else
                    {
                        var hook = Newtonsoft.Json.JsonConvert.DeserializeObject<GitHookEvent>(content);
                        id = $"{hook.project_id}";
                        eventName = $"{hook.event_name}";
                    }
                }
                lock (UpdateLock)
                {
                    if (id != null)
                    {
                        UpdatedProjectIDs.Add(id);
                        // Wakes the run loop if it is waiting; if it is mid-cycle, the non-empty
                        // set makes it skip its next wait instead.
                        Monitor.Pulse(UpdateLock);
                    }
                }
                Debug.WriteLine($"githook #{id} {eventName}");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"hook error: {ex}");
            }
            args.Response = new HttpResponse("ok");
        }

        /// <summary>
        /// Wraps each repository file accepted by IsProject and drops projects whose format is
        /// flagged incompatible.
        /// </summary>
        private static IEnumerable<ProjectInfo> GetProjectsForRepo(RepositoryInfo repo) =>
            repo.Files
            .Where(ProjectInfo.IsProject)
            .Select(p => new ProjectInfo(p))
            .Where(p => !p.IncompatibleProjectFormat);

        /// <summary>
        /// The package list is read from the feed once per cycle, before any build, and every
        /// project and reference is linked to it. Package producers are handled first in dependency
        /// order, then repositories holding only applications. Returns true when the cycle
        /// completes.
        /// </summary>
        private static bool RunCycle()
        {
            Debug.WriteLine($"run cycle");

            var repositories = GetRepositories();
            ProjectInfo[] projects = repositories.SelectMany(GetProjectsForRepo).ToArray();
            PrepareEnvironment();

            var packages = PackageInfo.GetPackages(NugetRepo).ToArray();
            LinkPackagesAndProjects(packages, projects);
            
            foreach (var repo in WalkRepositoriesInDependencyOrder(projects))
            {
                var repoProjects = projects.Where(p => p.Repository == repo).ToArray();
                // Reference updates are committed and pushed before the build check, so a build
                // uses the updated checkout.
                UpdateRepoProjectRefs(repo, repoProjects);

                // Only package projects whose package is missing from the feed or not current are
                // built in this pass.
                var outdatedPackageProjects = repoProjects.Where(NeedsPackageBuild).ToArray();
                if (outdatedPackageProjects.Any())
                    CheckAndBuildRepoProjects(repo, outdatedPackageProjects);
            }

            // Projects that build no package are built only for repositories with IsTagged set
            // that have not been checked yet, such as new ones or ones touched by a hook.
            var remainingApps = projects.Where(p => !p.BuildsNugetPackage && p.Repository.IsTagged && !p.Repository.Checked).ToArray();
            foreach (var repoGroup in remainingApps.GroupBy(p => p.Repository))
            {
                var repoProjects = repoGroup.ToArray();
                UpdateRepoProjectRefs(repoGroup.Key, repoProjects);
                CheckAndBuildRepoProjects(repoGroup.Key, repoProjects);
            }
            
            // Every repository is marked checked, built or not, until the run loop clears the flag
            // for a hook.
            foreach (var repo in repositories)
                repo.Checked = true;
            Debug.WriteLine($"cycle completed");
            return true;
        }

        /// <summary>
        /// A package project never published to the feed has a null Package and so always needs a
        /// build.
        /// </summary>
        private static bool NeedsPackageBuild(ProjectInfo project) => project.BuildsNugetPackage && (project.Package == null || !project.Package.IsCurrent);

        private static void PrepareEnvironment()
        {
        }

        /// <summary>
        /// The first pass points each package at one matching C# project, preferring one marked
        /// ExplicitPackage. The second pass links every project and package reference to the feed
        /// package of the same name, or to null when the feed has none. ToDictionary throws if the
        /// feed lists one package name twice.
        /// </summary>
        private static void LinkPackagesAndProjects(PackageInfo[] packages, ProjectInfo[] projects)
        {
            foreach (var package in packages)
            {
                var matches = projects.Where(project => project.IsCSharpProject && project.PackageName == package.Name).ToArray();
                package.Project = matches.FirstOrDefault(p => p.ExplicitPackage) ?? matches.FirstOrDefault();
                if (matches.Length > 1 && ListMultipleProjectsForSamePackage)
                {
                    Debug.WriteLine($"{matches.Length} matching projects for package {package.Name}");
                    Debug.Indent();
                    foreach (var match in matches)
                        Debug.WriteLine($"{match}");
                    Debug.Unindent();
                }
            }
            // Once set, the listing of duplicate matches is never printed again in this process.
            ListMultipleProjectsForSamePackage = false;

            var packageByName = packages.ToDictionary(p => p.Name);

            PackageInfo findPackage(string name) => packageByName.TryGetValue(name, out var package) ? package : null;
            foreach (var project in projects)
            {
                project.Package = findPackage(project.PackageName);
                foreach (var reference in project.PackageReferences)
                {
                    reference.Package = findPackage(reference.Name);
                }
            }
        }

        /// <summary>
        /// Skips repositories with a recorded error and repositories with IsTagged unset whose
        /// version cannot be bumped. Otherwise it builds and pushes every .nupkg found under the
        /// release directory. A failure is stored in repo.Error, which then keeps the repository
        /// out of later builds; Checked is set only on this build path.
        /// </summary>
        private static void CheckAndBuildRepoProjects(RepositoryInfo repo, ProjectInfo[] projects)
        {
            if (repo.Error != null)
            {
                if (!repo.Checked)
                    Debug.WriteLine($"ignore {repo} for build because of pending error");
            }
            else if (!repo.IsTagged && !repo.CanBumpVersion) // not latest tag and can't bump a new one
            {
                if (!repo.Checked)
                    Debug.WriteLine($"{repo} can be tagged for release, ignoring for build");
            }
            else
            {
                try
                {
                    {
                        string dir = BuildRepoProjects(repo, projects);
                        if (dir != null)
                        {
                            var packages = Directory.GetFiles(dir, "*.nupkg", SearchOption.AllDirectories)
                            .Select(f => new FileInfo(f));

                            // Packages are pushed in the order their files were written.
                            foreach (var file in packages.OrderBy(f => f.LastWriteTime))
                            {
                                PackageInfo.Push(NugetRepo, file.FullName, true);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"error building {repo}: {ex}");
                    repo.Error = ex.Message;
                }
                repo.Checked = true;
            }
        }

        /// <summary>
        /// Checks out the repository and builds under the tag of its latest commit, or under a
        /// bumped patch version when none exists and bumping is allowed. Returns the release
        /// directory on success, and null when skipped or failed.
        /// </summary>
        private static string BuildRepoProjects(RepositoryInfo repo, ProjectInfo[] projects)
        {
            string dir = Checkout(repo);

            string version = repo.TagOfLatestCommit;
            bool newTag = false;
            if (version == null)
            {
                if (!repo.CanBumpVersion)
                {
                    if (Verbose)
                        Debug.WriteLine($"cannot bump version on {repo}, skip build");
                    return null;
                }
                version = IncreaseVersion(dir);
                newTag = true;
            }

            // For ID 42, Path "tools" and version 1.4.3 this is ReleasePath/42-tools/1.4.3.
            string releaseDir = Path.Combine(ReleasePath, GetRepoDirectoryName(repo), version);
            if (!Directory.Exists(releaseDir))
                Directory.CreateDirectory(releaseDir);
            else if (Directory.GetFiles(releaseDir).Length > 0)
            {
                if (Verbose)
                    Debug.WriteLine($"skip build for {releaseDir}");
                return null;
            }

            string user = CreateBuildUser(repo);
            try
            {
                // The log sits beside the version directories, is shared by all versions of the
                // repository and is replaced on every build.
                string logFile = Path.GetFullPath(Path.Combine(releaseDir, "..", "build.log"));
                if (File.Exists(logFile))
                    File.Delete(logFile);
                if (BuildProjectsForVersion(dir, version, releaseDir, user, projects, logFile))
                {
                    // A new tag is created and pushed only after a successful build, and the
                    // cached tag fields are updated to match it.
                    if (newTag)
                    {
                        CreateAndPushTag(dir, version);
                        repo.TagOfLatestCommit = version;
                        repo.LatestTag = version;
                    }
                    return releaseDir;
                }
            }
            catch (Exception ex)
            {
                // Build and tag exceptions both end here and fall through to the cleanup below.
                Debug.WriteLine($"error pushing new tag for {version} on {repo}: {ex.Message}");
            }

            Debug.WriteLine($"some projects failed to build for {repo}");
            Debug.WriteLine($"remove release dir {releaseDir}");
            // Removing the directory keeps a later attempt at the same version from being skipped
            // by the non-empty check.
            Directory.Delete(releaseDir, true);
            return null;
        }

        /// <summary>
        /// If any .proj files are among the projects, only those are built; otherwise all are. Each
        /// project is built once per runtime identifier, and a null identifier builds straight into
        /// releaseDir. The &amp;= lets every build run after a failure while still returning false.
        /// </summary>
        private static bool BuildProjectsForVersion(string dir, string version, string releaseDir, string user, ProjectInfo[] projects, string logFile)
        {
            bool success = true;
            var dotnetProjectFiles = projects.Where(p => Path.GetExtension(p.FilePath).Equals(".proj", StringComparison.InvariantCultureIgnoreCase)).ToArray();
            var buildProjects = dotnetProjectFiles.Any() ? dotnetProjectFiles : projects;
            foreach (var project in buildProjects)
                foreach (var runTimeID in project.RuntimeIdentifiers)
                {
                    string runtimeReleaseDir = runTimeID is not null ? Path.Combine(releaseDir, runTimeID) : releaseDir;
                    success &= project.Build(dir, user, runtimeReleaseDir, version, runtimeIdentifier: runTimeID, logFile: logFile);
                }
            return success;
        }

        private static string CreateBuildUser(RepositoryInfo repository) => null;
        /// <summary>
        /// Uses the part of FullPath before the first "/", so "group/app" gives "bob-group".
        /// </summary>
        private static string GetRepoBuildUser(RepositoryInfo repo) => $"bob-{repo.FullPath.Split("/").FirstOrDefault() ?? "thebuilder"}";

        /// <summary>
        /// Update all project references to be up to date with local packages.
        /// </summary>
        /// <returns><see langword="true"/> if any references changed, otherwise <see langword="false"/></returns>
        private static bool UpdateRepoProjectRefs(RepositoryInfo repo, ProjectInfo[] projects)
        {
            // UpdateDependencies changes reference versions, and ToArray makes it run for every
            // project, where Any alone would stop at the first change.
            var changedProjects = projects.Where(UpdateDependencies).ToArray();
            if (!changedProjects.Any())
                return false;
            string dir = Checkout(repo);
            // All projects of the repository are written, but only modified project files are
            // committed.
            WriteProjectChangesToDisk(dir, projects);
            CommitAndPushChangedProjects(dir);
            return true;
        }

        /// <summary>
        /// Clone or update repository to <see cref="LocalRepositoryPath"/>.
        /// </summary>
        /// <returns>local path clone</returns>
        private static string Checkout(RepositoryInfo repository)
        {
            // A first call clones the configured branch; later calls hard-reset the clone and pull
            // with fast-forward only, fetching all tags, so a diverged branch or a conflict raises
            // an exception.
            string branch = repository.Branch;
            string checkoutPath = Path.Combine(LocalRepositoryPath, GetRepoDirectoryName(repository));
            if (!Directory.Exists(checkoutPath))
            {
                Debug.WriteLine($"checkout {repository} to {checkoutPath}");
                Repository.Clone(repository.Url, checkoutPath, new CloneOptions()
                {
                    BranchName = branch,
                    Checkout = true,
                    OnCheckoutProgress = (path, steps, totalSteps) => { if (Verbose) Debug.WriteLine($"checkout {Path.Combine(checkoutPath, path)} {steps}/{totalSteps}"); },
                    FetchOptions = { CredentialsProvider = GetDefaultCredentialsProvider() }
                });
            }
            else
            {
                Debug.WriteLine($"pull {repository} to {checkoutPath}");
                using var localRepository = new Repository(checkoutPath);
                // Discards leftovers, such as project edits from a failed commit, so the pull can
                // fast-forward.
                ResetRepository(localRepository);
                Commands.Pull(localRepository,
                    GetDefaultSignature(),
                        new PullOptions
                        {
                            FetchOptions = new FetchOptions
                            {
                                CredentialsProvider = GetDefaultCredentialsProvider(),
                                OnTransferProgress = (progress) => { if (Verbose) Debug.WriteLine($"transfer {checkoutPath} {progress.ReceivedObjects}/{progress.TotalObjects}"); return true; },
                                TagFetchMode = TagFetchMode.All,
                            },
                            MergeOptions = new MergeOptions
                            {
                                FastForwardStrategy = FastForwardStrategy.FastForwardOnly,
                                FailOnConflict = true
                            }
                        });
            }
            return checkoutPath;
        }

        private static bool RunWithResult(string cmd, params string[] args)
        {
            var runner = new ProcessRunner(cmd, args);
            runner.Run();
            // Reports success only for a zero exit code.
            return runner.ExitCode == 0;
        }

        /// <summary>
        /// The ID prefix keeps repositories with the same Path in separate directories.
        /// </summary>
        private static string GetRepoDirectoryName(RepositoryInfo repository) => repository.ID + "-" + repository.Path;

        private static SourceRepository _NugetRepo;
        /// <summary>
        /// Created on first use from the executable's directory and reused afterwards.
        /// </summary>
        private static SourceRepository NugetRepo => _NugetRepo ?? (_NugetRepo = PackageInfo.GetNugetRepo(Tools.ExeDirectory));

        /// <summary>
        /// Null until the first GetRepositories call; the run loop also reads it to find
        /// repositories named by hooks.
        /// </summary>
        private static RepositoryInfo[] CachedRepositories;

        /// <summary>
        /// Fetch all repositories
        /// </summary>
        private static RepositoryInfo[] GetRepositories()
        {
            // The cache file is saved after a first fetch from the server, a change in the
            // repository count, or when any repository is unchecked.
            bool store = false; // anything changed?
            string cacheFile = Path.Combine(Tools.GetAppRelativePath(Path.Combine("..", "data"), true), "repositories.json");
            if (CachedRepositories is null)
            {
                // The first call in a process loads the file if it exists, else asks the server.
                if (!File.Exists(cacheFile))
                {
                    CachedRepositories = RepositoryServer.GetRepositories().ToArray();
                    store = true;
                }
                else
                {
                    Debug.WriteLine($"load cached repo info from {cacheFile}");
                    CachedRepositories = JsonHelper.LoadArray<RepositoryInfo>(cacheFile);
                    foreach (var repo in CachedRepositories)
                        repo.LinkFiles();
                }
            }

            if (!store)
            {
                int oldCount = CachedRepositories.Length;
                // Later calls refresh the list by handing the current entries to the server; e.g.
                // 10 cached and 11 returned triggers a save.
                CachedRepositories = RepositoryServer.GetRepositories(CachedRepositories).ToArray();
                store = (oldCount != CachedRepositories.Length) || CachedRepositories.Any(r => !r.Checked);
            }

            if (store)
            {
                foreach (var repo in CachedRepositories)
                    _ = repo.Files;

                JsonHelper.Save(CachedRepositories, cacheFile);
                Debug.WriteLine($"wrote repo info to {cacheFile}");
            }
            return CachedRepositories;
        }

        private static void WriteProjectChangesToDisk(string baseDir, IEnumerable<ProjectInfo> projects)
        {
            foreach (var project in projects)
            {
                project.Write(baseDir);
                Debug.WriteLine($"modifying {project}");
            }
        }

        /// <summary>
        /// Stages only modified project files, commits them with the default signature as author
        /// and committer, and pushes the current branch to the first remote. Returns false when the
        /// tree is clean or no project file changed. On an error the working tree is hard-reset and
        /// the exception rethrown.
        /// </summary>
        private static bool CommitAndPushChangedProjects(string gitPath, string commitMessage = null)
        {
            if (commitMessage == null)
                commitMessage = "autoupdate";
            using (var localRepo = new Repository(gitPath))
            {
                var status = localRepo.RetrieveStatus();
                if (!status.IsDirty)
                {
                    Debug.WriteLine($"nothing to do on {gitPath}");
                    return false;
                }

                try
                {
                    // Only files listed as modified are considered, so untracked project files are
                    // not committed.
                    var changedFiles = status.Modified.Select(mods => mods.FilePath).ToArray();
                    var changedProjFiles = changedFiles.Where(ProjectInfo.IsProjectFile).ToArray();
                    if (changedProjFiles.Length == 0)
                    {
                        Debug.WriteLine($"no project file to commit in {gitPath}");
                        return false;
                    }
                    foreach (var projFile in changedProjFiles)
                    {
                        Debug.WriteLine($"staging {gitPath} {projFile}");
                        Commands.Stage(localRepo, projFile);
                    }
                    var signature = GetDefaultSignature();
                    var commit = localRepo.Commit(commitMessage, signature, signature);

                    var remote = localRepo.Network.Remotes.FirstOrDefault();
                    var branch = localRepo.Head.CanonicalName;

                    Debug.WriteLine($"push to {remote.Url}");
                    localRepo.Network.Push(remote,
                        branch,
                        new PushOptions { CredentialsProvider = (_url, _user, _cred) => GetDefaultCredential() });

                    return true;
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"error committing project changes for {localRepo}, resetting local: {ex}");
                    ResetRepository(localRepo);
                    throw;
                }
            }
        }

        /// <summary>
        /// Resets to HEAD, discarding uncommitted changes in index and working tree.
        /// </summary>
        private static void ResetRepository(Repository repo) => repo.Reset(ResetMode.Hard);

        /// <summary>
        /// Tags that are not NuGet versions are ignored and the rest are ordered semantically; the
        /// result is null when no tag qualifies.
        /// </summary>
        private static Tag GetLatestTag(Repository localRepository) => localRepository.Tags.Where(t => NuGetVersion.TryParse(t.FriendlyName, out _)).OrderByDescending(VersionFromTag).FirstOrDefault();

        private static NuGetVersion VersionFromTag(Tag item) => new NuGetVersion(item.FriendlyName);

        /// <summary>
        /// Compares each reference's version with the version of its linked feed package and raises
        /// it only when AutoUpdate is set. Returns true if any reference changed. An exception for
        /// one reference is recorded in the repository's Error, which blocks later builds, and the
        /// loop goes on with the next reference.
        /// </summary>
        private static bool UpdateDependencies(ProjectInfo project)
        {
            bool changed = false;
            foreach (var reference in project.PackageReferences)
            {
                try
                {
                    var package = reference.Package;
                    if (package == null)
                    {
                        if (Verbose)
                            Debug.WriteLine($"{project}: no package for {reference}");
                    }
                    else
                    {
                        // E.g. a reference at 1.2.0 with the package at 1.3.0 becomes "1.3.0" when
                        // auto-updated; one at 1.4.0 is only reported as newer.
                        var okVersion = new NuGetVersion(reference.Version);
                        var latestVersion = new NuGetVersion(package.Version);

                        if (latestVersion == okVersion)
                        {
                            if (Verbose)
                                Debug.WriteLine($"{project}: ok {reference}");
                        }
                        else if (latestVersion > okVersion)
                        {
                            if (reference.AutoUpdate)
                            {
                                Debug.WriteLine($"{project}: autoupdate {reference} to {latestVersion}");
                                reference.Version = latestVersion.ToString();
                                changed = true;
                            }
                            else if (Verbose)
                                Debug.WriteLine($"{project}: update possible for {reference} to {latestVersion}");
                        }
                        else if (latestVersion < okVersion)
                        {
                            Debug.WriteLine($"{project}: {reference} newer than latest package {latestVersion}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    string error = $"{project}: error checking {reference}: {ex}";
                    Debug.WriteLine(error);
                    project.Repository.Error = error;
                }
            }
            return changed;
        }

        /// <summary>
        /// A configured password, else a token, is paired with the configured user; only when
        /// neither is set are the credentials for GitLabUrl read from the "git" secret store.
        /// </summary>
        private static UsernamePasswordCredentials GetDefaultCredential()
        {
            var cred = Credentials.Instance;
            if (cred.GitLabPassword is not null || cred.GitLabToken is not null)
                return new UsernamePasswordCredentials
                {
                    Username = cred.GitLabUser,
                    Password = cred.GitLabPassword ?? cred.GitLabToken
                };

            var result = new Microsoft.Alm.Authentication.BasicAuthentication(new Microsoft.Alm.Authentication.SecretStore("git")).GetCredentials(new Microsoft.Alm.Authentication.TargetUri(cred.GitLabUrl));
            return new UsernamePasswordCredentials
            {
                Username = result.Username,
                Password = result.Password
            };
        }
        
        /// <summary>
        /// Raises the third component of the latest tag: 2.3.7 gives "2.3.8", and a two-part tag
        /// 2.3 has Build -1 and gives "2.3.0".
        /// </summary>
        private static string IncreaseVersion(string path)
        {
            using var localRepository = new Repository(path);
            var latestTag = GetLatestTag(localRepository);
            var v = new Version(latestTag.FriendlyName);
            return $"{v.Major}.{v.Minor}.{v.Build + 1}";
        }

        /// <summary>
        /// Creates an annotated tag on the current commit and pushes it to the first remote; on
        /// failure the clone is hard-reset and the exception rethrown to BuildRepoProjects.
        /// </summary>
        private static void CreateAndPushTag(string path, string tag)
        {
            using var localRepository = new Repository(path);
            try
            {
                var newTag = localRepository.Tags.Add(tag, localRepository.Head.Tip, GetDefaultSignature(), "bob version bump");

                var remote = localRepository.Network.Remotes.FirstOrDefault();
                Debug.WriteLine($"tag {tag} to {remote.Url}");
                localRepository.Network.Push(remote,
                    newTag.CanonicalName,
                    new PushOptions { CredentialsProvider = GetDefaultCredentialsProvider() });
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"error pushing tag {tag} for {localRepository}, resetting local: {ex}");
                ResetRepository(localRepository);
                throw;
            }
        }

        /// <summary>
        /// The handler ignores the requested URL and user and always returns the default
        /// credential.
        /// </summary>
        private static CredentialsHandler GetDefaultCredentialsProvider() => (_url, _user, _cred) => GetDefaultCredential();

        /// <summary>
        /// Each call stamps the signature with the current time.
        /// </summary>
        private static Signature GetDefaultSignature() => new Signature(Credentials.Instance.AuthorName, Credentials.Instance.AuthorEmail, DateTimeOffset.Now);

        /// <summary>
        /// Sets each repository's Parents to the other repositories producing packages that its
        /// projects reference. It then yields, one at a time, the first unvisited repository whose
        /// parents have all been yielded. Repositories in a reference cycle are never yielded, and
        /// neither is anything depending on them.
        /// </summary>
        private static IEnumerable<RepositoryInfo> WalkRepositoriesInDependencyOrder(ProjectInfo[] projects)
        {
            IEnumerable<RepositoryInfo> repositories = projects.Select(p => p.Repository).Distinct();
            foreach (RepositoryInfo repository in repositories)
            {
                repository.Parents = projects
                    .Where(p => p.Repository == repository)
                    .SelectMany(p => p.PackageReferences)
                    .Select(pr => pr.Package?.Project?.Repository)
                    .Where(r => r != null && r != repository)
                    .Distinct().ToArray();
            }

            var visited = new HashSet<RepositoryInfo>();
            while (true)
            {
                // E.g. with A having no parents and B having parent A, A is yielded first and then
                // B.
                RepositoryInfo next = repositories.FirstOrDefault(r => !visited.Contains(r) && r.Parents.All(visited.Contains));
                if (next == null)
                    break;
                visited.Add(next);
                yield return next;
            }
        }
    }
}
#pragma warning restore RS0030 // Do not use banned APIs
