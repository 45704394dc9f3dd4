using System;

namespace com.garmevan.console.common
{
    /// <summary>
    /// Reads the auth_mode text of a login route ("legacy", "auth0_optional", "auth0_required",
    /// or the member names themselves); anything else is Unknown.
    /// </summary>
    public static class AuthModeParser
    {
        public static AuthMode Parse(string value)
        {
            string name = (value ?? string.Empty).Replace("_", string.Empty).Replace("-", string.Empty);
            return Enum.TryParse(name, true, out AuthMode mode) && Enum.IsDefined(typeof(AuthMode), mode) ? mode : AuthMode.Unknown;
        }
    }
}
