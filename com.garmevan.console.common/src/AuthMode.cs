namespace com.garmevan.console.common;

/// <summary>
/// Login route chosen for an account; the numeric values may be exchanged with a server, so keep
/// them stable.
/// </summary>
public enum AuthMode
{
    /// <summary>
    ///     Select normal username and password login
    /// </summary>
    Legacy = 0,

    /// <summary>
    ///     Authentication via Auth0 SSO-capable accounts
    /// </summary>
    Auth0Optional = 1,

    /// <summary>
    ///     Authentication via Auth0 SSO-only accounts
    /// </summary>
    Auth0Required = 2,

    /// <summary>
    ///     Authentication algorithm could not be determined - consult the error
    ///     response.
    /// </summary>
    Unknown = 3
}
