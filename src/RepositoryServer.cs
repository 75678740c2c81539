/*
 * Reads project and file data from a GitLab server through GitLabApiClient, blocking on each
 * asynchronous call. GetRepositories lazily yields one RepositoryInfo per qualifying project. It
 * reuses a cached entry when its latest commit and that commit's tag are unchanged. Otherwise it
 * brings the configured webhook into the wanted state and works out whether the untagged commits
 * all come from the configured author. GetFiles lists a branch's tree and downloads each path the
 * predicate accepts; RepositoryInfo.Files uses it as its loader.
 */
using System.Diagnostics;
using GitLabApiClient;
using GitLabApiClient.Models.Commits.Requests;
using GitLabApiClient.Models.Commits.Responses;
using GitLabApiClient.Models.Files.Responses;
using GitLabApiClient.Models.Projects.Responses;
using GitLabApiClient.Models.Tags.Requests;
using GitLabApiClient.Models.Trees.Requests;
using GitLabApiClient.Models.Webhooks.Requests;
using GitLabApiClient.Models.Webhooks.Responses;
using Commit = GitLabApiClient.Models.Commits.Responses.Commit;
using ProjectQueryOptions = GitLabApiClient.Models.Projects.Requests.ProjectQueryOptions;
using Project = GitLabApiClient.Models.Projects.Responses.Project;

namespace Bob;

class RepositoryServer
{
    public static IEnumerable<RepositoryInfo> GetRepositories(RepositoryInfo[] cachedRepositories = null,
        Predicate<string> condition = null)
    {
        var client = GetClient();
        var start = DateTime.UtcNow;
        var repositories = client.Projects.GetAsync(options =>
        {
        }).Result;
        foreach (var repository in repositories)
        {
            var parts = repository.NameWithNamespace.Split(" / ");
            // Skips a project when any segment of its namespaced name starts with an underscore,
            // e.g. Group / _tools / App.
            if (parts.Any(p => p.StartsWith('_'))) continue;

            if (repository.Archived) continue;

            var id = repository.Id.ToString();
            // condition receives the numeric project id as text, letting callers restrict the scan
            // to chosen repositories.
            if (condition != null && !condition(id)) continue;

            if (Program.Verbose)
            {
                Debug.WriteLine($"query repository {repository}");
            }

            var commits = client.Commits.GetAsync(repository.Id, options =>
            {
                options.RefName = repository.DefaultBranch;
            }).Result;
            var commit = commits.FirstOrDefault();

            // Tags come most recently updated first, so tag is the newest-updated tag, which need
            // not sit on the branch's latest commit.
            var tags = client.Tags.GetAsync(repository.Id, options =>
            {
                options.OrderBy = TagOrder.Updated;
                options.Sort = TagSort.Desc;
            }).Result;
            var tag = tags.FirstOrDefault();

            var commitTagged = tag != null && tag.Commit.Id == commit.Id;
            var lastCommitTagName = commitTagged ? tag.Name : null;

            var cached = cachedRepositories?.FirstOrDefault(r => r.ID == id);
            if (cached != null)
            {
                // A cached entry is reused only when both the latest commit and the tag on it
                // match, so files already loaded into it are kept; any difference builds a fresh
                // entry without them.
                if (cached.LatestCommit == commit?.Id && cached.TagOfLatestCommit == lastCommitTagName)
                {
                    if (Program.Verbose)
                    {
                        Debug.WriteLine($"cached repository {cached}");
                    }

                    yield return cached;
                    continue;
                }
            }

            // Runs only for projects that are not served from the cache.
            EnsureHookOnRepository(client, repository);

            // the commits since the latest tag are not tagged, were they all made by the configured author
            var canBumpVersion = false;
            // Left false when there is no tag or the latest commit is itself tagged.
            if (tag != null && !commitTagged)
            {
                // Collects every commit from the latest one back through all parents until the
                // tagged commit, which is excluded.
                var allCommitsTilTag = WalkCommitsUntil(commits, commit, tag.Commit.Id).ToArray();

                canBumpVersion = allCommitsTilTag.All(c => c.AuthorName == Credentials.Instance.AuthorName);
            }

            var repoInfo = new RepositoryInfo
            {
                ID = id,
                Url = repository.HttpUrlToRepo,
                Branch = repository.DefaultBranch,
                Name = repository.Name,
                Path = repository.Path,
                FullName = repository.NameWithNamespace,
                FullPath = repository.PathWithNamespace,
                LatestCommit = commit?.Id,
                LatestTag = tag?.Name,
                TagOfLatestCommit = lastCommitTagName,
                CanBumpVersion = canBumpVersion
            };
            Debug.WriteLine($"changed repository {repoInfo}");
            yield return repoInfo;
        }

        var elapsed = DateTime.UtcNow - start;
        Debug.WriteLine($"repository info loaded in {elapsed.TotalSeconds}s");
    }

