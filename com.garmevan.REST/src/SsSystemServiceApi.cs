/*
 * Ends an upload-snapshot session for one account by sending DELETE to session?type=uploadsnapshot
 * under sys/server, without an Authorization header; the response is closed unread.
 */
using com.garmevan.console.common;

namespace com.garmevan.REST
{
    public class SsSystemServiceApi : Base
    {
        public SsSystemServiceApi(ServerInfo storageServer, string sessionId)
            : base(storageServer, sessionId)
        {

        }

        protected override string ApiRoot => "sys/server";

        public void DeleteSnapshotSession(string account)
        {
            var requestUri = RequestUri + $"session?type=uploadsnapshot&account={account}";

            Method = "DELETE";

            DoApiCall(requestUri, null, false);
        }
    }
}
