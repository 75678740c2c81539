// Stand-in for the GitLabApiClient package (not served by NuGet): a client of GitLab's REST API v4 with only the calls bob makes.
using System.Text;
using GitLabApiClient.Models.Commits.Requests;
using GitLabApiClient.Models.Commits.Responses;
using GitLabApiClient.Models.Files.Responses;
using GitLabApiClient.Models.Projects.Requests;
using GitLabApiClient.Models.Projects.Responses;
using GitLabApiClient.Models.Tags.Requests;
using GitLabApiClient.Models.Tags.Responses;
using GitLabApiClient.Models.Trees.Requests;
using GitLabApiClient.Models.Trees.Responses;
using GitLabApiClient.Models.Webhooks.Requests;
using GitLabApiClient.Models.Webhooks.Responses;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using File = GitLabApiClient.Models.Files.Responses.File;

namespace GitLabApiClient;

/// <summary>A project given by its id or its path with namespace.</summary>
public readonly struct ProjectId
{
    readonly string Id;

    ProjectId(string id) => Id = id;

    public static implicit operator ProjectId(int id) => new(id.ToString());
    public static implicit operator ProjectId(string id) => new(Uri.EscapeDataString(id));

    public override string ToString() => $"projects/{Id}";
}

public class GitLabHttpFacade
{
    static readonly JsonSerializerSettings Settings = new() { ContractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() } };

    readonly HttpClient Client;

    public GitLabHttpFacade(string hostUrl, string token)
    {
        Client = new HttpClient { BaseAddress = new Uri(hostUrl.TrimEnd('/') + "/api/v4/") };
        Client.DefaultRequestHeaders.Add("PRIVATE-TOKEN", token);
    }

    async Task<HttpResponseMessage> Send(HttpMethod method, string url, object body = null)
    {
        var request = new HttpRequestMessage(method, url);
        if (body != null)
            request.Content = new StringContent(JsonConvert.SerializeObject(body, Settings), Encoding.UTF8, "application/json");
        return (await Client.SendAsync(request)).EnsureSuccessStatusCode();
    }

    static async Task<T> Read<T>(HttpResponseMessage response) => JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync(), Settings);

    public async Task<T> Get<T>(string url) => await Read<T>(await Send(HttpMethod.Get, url));

    public async Task<IList<T>> GetPagedList<T>(string url)
    {
        var list = new List<T>();
        for (string page = "1"; !string.IsNullOrEmpty(page);)
        {
            var response = await Send(HttpMethod.Get, url + (url.Contains('?') ? "&" : "?") + $"per_page=100&page={page}");
            list.AddRange(await Read<List<T>>(response));
            page = response.Headers.TryGetValues("X-Next-Page", out var next) ? next.FirstOrDefault() : null;
        }
        return list;
    }

    public async Task<T> Post<T>(string url, object body) => await Read<T>(await Send(HttpMethod.Post, url, body));

    public Task Delete(string url) => Send(HttpMethod.Delete, url);
}

public class GitLabClient
{
    public readonly ProjectsClient Projects;
    public readonly CommitsClient Commits;
    public readonly TagClient Tags;
    public readonly WebhookClient Webhooks;
    public readonly TreesClient Trees;
    public readonly FilesClient Files;

    public GitLabClient(string hostUrl, string authenticationToken = "")
    {
        var http = new GitLabHttpFacade(hostUrl, authenticationToken);
        Projects = new(http);
        Commits = new(http);
        Tags = new(http);
        Webhooks = new(http);
        Trees = new(http);
        Files = new(http);
    }
}

static class Query
{
    public static string Of(params (string Key, object Value)[] parameters) =>
        "?" + string.Join('&', parameters.Where(p => p.Value != null)
            .Select(p => $"{p.Key}={Uri.EscapeDataString(p.Value switch { bool b => b ? "true" : "false", Enum e => e.ToString().ToLowerInvariant(), var v => v.ToString() })}"));
}

public class ProjectsClient(GitLabHttpFacade http)
{
    public Task<IList<Project>> GetAsync(Action<ProjectQueryOptions> options = null)
    {
        // The callback fills a new ProjectQueryOptions that is then dropped, so no filter or
        // ordering reaches the request and every visible project is fetched, unlike the library,
        // which turns these options into query parameters.
        options?.Invoke(new ProjectQueryOptions());
        return http.GetPagedList<Project>("projects");
    }
}

public class CommitsClient(GitLabHttpFacade http)
{
    public Task<IList<Commit>> GetAsync(ProjectId projectId, Action<CommitQueryOptions> options = null)
    {
        var o = new CommitQueryOptions();
        options?.Invoke(o);
        return http.GetPagedList<Commit>($"{projectId}/repository/commits" + Query.Of(("ref_name", o.RefName)));
    }
}

public class TagClient(GitLabHttpFacade http)
{
    public Task<IList<Tag>> GetAsync(ProjectId projectId, Action<TagQueryOptions> options = null)
    {
        var o = new TagQueryOptions();
        options?.Invoke(o);
        return http.GetPagedList<Tag>($"{projectId}/repository/tags" + Query.Of(("order_by", o.OrderBy), ("sort", o.Sort)));
    }
}

public class WebhookClient(GitLabHttpFacade http)
{
    public Task<IList<Webhook>> GetAsync(ProjectId projectId) => http.GetPagedList<Webhook>($"{projectId}/hooks");

    public Task<Webhook> CreateAsync(ProjectId projectId, CreateWebhookRequest request) => http.Post<Webhook>($"{projectId}/hooks", request);

    public Task DeleteAsync(ProjectId projectId, int hookId) => http.Delete($"{projectId}/hooks/{hookId}");
}

public class TreesClient(GitLabHttpFacade http)
{
    public Task<IList<Tree>> GetAsync(ProjectId projectId, Action<TreeQueryOptions> options = null)
    {
        var o = new TreeQueryOptions();
        options?.Invoke(o);
        return http.GetPagedList<Tree>($"{projectId}/repository/tree" + Query.Of(("recursive", o.Recursive), ("ref", o.Reference)));
    }
}

public class FilesClient(GitLabHttpFacade http)
{
    public Task<File> GetAsync(ProjectId projectId, string filePath, string reference = "master") =>
        http.Get<File>($"{projectId}/repository/files/{Uri.EscapeDataString(filePath)}?ref={Uri.EscapeDataString(reference)}");
}
