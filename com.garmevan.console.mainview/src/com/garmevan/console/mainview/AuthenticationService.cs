using System;
using System.Threading;
using com.garmevan.console.common;

namespace com.garmevan.console.mainview
{
    /// <summary>
    /// Connects the console to an account server: asks for the credentials, asks the platform
    /// which sign-in route the user has (auth/login), signs in on that route and then authorises
    /// the user with SPLogin through the main window. A connection succeeded when the server is
    /// the active server afterwards.
    /// </summary>
    public class AuthenticationService : IAuthenticationService
    {
        private readonly IMyWindow window;

        public AuthenticationService(IMyWindow window)
        {
            this.window = window;
        }

        /// <summary>
        /// With null, or another server than the connected one, the current connection is closed
        /// first; null only disconnects.
        /// </summary>
        public bool ConnectToAccountServer(AccountServerInfo nsi, bool reconnecting = false)
        {
            if (nsi == null || (AccountServerManager.Instance.ActiveServer != null && AccountServerManager.Instance.ActiveServer != nsi))
            {
                window.DoDisconnect();
            }
            if (nsi == null)
            {
                return false;
            }

            string username = nsi.UserName;
            string password = nsi.Password;
            bool savePassword = nsi.SavePassword;
            string title = (reconnecting ? "Reconnect to " : "Connect to ") + nsi.DisplayName;
            if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(username))
            {
                if (!window.ExecuteAuthDialog(title, null, ref username, ref password, ref savePassword, nsi))
                {
                    return false;
                }
            }
            window.ProccesPendingsEvents();

            try
            {
                var loginUrl = new Uri(nsi.Url + "/auth/login");
                var routes = window.GetLoginRoute(loginUrl, username);
                ILoginRouteResponse route = routes == null || routes.Count == 0 ? null
                    : routes.Count == 1 ? routes[0] : window.SelectLoginRoute(routes, username);

                if (route == null || string.IsNullOrEmpty(route.TenantBaseUrl) && route.AuthMode != AuthMode.Auth0Required)
                {
                    // the platform's own users: user name and password, checked by SPLogin
                    window.AuthorizeUser(nsi, username, password, savePassword);
                }
                else
                {
                    string token = SignInOnRoute(nsi, route, loginUrl, username, password);
                    window.SetGlobalBearerToken(token);
                    nsi.BearerToken = token;
                    window.AuthorizeUser(nsi, username, password, savePassword);
                }
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception e)
            {
                window.ShowExceptionDialog(e, "Unable to connect to " + nsi.DisplayName);
                return false;
            }

            bool connected = AccountServerManager.Instance.ActiveServer == nsi;
            if (connected)
            {
                window.SaveSettings();
            }
            else
            {
                window.ShowInstallUpdateDialogWhenUpdateAvailable();
            }
            return connected;
        }

        /// <summary>
        /// The browser and identity-service routes of tenant users; each ends in a bearer token.
        /// </summary>
        private string SignInOnRoute(AccountServerInfo nsi, ILoginRouteResponse route, Uri loginUrl, string username, string password)
        {
            if (route.AuthMode == AuthMode.Auth0Optional || route.AuthMode == AuthMode.Auth0Required)
            {
                using (var cts = new CancellationTokenSource())
                {
                    return window.StartAuth0NativePkceFlow(window.CreateInMemoryServer(), cts, nsi, route.Auth0Domain, route.Auth0ClientId, route.Auth0Audience);
                }
            }

            var tenantLoginUrl = new Uri(new Uri(route.TenantBaseUrl), "auth/login");
            if (route.PasswordRequired)
            {
                return window.DoAuthLoginPostRequest(route.TenantBaseUrl, null, username, password, tenantLoginUrl).AccessToken;
            }

            using (var cts = new CancellationTokenSource())
            {
                return window.GetBearerTokenFromIms(window.CreateInMemoryServer(), cts, nsi, tenantLoginUrl, new Uri(route.TenantBaseUrl)).AccessToken;
            }
        }

        /// <summary>
        /// Tenant user names are kept as "email@tenant"; the e-mail is the part before the last '@'.
        /// A plain e-mail address is returned as it is.
        /// </summary>
        public string GetEmailFromUsername(string username)
        {
            int last = username.LastIndexOf('@');
            return username.IndexOf('@') < last ? username.Substring(0, last) : username;
        }
    }
}
