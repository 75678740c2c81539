/*
 * Holds one repository file's path and content; the back-link to its repository is left out of
 * JSON.
 */
using Newtonsoft.Json;

namespace Bob;

public class RepositoryFile
{
    [JsonIgnore] public RepositoryInfo Repository;

    public string Path;
    public string Content;
}
