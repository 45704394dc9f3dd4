/*
 * Looks up one queued task by GETing queue/{taskId} under the task ApiRoot with Base's default GET
 * verb, and reads the JSON body into an SPTask; no Authorization header is sent.
 */
using Newtonsoft.Json;
using com.garmevan.console.common;

namespace com.garmevan.REST
{
    public class SsTaskApi : Base
    {
        public SsTaskApi(ServerInfo storageServer, string sessionId)
            : base(storageServer, sessionId)
        {

        }

        protected override string ApiRoot => "api/task/";

        public SPTask QueryTaskInQueue(string sessionKey, string taskId)
        {
            var requestUri = RequestUri + $"queue/{taskId}";

            var spTask = DoApiCall<SPTask>(requestUri, null, false);

            return spTask;
        }
    }
}
