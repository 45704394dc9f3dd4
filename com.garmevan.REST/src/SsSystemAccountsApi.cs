/*
 * Wraps a storage server's sys/accounts snapshot endpoints for a caller that holds a session: a
 * HEAD that reads back a Content-Length for a snapshot file name, a PUT that uploads a file
 * starting at a chosen byte offset, and a POST that starts an import for an account and returns a
 * task id. Each method sets Method before calling into Base, and none of them sends an
 * Authorization header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using com.garmevan.console.common;
using com.garmevan.REST.Properties;

namespace com.garmevan.REST
{
    public class SsSystemAccountsApi : Base
    {
        public SsSystemAccountsApi(ServerInfo storageServer, string sessionId)
            : base(storageServer, sessionId)
        {
            if (string.IsNullOrEmpty(sessionId))
                throw new ArgumentNullException(nameof(sessionId), Resources.Uploading_a_snapshot_requires_a_session);
        }

        protected override string ApiRoot => "sys/accounts";

        public long DoesSnapshotFileExist(string file)
        {
            var requestUri = RequestUri + $"data/snapshots?filename={Uri.EscapeDataString(file)}";

            Method = "HEAD";

            using (var webResponse = DoApiCallAndGetResponse(requestUri, null, false))
            {
                // long.Parse throws if the Content-Length header is missing or not a number.
                var contentLength = long.Parse(webResponse.GetResponseHeader("Content-Length"));
                return contentLength;
            }
        }

        public HttpStatusCode UploadSnapshotFile(string rootFolder, string file, FileUploadOperationState operationState, long start = 0)
        {
            // The server-side name is the path with rootFolder removed, then URL-escaped.
            var requestUri = RequestUri + $"data/snapshots?filename={Uri.EscapeDataString(file.Replace(rootFolder, string.Empty))}";

            Method = "PUT";

            var headers = new List<KeyValuePair<string, string>>();

            using (var readStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var end = readStream.Length;
                var length = end - start;

                // When start has reached the file length there is nothing left to send, so no
                // request is made.
                if (length <= 0)
                    return HttpStatusCode.NoContent;

                // E.g. a 10,000-byte file with start 4,000 sends "4000-10000" and a 6,000-byte
                // body; with start 0, Base adds no Range header.
                headers.Add(new KeyValuePair<string, string>("range", string.Format("{0}-{1}", start, end)));

                readStream.Seek(start, SeekOrigin.Begin); // start reading from the file at "start" position

                SetContent(readStream, "application/octet-stream");

                using (var httpResponse = DoApiCallAndGetResponse(requestUri, headers, false, operationState.CancellationToken))
                {
                    // A null response, which comes from cancellation, is reported as status 0.
                    return (HttpStatusCode)(httpResponse?.StatusCode ?? 0);
                }
            }
        }

        public string ImportSnapshot(string account, out string taskId)
        {
            var requestUri = RequestUri + $"data/snapshots?account={account}";

            Method = "POST";

            // The connection group is SessionId followed by the account, and the JSON string body
            // becomes the task id.
            taskId = DoApiCall<string>(requestUri, null, false, default(System.Threading.CancellationToken), SessionId+account);
            return taskId;

        }
    }
}