    static GitLabClient GetClient()
    {
        var credentials = Credentials.Instance;
        return new GitLabClient(credentials.GitLabUrl, credentials.GitLabToken);
    }

    private static void EnsureHookOnRepository(GitLabClient client, Project repository)
    {
        var rid = repository.Id;
        var repositoryLabel = repository.Id + " " + repository.PathWithNamespace + " " + repository.NameWithNamespace;
        var url = Credentials.Instance.WebHookURL;
        var active = Credentials.Instance.WebHookActive;
        // Does nothing when no webhook URL is configured.
        if (url != null)
        {
            var hooks = client.Webhooks.GetAsync(rid).Result;
            var hook = hooks.FirstOrDefault(h => h.Url == url);
            // Returns when the hook's presence already matches WebHookActive; past this point,
            // active with no hook means create and inactive with a hook means delete.
            if ((hook != null) == active) return;

            if (hooks.Count() > 0)
            {
                Debug.WriteLine($"current hooks for {repositoryLabel} [{hooks.Count()}]");
                foreach (var i in hooks) Debug.WriteLine(i.Url);

            }

            if (active)
            {
                Debug.WriteLine("create webhook for " + repositoryLabel);
                // The new hook fires on branch pushes and tag pushes.
                client.Webhooks.CreateAsync(rid, new CreateWebhookRequest(url)
                {
                    PushEvents = true,
                    TagPushEvents = true
                }).GetAwaiter().GetResult();
            }
            else
            {
                Debug.WriteLine($"delete webhook {hook.Id} for {repositoryLabel}");
                client.Webhooks.DeleteAsync(rid, hook.Id).GetAwaiter().GetResult();
            }
        }
    }

    static IEnumerable<Commit> WalkCommitsUntil(IList<Commit> commits, Commit commit, string id)
    {
        // Depth-first walk: each parent of a merge commit is followed, so a commit reachable along
        // two paths may be yielded twice, which does not change the All check in GetRepositories.
        // Parents are looked up only in the commit list fetched for the branch.
        if (commit.Id == id) yield break;

        yield return commit;

        foreach (var parent in commit.ParentIds.Select(pid => commits.First(c => c.Id == pid)))
        foreach (var next in WalkCommitsUntil(commits, parent, id))
            yield return next;
    }

    public static IEnumerable<RepositoryFile> GetFiles(string repoID, string branch, Predicate<string> condition)
    {
        var client = GetClient();
        // Lists the whole branch tree recursively in one request.
        var list = client.Trees.GetAsync(repoID, options =>
        {
            options.Recursive = true;
            options.Reference = branch;
        }).Result;
        foreach (var entry in list.Where(e => condition(e.Path)))
        {
            if (Program.Verbose)
            {
                Debug.WriteLine($"{entry.Name} {entry.Path} {entry.Type}");
            }

            // One file request per matching entry, issued only when the caller enumerates that
            // far.
            var file = client.Files.GetAsync(repoID, entry.Path, branch).Result;
            yield return new RepositoryFile
            {
                Path = entry.Path,
                Content = file.ContentDecoded
            };
        }
    }
}
