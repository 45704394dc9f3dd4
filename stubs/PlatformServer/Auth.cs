// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
using System.Text;

namespace PlatformServer;

public enum AuthResult
{
    Ok,
    BadCredentials,
    SessionExpired
}

/// <summary>
/// Who is calling, and whether their session still holds. The rules:
/// - "Authorization: Basic base64(user:pass)" must match a user's password; "Bearer token" must be a
///   token issued by /auth/token, and stands for the user it was issued to.
/// - service.SPLogin with valid credentials starts a fresh login session for the user (replacing an
///   older one).
/// - Any other call by a user who has a login session: if more than the session timeout has passed
///   since that user's last call, the session has expired and every call is refused with
///   "Session expired" until the next SPLogin; otherwise the call refreshes the session.
/// - A user who never called SPLogin has no session, so nothing is checked beyond the credentials.
/// The anonymous REST paths (/auth/login, /auth/token) do not come here at all.
/// </summary>
public static class Auth
{
    public static AuthResult Authenticate(PlatformState state, string authorization, bool isLogin, out User user, out string claimedName)
    {
        user = Identify(state, authorization, out claimedName);
        if (user == null)
        {
            return AuthResult.BadCredentials;
        }
        if (isLogin)
        {
            state.LoginSessions[user.UserName] = new LoginSession { Id = PlatformState.NewId(), UserName = user.UserName, LastCall = DateTime.UtcNow };
            return AuthResult.Ok;
        }
        return state.LoginSessions.TryGetValue(user.UserName, out LoginSession session) && !session.Use(state.SessionTimeout)
            ? AuthResult.SessionExpired : AuthResult.Ok;
    }

    private static User Identify(PlatformState state, string authorization, out string claimedName)
    {
        claimedName = null;
        if (string.IsNullOrEmpty(authorization))
        {
            return null;
        }
        int space = authorization.IndexOf(' ');
        string scheme = space < 0 ? authorization : authorization[..space];
        string value = space < 0 ? "" : authorization[(space + 1)..].Trim();
        if (scheme.Equals("Bearer", StringComparison.OrdinalIgnoreCase))
        {
            return state.BearerTokens.TryGetValue(value, out claimedName) ? state.FindUser(claimedName) : null;
        }
        if (!scheme.Equals("Basic", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        string pair;
        try
        {
            pair = Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }
        catch (FormatException)
        {
            return null;
        }
        int colon = pair.IndexOf(':');
        if (colon < 0)
        {
            return null;
        }
        claimedName = pair[..colon];
        User user = state.FindUser(claimedName);
        return user != null && user.Password == pair[(colon + 1)..] ? user : null;
    }
}
