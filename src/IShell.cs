namespace TlakAdmin;

/// <summary>What the window does for the page: the native side of each Bridge action.</summary>
internal interface IShell
{
    Task<GoogleTokens> GoogleSignInAsync();

    void SetBadge(int count);

    void Notify(string title, string body, string link);

    void OpenExternal(Uri uri);

    void SetFullscreen(bool on);
}
