/*
 * Declares the window services the login flow calls back into: finding and choosing a login route,
 * running the local redirect server and token exchanges (IMS or Auth0 PKCE), showing credential,
 * error and reconnect dialogs, and finally authorising the user and storing the bearer token. A
 * caller typically resolves a route, obtains a token through one of the token methods, then calls
 * SetGlobalBearerToken or AuthorizeUser. Because it extends IPlugins, any implementation also
 * provides the plugin members.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;
using com.garmevan.REST;
using com.garmevan.rpc;

namespace com.garmevan.console.mainview
{
    /// <summary>
    /// What the login service asks of the main window: the dialogs, the sign-in routes and the
    /// final authorisation of the user.
    /// </summary>
    public interface IMyWindow : IPlugins
    {
        List<ILoginRouteResponse> GetLoginRoute(Uri platformLoginUrl, string username);
        ILoginRouteResponse SelectLoginRoute(List<ILoginRouteResponse> loginRoutes, string enteredUsername);
        InMemoryHttpServer CreateInMemoryServer();
        /// <summary>
        /// tenantImsUri is optional and defaults to null; the tenant account-server URI is always
        /// required.
        /// </summary>
        AuthTokenGetResponse GetBearerTokenFromIms(InMemoryHttpServer inMemoryHttpServer, CancellationTokenSource cts, AccountServerInfo accountServerInfo, Uri tenantAccountServerUri, Uri tenantImsUri = null);
        /// <summary>
        /// Returns the result as a string; the cancellation source lets the caller abort a wait on
        /// the in-memory server.
        /// </summary>
        string StartAuth0NativePkceFlow(InMemoryHttpServer server, CancellationTokenSource cts, AccountServerInfo nsi, string auth0Domain, string auth0ClientId, string auth0Audience);
        AuthLoginPostResponse DoAuthLoginPostRequest(string tenantUrl, string redirectUri, string username, string password, Uri url);
        void AuthorizeUser(AccountServerInfo nsi, string username = null, string password = null, bool? savePassword = null);
        /// <summary>
        /// Same as the overload above, but the caller supplies an existing NSServiceXmlRPC
        /// connection.
        /// </summary>
        void AuthorizeUser(NSServiceXmlRPC serviceXmlRpc, AccountServerInfo nsi, string username = null, string password = null, bool? savePassword = null);
        void SetGlobalBearerToken(string bearerToken);
        /// <summary>
        /// userName, password and savePassword are ref parameters so the dialog can hand back what
        /// the user entered; the bool result reports whether the dialog was accepted.
        /// </summary>
        bool ExecuteAuthDialog(string title, string banner, ref string userName, ref string password, bool canSavePassword, ref bool savePassword, string passwdLabel, bool mirrorServer, ServerInfo serverInfo = null, string userNameLabel = null, bool editUsername = true);
        bool ExecuteAuthDialog(string title, string banner, ref string userName, ref string password, ref bool savePassword, ServerInfo serverInfo = null);
        void ShowErrorDialog(string message);
        void ShowExceptionDialog(Exception exception);
        void ShowExceptionDialog(Exception exception, string prefix, bool autoSize = false);
        void ShowTenantMigrationDialog(string emailAddress, string redirectLocation);
        /// <summary>
        /// hide is an out parameter, so every implementation must assign it before returning.
        /// </summary>
        bool ShowReconnectingDialog(string emailAddress, string tenantName, string platformAddress, out bool hide);
        void ShowConnectionUsernameReplacedDialog(string emailAddress, bool imsEnabled);
        void ShowInstallUpdateDialogWhenUpdateAvailable();
        void ProccesPendingsEvents();
        void SaveSettings();
        void DoDisconnect();
    }
}
