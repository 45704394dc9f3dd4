/*
 * Turns the proxy choice in AppSettings (none, automatic or manual) into network settings in three
 * forms: the process-wide WebRequest default proxy, a new HttpClient, and an argument for the web
 * launch. Manual mode uses host, port and the local-bypass flag. When a user name is set, it also
 * adds credentials; only the user name is logged.
 */
using System.Net;
using System.Net.Http;
using NLog;

namespace com.garmevan.console.common {
    public static class ProxyHelper {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static void SetupInternetProxy() {
            AppSettings appSettings = AppSettings.Instance;

            // Applies to WebRequest-based calls made after this; a proxy type outside these three
            // cases leaves the current default in place.
            switch (appSettings.proxyType) {
                case ProxyType.None:
                    // An empty WebProxy has no address, so requests go direct.
                    WebRequest.DefaultWebProxy = new WebProxy();
                    Logger.Info("Proxy = None");
                    break;
                case ProxyType.Auto:
                    WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();
                    Logger.Info("Proxy = Auto");
                    break;
                case ProxyType.Manual:
                    Logger.Info("Proxy (Manual) = {0}:{1} (bypass local = {2})", appSettings.proxyHost, appSettings.proxyPort, appSettings.proxyByPassLocal);
                    WebProxy manProxy = new WebProxy(appSettings.proxyHost, appSettings.proxyPort) {
                        BypassProxyOnLocal = appSettings.proxyByPassLocal
                    };
                    if (!string.IsNullOrEmpty(appSettings.proxyUsername)) {
                        manProxy.Credentials = new NetworkCredential(appSettings.proxyUsername, appSettings.proxyPassword);
                        Logger.Info("Using proxy authentication (user = {0})", appSettings.proxyUsername);
                    }
                    WebRequest.DefaultWebProxy = manProxy;
                    break;
            }
        }

        public static HttpClient GetHttpClient() {
            AppSettings appSettings = AppSettings.Instance;
            // Each call builds a new handler and client, which the caller then owns.
            HttpClientHandler handler = new HttpClientHandler();

            switch (appSettings.proxyType) {
                case ProxyType.None:
                    handler.UseProxy = false;
                    Logger.Info("Proxy = None");
                    break;
                case ProxyType.Auto:
                    // Proxy is left unset, so the handler falls back to the system default proxy.
                    handler.UseProxy = true;
                    handler.UseDefaultCredentials = true;
                    Logger.Info("Proxy = Auto");
                    break;
                case ProxyType.Manual:
                    handler.UseProxy = true;
                    handler.UseDefaultCredentials = false;
                    Logger.Info("Proxy (Manual) = {0}:{1} (bypass local = {2})", appSettings.proxyHost, appSettings.proxyPort, appSettings.proxyByPassLocal);
                    WebProxy manProxy = new WebProxy(appSettings.proxyHost, appSettings.proxyPort) {
                        BypassProxyOnLocal = appSettings.proxyByPassLocal
                    };
                    if (!string.IsNullOrEmpty(appSettings.proxyUsername)){
                        manProxy.Credentials = new NetworkCredential(appSettings.proxyUsername, appSettings.proxyPassword);
                        Logger.Info("Using proxy authentication (user = {0})", appSettings.proxyUsername);
                    }
                    handler.Proxy = manProxy;
                    break;
            }

            return new HttpClient(handler);
        }

        public static string GetWebLaunchArgs() {
            AppSettings appSettings = AppSettings.Instance;

            string args;
            // The launch argument knows only None and Auto; Manual and any other type map to
            // "Proxy=Auto".
            switch (appSettings.proxyType) {
                case ProxyType.None:
                    args = string.Format("Proxy={0}", "None");
                    break;
                case ProxyType.Auto:
                    args = string.Format("Proxy={0}", "Auto");
                    break;
                default:
                    args = string.Format("Proxy={0}", "Auto");
                    break;
            }
            return args;
        }
    }
}
