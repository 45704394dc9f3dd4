/*
 * Client for the account server's system and session endpoints: it downloads the search CSR,
 * uploads account keys, triggers a settings sync, opens upload, search and one-off sessions, and
 * reads capabilities. The API root is the relativePath passed to the constructor, or the base root
 * when that is null. Each method sets Method, and a serialized body where one is needed, before
 * calling the inherited helpers, then reads the status code. Failures mostly become
 * ApplicationException with the status description, though GetSnapshotSession can return null and
 * GetCapabilities returns an empty array on 404.
 */
using com.garmevan.console.common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using xmlrpc;
using com.garmevan.REST.Structs;

namespace com.garmevan.REST
{
    using Properties;

    public class AsSystemServiceApi : Base
    {
        private readonly string _relativePath;

        public AsSystemServiceApi(console.common.ServerInfo accountServer, string relativePath = null)
            : base(accountServer)
        {
            // A null relativePath makes ApiRoot fall back to base.ApiRoot.
            _relativePath = relativePath;
        }

        protected override string ApiRoot
            => _relativePath ?? base.ApiRoot;

        public Stream GetSearchCSR()
        {
            var url = RequestUri + "system/search.csr";
            Logger.Info("Get search CSR file from " + RequestUri);

            Method = "GET";

            using (var response = DoApiCallAndGetResponse(url))
            {
                var statusCode = (int) response.StatusCode;
                // A 200 with ContentLength of 0, or -1 when the length is unknown, does not take
                // this path and ends in an exception carrying the status description.
                if (statusCode == 200 && response.ContentLength > 0)
                {
                    // 1048576 is 1024 × 1024, so a body of 2,000,000 bytes is rejected before
                    // anything is read.
                    if (response.ContentLength > 1048576) //Max size 1 Mb
                        throw new ApplicationException(
                            $"The response ({response.ContentLength}) it too big for a CSR file");

                    // The body is buffered because the response and its stream are disposed when
                    // the using block exits, while the caller still needs the data.
                    var stream = new MemoryStream();
                    var inStream = response.GetResponseStream();
                    if (inStream == null)
                        throw new ApplicationException("The server did not provide the search CSR file");

                    inStream.CopyTo(stream);
                    // Rewinds the copy so the caller reads from the first byte and not from the
                    // end.
                    stream.Position = 0;

                    return stream;
                }

                if (statusCode == 404)
                {
                    throw new ApplicationException("The AccountServer does not have a search CSR file.");
                }

                throw new ApplicationException(response.StatusDescription);
            }
        }

        public void SaveKeys(string session, IDictionary<string, string> keys)
        {
            var url = RequestUri + "sessions/keys";
            Logger.Info("Send account keys to " + RequestUri);

            Method = "PUT";
            Serialize(keys);

            // A new GUID is made for each call, so a repeated SaveKeys call carries a different
            // request id.
            var requestId = Guid.NewGuid().ToString();
            // The session value is passed as a "Session" key/value pair alongside the request,
            // separate from the serialized keys body.
            using (var response = DoApiCallAndGetResponse(url, new[] { new KeyValuePair<string, string>("Session", session) }, false, requestId: requestId))
            {
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new ApplicationException(response.StatusDescription);
                }
            }
        }

        public void SyncServerSettings()
        {
            var url = RequestUri + $"system/syncserversettings";

            Method = "GET";

            DoApiCall(url);
        }

        public HttpSession GetSnapshotSession(string account, long fileSize, string snapshotDate)
        {
            Logger.Info("Requesting UploadSnapshot Session for account " + account + " from " + RequestUri);
            var url = RequestUri + $"session?type=uploadsnapshot&account={account}&filesize={fileSize}&snapshotDate={snapshotDate}";

            Method = "POST";

            // The request id is empty unless Server is an AccountServerInfo with a non-empty
            // ProxyUrl. In that case it is the account followed by snapshotDate, so repeated
            // requests for the same snapshot carry the same id.
            using (var response = DoApiCallAndGetResponse(url, requestId: string.IsNullOrEmpty((Server as AccountServerInfo)?.ProxyUrl) ? string.Empty : account+snapshotDate))
            {
                var statusCode = (int)response.StatusCode;
                // Any 2xx status is taken as success here, unlike the search and one-off sessions,
                // which require 201.
                if (statusCode >= 200 && statusCode < 300)
                {
                    return Deserialize<HttpSession>(response.GetResponseStream());
                }

                if (response.StatusCode == HttpStatusCode.Conflict)
                {
                    // The snapshot is already being uploaded
                    throw new ApplicationException(Resources.SnapshotCurrentlyBeingImported);
                }
            }

            // A non-2xx status other than 409 that reaches here returns null, so callers must
            // check for null.
            return null;
        }

        public HttpSession GetSearchSession()
        {
            Logger.Info($"Requesting Search Session from " + RequestUri);
            var url = RequestUri + "sessions?type=Rolling";

            Method = "POST";
            using (var response = DoApiCallAndGetResponse(url))
            {
                // Only 201 Created yields a session. A 200 still throws with the status
                // description.
                if (response.StatusCode == HttpStatusCode.Created)
                {
                    return Deserialize<HttpSession>(response.GetResponseStream());
                }

                throw new ApplicationException(response.StatusDescription);
            }
        }

        public HttpSession GetOnceOffSession(IDictionary<string, string> sessionData)
        {
            Logger.Info($"Requesting OneTime Session from " + RequestUri);
            var url = RequestUri + "sessions?type=onceoff";

            Method = "POST";
            Serialize(sessionData);

            try
            {
                using (var response = DoApiCallAndGetResponse(url))
                {
                    if (response.StatusCode == HttpStatusCode.Created)
                    {
                        return Deserialize<HttpSession>(response.GetResponseStream());
                    }

                    throw new ApplicationException(response.StatusDescription);
                }
            }
            catch (WebException e)
            {
                // The error response, if there is one, goes to the session-expiry check. If that
                // check does not throw, the original WebException is rethrown with its stack
                // intact.
                var resp = e.Response as HttpWebResponse;
                resp?.ThrowIfHttpResponseIsSessionExpired();
                throw;
            }
        }

        public string[] GetCapabilities()
        {
            var url = RequestUri + $"system/info";

            Method = "GET";
            try
            {
                using (var response = DoApiCallAndGetResponse(url))
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        var apiSysInfo = Deserialize<ApiSystemInfo>(response.GetResponseStream());
                        return apiSysInfo.Capabilities;
                    }

                    throw new ApplicationException(response.StatusDescription);
                }
            }
            catch (WebException ex)
            {
                // A 404 is read as the server not offering system info and gives an empty
                // capability list. Any other WebException, or one without a response, is rethrown.
                if (ex.Response != null)
                {
                    var response = ex.Response as HttpWebResponse;
                    if (response != null)
                    {
                        if (response.StatusCode == HttpStatusCode.NotFound)
                        {
                            return new string[0];
                        }
                    }
                }
                throw;
            }
        }
    }
}
