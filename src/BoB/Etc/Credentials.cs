/*
 * Holds one shared set of GitLab, author and webhook settings, which is loaded when the type is
 * first used and gets default author details when these are unset.
 */
namespace Bob;

public class Credentials
{
    public static Credentials Instance;

    static Credentials()
    {
        Instance = EtcHandler<Credentials>.LoadOrCreate();
        // ??= replaces only null fields, so author values that were loaded are kept.
        Instance.AuthorName ??= "bobthebuilder";
        Instance.AuthorEmail ??= "bobthebuilder@example.com";
    }

    public string GitLabUrl;

    public string GitLabToken;
    public string GitLabUser;
    public string GitLabPassword;

    public string AuthorName;
    public string AuthorEmail;

    public string WebHookURL;
    public bool WebHookActive = true;
}
