/*
 * Frees pooled HTTP connections held for the active account server and for each server in its
 * file, slave and other lists. Each server goes to ReleaseConnectionsOfServer, which finds the
 * ServicePoint for its URL and calls a non-public ServicePoint method through reflection. Failures
 * are logged, not thrown.
 */
using System;
using System.Net;
using System.Reflection;
using NLog;

namespace com.garmevan.console.common
{
    public static class ConnectionUtils
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        internal static void ReleaseConnectionsOfServer(ServerInfo serverInfo)
        {
            try
            {
                Uri uri = new Uri(serverInfo.Url);
                ServicePoint servicePoint =  ServicePointManager.FindServicePoint(uri);
                // The method is looked up by name; if the runtime lacks it, methodInfo is null and
                // nothing is released.
                MethodInfo methodInfo = servicePoint.GetType().GetMethod("ReleaseAllConnectionGroups", BindingFlags.Instance | BindingFlags.NonPublic);

                if (methodInfo != null)
                {
                    methodInfo.Invoke(servicePoint, null);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failed to ReleaseConnectionsOfServer of server url " + serverInfo.Url);
            }
        }

        public static void ReleaseAllServicePointConnections()
        {
            try
            {
                if (AccountServerManager.Instance.ActiveServer == null)
                {
                    return;
                }

                ReleaseConnectionsOfServer(AccountServerManager.Instance.ActiveServer);
                // Each server's failure is caught inside ReleaseConnectionsOfServer, so one bad
                // URL does not stop the rest of the list.
                AccountServerManager.Instance.ActiveServer.FileServers.ForEach(ReleaseConnectionsOfServer);
                AccountServerManager.Instance.ActiveServer.SlaveServers.ForEach(ReleaseConnectionsOfServer);
                AccountServerManager.Instance.ActiveServer.OtherServers.ForEach(ReleaseConnectionsOfServer);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failed to ReleaseAllServicePointConnections");
            }
        }
    }
}
