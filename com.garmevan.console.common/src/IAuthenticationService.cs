namespace com.garmevan.console.common;

/// <summary>
/// Account server connection and username lookup.
/// </summary>
public interface IAuthenticationService
{

    /// <summary>
    ///     Returns true if the connection was successful
    /// </summary>
    public bool ConnectToAccountServer(AccountServerInfo nsi, bool reconnecting = false);

    string GetEmailFromUsername(string username);
}
