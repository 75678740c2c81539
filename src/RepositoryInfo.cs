using GitLabApiClient.Models.Projects.Responses;
using Newtonsoft.Json;

namespace Bob;

public class RepositoryInfo
{
    public string ID;

    public string Name;
    public string Path; // path component of url of GitLab project, is on disk case-insensitive, not used
    public string FullName;
    public string FullPath;

    public RepositoryFile[] _Files;
    [JsonIgnore] public RepositoryInfo[] Parents; // direct dependents in this repositories (via files list)

    public string LatestCommit;
    public string LatestTag;
    public string TagOfLatestCommit;
    public string Branch;
    [JsonIgnore] public bool IsTagged => TagOfLatestCommit != null;
    public string Url;

    [JsonIgnore]
    public RepositoryFile[] Files
    {
        get
        {
            if (_Files == null)
            {
                System.Diagnostics.Debug.WriteLine($"{this} load files");
                _Files = RepositoryServer.GetFiles(ID, Branch, ProjectInfo.IsProjectFile).ToArray();

                LinkFiles();
            }

            return _Files;
        }
    }

    public void LinkFiles()
    {
        foreach (var f in Files) f.Repository = this;
    }

    public string Error;

    public bool Checked;

    public bool CanBumpVersion; //all unpushed commits are and have been changed by the author

    public override string ToString() => $"{ID} {Name} @{LatestCommit} {TagOfLatestCommit} [{LatestTag}]";
}
