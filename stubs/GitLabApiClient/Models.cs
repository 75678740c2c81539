// Stand-in for the GitLabApiClient package (not served by NuGet): the request and response models that bob uses, read from GitLab's snake_case JSON.
using System.Text;

namespace GitLabApiClient.Models.Projects.Requests
{
    public class ProjectQueryOptions
    {
    }
}

namespace GitLabApiClient.Models.Projects.Responses
{
    public class Project
    {
        public int Id;
        public string Name;
        public string Path;
        public string NameWithNamespace;
        public string PathWithNamespace;
        public string DefaultBranch;
        public string HttpUrlToRepo;
        public bool Archived;

        public override string ToString() => $"{Id} {PathWithNamespace}";
    }
}

namespace GitLabApiClient.Models.Commits.Requests
{
    public class CommitQueryOptions
    {
        public string RefName;
    }
}

namespace GitLabApiClient.Models.Commits.Responses
{
    public class Commit
    {
        public string Id;
        public string AuthorName;
        public IList<string> ParentIds;
    }
}

namespace GitLabApiClient.Models.Tags.Requests
{
    public enum TagOrder { Name, Updated, Version }

    public enum TagSort { Asc, Desc }

    public class TagQueryOptions
    {
        public TagOrder? OrderBy;
        public TagSort? Sort;
    }
}

namespace GitLabApiClient.Models.Tags.Responses
{
    public class Tag
    {
        public string Name;
        public GitLabApiClient.Models.Commits.Responses.Commit Commit;
    }
}

namespace GitLabApiClient.Models.Trees.Requests
{
    public class TreeQueryOptions
    {
        public bool? Recursive;
        public string Reference;
    }
}

namespace GitLabApiClient.Models.Trees.Responses
{
    public class Tree
    {
        public string Id;
        public string Name;
        public string Type;
        public string Path;
    }
}

namespace GitLabApiClient.Models.Files.Responses
{
    public class File
    {
        public string Content;
        public string Encoding;

        public string ContentDecoded => Encoding == "base64" ? System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(Content)) : Content;
    }
}

namespace GitLabApiClient.Models.Webhooks.Requests
{
    public class CreateWebhookRequest
    {
        public string Url;
        public bool PushEvents;
        public bool TagPushEvents;

        public CreateWebhookRequest(string url) => Url = url;
    }
}

namespace GitLabApiClient.Models.Webhooks.Responses
{
    public class Webhook
    {
        public int Id;
        public string Url;
    }
}
