/*
 * Sends REST requests over HttpWebRequest to a storage server, either directly or through the
 * active account server acting as a proxy, and turns error responses into readable exceptions.
 * Subclasses set Method, optionally set a body through SetContent or Serialize, and call DoApiCall
 * or DoApiCallAndGetResponse with a URL built from RequestUri. These calls funnel into
 * GetResponse, which adds session, proxy and auth headers, streams the body, follows redirects by
 * hand and records a telemetry dependency. Method, the body and the cached proxy decision and base
 * URL are instance state shared by every call made through the object. CopyTo is a standalone
 * stream copier with shortcuts for MemoryStream buffers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using com.garmevan.console.common.Telemetry;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using com.garmevan.console.common;
using com.garmevan.rpc;

namespace com.garmevan.REST
{
    public class Base
    {
        protected virtual string ApiRoot => "api";

        /// <summary>
        /// Sent as the "session" header on every request unless the caller passes its own non-empty
        /// session header; null or empty means no session, which also makes
        /// DetermineWhetherToProxyViaAs choose the proxy.
        /// </summary>
        protected string SessionId;
        private string _requestUrl;
        /// <summary>
        /// Null until the first read of ProxyViaAs, which caches the computed decision here.
        /// </summary>
        private bool? _proxyViaAs;

        private readonly string _userName;
        private readonly string _password;
        /// <summary>
        /// When non-empty, a Bearer Authorization header is sent in place of Basic auth.
        /// </summary>
        private readonly string _bearerToken;
        /// <summary>
        /// Request body for the next call; GetResponse disposes it when that call ends, so it
        /// serves a single request.
        /// </summary>
        private Stream _content;
        private string _contentType;

        protected readonly ServerInfo Server;
        /// <summary>
        /// HTTP verb for the next request; callers assign it before each call, and it keeps its
        /// value for later calls on the same instance.
        /// </summary>
        protected string Method = "GET";
        protected readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>Handy constructor.</summary>
        protected Base( ServerInfo server, string sessionId = null)
        {
            Server = server ?? throw new ArgumentException(nameof(server));

            SessionId = sessionId;
            _userName = server.UserName;
            _password = server.Password;
            _bearerToken = server.BearerToken;
        }

        /// <summary>
        /// Leaves Server null, which DetermineWhetherToProxyViaAs treats as no proxying.
        /// </summary>
        protected Base()
        {

        }

        private bool HasSession => !String.IsNullOrEmpty(SessionId);

        /// <summary>
        /// Built once by GetRequestUrl and cached; setting ProxyViaAs clears the cache so the next
        /// read rebuilds it.
        /// </summary>
        protected string RequestUri => _requestUrl ?? (_requestUrl = GetRequestUrl());

        /// <summary>
        /// Decided lazily on first read and cached; the setter overrides the decision and drops the
        /// cached URL, since the host part of the URL depends on it.
        /// </summary>
        protected bool ProxyViaAs {
            get
            {
                return _proxyViaAs ??
                       (_proxyViaAs = DetermineWhetherToProxyViaAs()).GetValueOrDefault();
            }
            set
            {
                _proxyViaAs = value;
                _requestUrl = null;
            }
        }

        private bool DetermineWhetherToProxyViaAs()
        {
            // Account servers themselves, and instances without a Server, are never proxied.
            if (Server == null || Server is AccountServerInfo) return false;
            // Reads as !HasSession || (ProxySsViaAs && !ProxyDisabled): past the check above, a
            // call without a session is always proxied, while one with a session is proxied only
            // when the active account server allows it and has not disabled proxying.
            return !HasSession || AccountServerManager.Instance.ActiveServer.ProxySsViaAs &&
                   !AccountServerManager.Instance.ActiveServer.ProxyDisabled;
        }

        protected virtual string GetRequestUrl()
        {
            string url;
            if (ProxyViaAs)
            {
                // An empty or whitespace ProxyUrl falls back to the storage server's own Ip:Port,
                // so in that case the proxy flag only adds the Host-SS header.
                var proxyUrl = AccountServerManager.Instance.ActiveServer?.ProxyUrl;
                url = "https://" + (string.IsNullOrWhiteSpace(proxyUrl) ? Server.Ip + ":" + Server.Port : proxyUrl);
            }
            else
            {
                url = "https://" + Server.Ip + ":" + Server.Port;
            }

            return string.Format(url + "/" + ApiRoot + "/");
        }

        /// <summary>
        /// The stream is sent from its current position to its end, so positioning it first limits
        /// the body to that tail.
        /// </summary>
        protected void SetContent(Stream stream, string type)
        {
            _content = stream;
            _contentType = type;
        }

        public void ClearContent()
        {
            _content = null;
            _contentType = null;
        }

        /// <summary>
        /// Raised for each chunk written to the request body; the sent value is the size of that
        /// chunk, and the total is the full stream length.
        /// </summary>
        public event EventHandler<FileUploadProgressEventArgs> Progress;

        /// <summary>
        /// The response, if any, is closed at once, so only success or a thrown exception reaches
        /// the caller.
        /// </summary>
        protected void DoApiCall(string restUri, IEnumerable<KeyValuePair<string, string>> headers = null, bool addAuthHeader = true, CancellationToken cancellationToken = default(CancellationToken), string connectionGroupName = null)
        {
            DoApiCallAndGetResponse(restUri, headers, addAuthHeader, cancellationToken, connectionGroupName)?.Close();
        }

        /// <summary>
        /// Returns an open response that the caller owns and must close, or null when the URI does
        /// not yield an HTTP request or the call was cancelled. Statuses 200 to 299 pass, and a 304
        /// that arrives through a WebException is returned as is. Any other failure is rethrown, or
        /// turned into an ApplicationException that carries the server's message where the body
        /// allows.
        /// </summary>
        protected HttpWebResponse DoApiCallAndGetResponse(string restUri, IEnumerable<KeyValuePair<string, string>> headers = null, bool addAuthHeader = true, CancellationToken cancellationToken = default(CancellationToken), string connectionGroupName = null, string accountGuid = null, string requestId = null)
        {
            // The account and request ids travel as headers, when given.
            var ids = new[] { new KeyValuePair<string, string>("AccountGuid", accountGuid), new KeyValuePair<string, string>("RequestId", requestId) };
            // Ids with null or empty values are dropped, so passing neither adds no extra headers.
            headers = (headers ?? Enumerable.Empty<KeyValuePair<string, string>>()).Concat(ids.Where(id => !string.IsNullOrEmpty(id.Value)));
            try
            {
                var httpResponse = GetResponse(restUri, headers, addAuthHeader, connectionGroupName, cancellationToken);
                if (httpResponse == null)
                    return null;
                // HttpStatusCode.Ambiguous is 300, so only 2xx passes; the WebException thrown
                // here has no Response, so the catch below rethrows it unchanged.
                if (httpResponse.StatusCode < HttpStatusCode.OK || httpResponse.StatusCode >= HttpStatusCode.Ambiguous)
                {
                    throw new WebException(httpResponse.StatusCode.ToString());
                }
                return httpResponse;
            }
            catch (WebException ex)
            {
                if (ex.Response == null)
                    throw;

                var wr = (HttpWebResponse)ex.Response;

                if (wr.StatusCode == HttpStatusCode.NotModified)
                    return wr;

                // Throws an ApplicationException when the body is JSON; otherwise it returns
                // without throwing, and the original exception is rethrown.
                ThrowKnownWebExceptionsResponse(ex, wr);
                throw;
            }
        }

        /// <summary>
        /// Follows the same request path as DoApiCallAndGetResponse, but the 2xx body is read as
        /// JSON into T and the response is closed in finally. A 304 here becomes an error rather
        /// than a result, and no AccountGuid or RequestId headers are added.
        /// </summary>
        protected T DoApiCall<T>(string restUri, IEnumerable<KeyValuePair<string, string>> headers = null, bool addAuthHeader = true, CancellationToken cancellationToken = default(CancellationToken), string connectionGroupName = null)
        {
            HttpWebResponse wr = null;
            try
            {
                wr = GetResponse(restUri, headers, addAuthHeader, connectionGroupName, cancellationToken);

                if (wr == null) return default(T);

                if (wr.StatusCode < HttpStatusCode.OK || wr.StatusCode >= HttpStatusCode.Ambiguous)
                {
                    throw new WebException(wr.StatusCode.ToString());
                }
                using (var responseStream = wr.GetResponseStream())
                {
                    // Reads the body from where the response stream begins; no rewind is
                    // attempted.
                    return Deserialize<T>(responseStream, seekToStart: false);
                }
            }
            catch (WebException ex)
            {
                if (ex.Response == null)
                    throw;

                var webResponse = (HttpWebResponse)ex.Response;

                if (webResponse.StatusCode == HttpStatusCode.NotModified)
                    throw new WebException(webResponse.StatusCode.ToString());

                ThrowKnownWebExceptionsResponse(ex, webResponse);
                throw;
            }
            finally
            {
                wr?.Close();
            }
        }

        /// <summary>
        /// Turns an error response into an ApplicationException carrying the server's own message
        /// when the body is JSON. The body is copied into a MemoryStream so it can be parsed twice:
        /// first as a single JSON value, then, if that fails with a serialization or cast error, as
        /// an object. Each ApplicationException thrown inside the try also reaches the catch, but
        /// since it is neither of those two types it is rethrown unchanged.
        /// </summary>
        internal static void ThrowKnownWebExceptionsResponse(WebException we, HttpWebResponse wr)
        {
            xmlrpc.ExceptionMessages.ThrowIfHttpResponseIsSessionExpired(wr);

            var contentType = we.Response.ContentType ?? string.Empty;
            // Empty or non-JSON bodies are left alone; the method returns, and the caller rethrows
            // the original WebException.
            if (we.Response.GetResponseStream() == null || (!contentType.Contains("application/json") && !contentType.Contains("application/problem+json")))
            {
                // unknown response
                return;
            }

            using (var ms = new MemoryStream())
            {
                we.Response.GetResponseStream().CopyTo(ms);
                ms.Position = 0;

                try
                {
                    var jsonReader = new JsonTextReader(new StreamReader(ms));
                    var errorString = new JsonSerializer().Deserialize<JValue>(jsonReader);
                    // A body that is a bare JSON string, such as "Quota exceeded", becomes the
                    // message as is.
                    var errorJString = errorString.Value as string;
                    if (errorJString != null)
                    {
                        throw new ApplicationException(errorJString, we);
                    }

                    if (errorString.HasValues)
                    {
                        var message = errorString.Values<string>().FirstOrDefault();
                        if (message != null)
                        {
                            throw new ApplicationException(message, we);
                        }
                    }

                    // Any other value falls back to the HTTP status description.
                    throw new ApplicationException(wr.StatusDescription, we);
                }
                catch (Exception e)
                {
                    // An object body cannot be read as a JValue, which shows up as one of these
                    // two exceptions and triggers the second parse.
                    if (e is JsonSerializationException || e is InvalidCastException)
                    {
                        ms.Position = 0;

                        // try once more with an object expected instead
                        var jsonReader = new JsonTextReader(new StreamReader(ms));
                        var jsonObject = new JsonSerializer().Deserialize<JObject>(jsonReader);

                        // handling for web-part "problem" style exceptions

                        JToken modelState;
                        // Fields are tried in a fixed order: ModelState, detail, title, Message,
                        // then the status description. For ModelState, the first string found
                        // anywhere inside wins, e.g. {"ModelState":{"name":["Required"]}} gives
                        // "Required".
                        if (jsonObject.TryGetValue("ModelState", out modelState) &&
                            modelState is JObject jMS &&
                            jMS.HasValues)
                        {
                            var contentErrors = jMS.Descendants().Where(x => x.Type == JTokenType.String).ToArray();

                            var message = contentErrors.Count() == 0 ? wr.StatusDescription : contentErrors.First().ToString();
                            throw new ApplicationException(message, we);
                        }

                        JToken detail;
                        // Problem-details bodies such as {"title":"Bad Request","detail":"Name
                        // missing"} yield "Name missing", since detail is checked before title.
                        if (jsonObject.TryGetValue("detail", out detail) && detail != null && detail.Type == JTokenType.String)
                        {
                            throw new ApplicationException(detail.ToString(), we);
                        }

                        JToken title;
                        if (jsonObject.TryGetValue("title", out title) && title != null && title.Type == JTokenType.String)
                        {
                            throw new ApplicationException(title.ToString(), we);
                        }

                        JToken message2;
                        // Unlike detail and title, Message is accepted with any token type and is
                        // used through its ToString form.
                        if (jsonObject.TryGetValue("Message", out message2) && message2 != null)
                        {
                            throw new ApplicationException(message2.ToString(), we);
                        }

                        throw new ApplicationException(wr.StatusDescription, we);
                    }

                    throw;
                }
            }
        }

        /// <summary>
        /// Builds and sends one HttpWebRequest inside a telemetry dependency operation whose
        /// Success flag records whether an exception escaped. Returns null when the URI does not
        /// create an HttpWebRequest, or when cancellation is seen before the response is requested.
        /// </summary>
        private HttpWebResponse GetResponse(string restUri, IEnumerable<KeyValuePair<string, string>> headers, bool addAuthHeader, string connectionGroupName, CancellationToken cancellationToken = default(CancellationToken))
        {
            HttpWebRequest httpWebRequest = null;

            var telemetryClient = TelemetryHelper.Client;
            using (var operation = telemetryClient.StartOperation<DependencyTelemetry>(new DependencyTelemetry("Http", restUri, $"REST: {Method} {restUri}", restUri)))
            {
                try
                {
                    if (cancellationToken == default(CancellationToken))
                    {
                        cancellationToken = new CancellationToken();
                    }

                    var webRequest = WebRequest.Create(restUri);
                    httpWebRequest = webRequest as HttpWebRequest;

                    if (httpWebRequest == null)
                        return null;

                    var maxRedirects = 0;
                    var urlPrefix = restUri.Substring(0, restUri.IndexOf("/", 8, StringComparison.Ordinal));

                    // An explicit group name wins; otherwise requests are grouped per user and
                    // server as user@IpPort, or user@ the URL prefix when there is no Server, and
                    // with no user name the default group is used.
                    httpWebRequest.ConnectionGroupName = connectionGroupName ?? (!string.IsNullOrWhiteSpace(_userName) ? _userName + "@" + (Server?.IpPort ?? urlPrefix) : null);
                    httpWebRequest.Method = Method;

                    var request1 = httpWebRequest;

                    var foundSession = false;

                    if (headers != null)
                    {
                        headers.ForEach(kv =>
                        {
                            switch (kv.Key.ToLower())
                            {
                                // The value must be "from-to" in decimal, e.g. "4000-10000" gives
                                // AddRange(4000, 10000); a start of 0 adds no Range header, and a
                                // missing dash or a non-numeric part throws.
                                case "range":
                                    var v = kv.Value.Split('-');
                                    var from = long.Parse(v[0]);
                                    var to = long.Parse(v[1]);
                                    if (from > 0)
                                    {
                                        request1.AddRange(from, to);
                                    }
                                    break;

                                // Only the first non-empty session header is sent; later ones and
                                // empty values are skipped, and finding one stops SessionId being
                                // added below.
                                case "session":
                                    if (foundSession || String.IsNullOrEmpty(kv.Value))
                                        break;
                                    request1.Headers.Add(kv.Key, kv.Value);
                                    foundSession = true;
                                    break;
                                default:
                                    request1.Headers.Add(kv.Key, kv.Value);
                                    break;
                            }
                        });
                    }

                    if (HasSession && !foundSession)
                    {
                        httpWebRequest.Headers.Add("session", SessionId);
                    }

                    if (ProxyViaAs)
                    {
                        // Tells the proxy which storage server to forward to, since the URL itself
                        // may point at the proxy.
                        httpWebRequest.Headers.Add("Host-SS", Server.IpPort);
                        Logger.Debug("Request proxying to " + Server.IpPort + "; " + restUri);
                    }

                    if (addAuthHeader)
                    {
                        if (String.IsNullOrEmpty(_bearerToken)) // Throw back to basic auth if empty
                        {
                            // Basic credentials are the Base64 of UTF-8 "user:password", e.g. user
                            // "a" with password "b" gives "YTpi".
                            var token = Convert.ToBase64String(Encoding.UTF8.GetBytes(_userName + ":" + _password));
                            httpWebRequest.Headers.Add("Authorization", "Basic " + token);
                        }
                        else
                        {
                            httpWebRequest.Headers.Add("Authorization", "Bearer " + _bearerToken);
                        }
                    }

                    httpWebRequest.Accept = "application/json";
                    // Redirects are followed by the loop below instead, capped at 10 hops.
                    httpWebRequest.AllowAutoRedirect = false;
                    httpWebRequest.UserAgent = UserAgentInfo.Instance.ToString();
                    // 30,000 ms, that is 30 seconds.
                    httpWebRequest.Timeout = 30000;

                    if (_content != null)
                    {
                        // With buffering off, the body streams straight out, which requires
                        // ContentLength to be set first; a 10,000-byte stream positioned at 4,000
                        // sends 6,000 bytes.
                        httpWebRequest.AllowWriteStreamBuffering = false;
                        httpWebRequest.ContentLength = _content.Length - _content.Position;
                        httpWebRequest.ContentType = _contentType;

                        using (var requestStream = httpWebRequest.GetRequestStream())
                        {
                            var buffer = new byte[1024 * 1000];
                            int count;

                            // Cancellation stops writing between 1,024,000-byte chunks and leaves
                            // a partial body; the check below then returns null before any
                            // response is requested.
                            while (!cancellationToken.IsCancellationRequested && (count = _content.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                requestStream.Write(buffer, 0, count);
                                OnProgress(count, _content.Length);
                            }
                        }
                    }

                    if (cancellationToken.IsCancellationRequested)
                        return null;

                    Logger.Trace("Initiating {0} {1}", httpWebRequest.Method, restUri);

                    HttpWebResponse response = (HttpWebResponse)httpWebRequest.GetResponse();
                    // Follows 300, 301, 302, 303 and 307 at most 10 times; after that the last
                    // redirect response is returned, and DoApiCallAndGetResponse rejects it as
                    // outside 2xx.
                    while ((response.StatusCode == HttpStatusCode.MultipleChoices ||
                           response.StatusCode == HttpStatusCode.MovedPermanently ||
                           response.StatusCode == HttpStatusCode.Found ||
                           response.StatusCode == HttpStatusCode.SeeOther ||
                           response.StatusCode == HttpStatusCode.TemporaryRedirect) && maxRedirects < 10)
                    {
                        Logger.Debug("Non-successful response: {0} {1}", response.StatusCode, response.StatusDescription);
                        if (cancellationToken.IsCancellationRequested)
                            return null;

                        var location = response.Headers[HttpResponseHeader.Location];

                        response.Close();

                        if (location.StartsWith("http"))
                            restUri = location;
                        else
                            restUri = urlPrefix + location;

                        if (cancellationToken.IsCancellationRequested)
                            return null;

                        httpWebRequest = WebRequest.Create(restUri) as HttpWebRequest;
                        httpWebRequest.AllowAutoRedirect = false;
                        httpWebRequest.UserAgent = UserAgentInfo.Instance.ToString();
                        httpWebRequest.Timeout = 30000;

                        ++maxRedirects;
                        Logger.Debug("Retrying {0} {1}", httpWebRequest.Method, restUri);
                        response = (HttpWebResponse)httpWebRequest.GetResponse();
                    }

                    operation.Telemetry.Success = true;
                    Logger.Trace("Response: {0} {1}", response.StatusCode, response.StatusDescription);
                    return response;
                }
                catch (Exception)
                {
                    operation.Telemetry.Success = false;
                    throw;
                }
                finally
                {
                    // The body stream set by SetContent is disposed whether the call succeeds,
                    // fails or is cancelled.
                    _content?.Dispose();
                    (httpWebRequest as IDisposable)?.Dispose();
                }
            }
        }

        private void OnProgress(long sent, long total)
        {
            Progress?.Invoke(this, new FileUploadProgressEventArgs(sent, total));
        }

        /// <summary>
        /// Disposing the JsonTextReader also closes the StreamReader and, with it, the stream. With
        /// seekToStart, a seekable stream is rewound first; a non-seekable one is read from its
        /// current position.
        /// </summary>
        protected T Deserialize<T>(Stream stream, bool seekToStart = true)
        {
            if (seekToStart && stream.CanSeek)
                stream.Position = 0;

            using (var jsonReader = new JsonTextReader(new StreamReader(stream)))
            {
                var data = new JsonSerializer().Deserialize<T>(jsonReader);
                return data;
            }
        }

        protected void Serialize<T>(T value)
        {
            // The StreamWriter is flushed but not disposed, since disposing it would close the
            // MemoryStream; rewinding makes GetResponse send the whole JSON text.
            var ms = new MemoryStream();

            var streamWriter = new StreamWriter(ms);
            var serializer = new JsonSerializer();
            serializer.Serialize(streamWriter, value);
            streamWriter.Flush();
            ms.Position = 0;

            SetContent(ms, "application/json");
        }

        /// <summary>
        /// Copies inputLength bytes, or copies to the end of input when inputLength is negative,
        /// taking the fastest path available: a direct buffer copy between MemoryStreams, writes
        /// straight out of an input MemoryStream's buffer, reads straight into an output
        /// MemoryStream's buffer, or a plain 64 KiB buffered loop. onProgress receives the running
        /// byte count in the last two paths, and output is returned.
        /// </summary>
        public static Stream CopyTo(Stream input, Stream output, long inputLength, Action<long> onProgress = null)
        {
            var msInput = input as MemoryStream;
            if (msInput != null)
            {
                try
                {
                    // GetBuffer throws UnauthorizedAccessException when the MemoryStream was
                    // created over an array without exposing it; such streams then take the
                    // generic path.
                    msInput.GetBuffer();
                }
                catch (UnauthorizedAccessException)
                {
                    msInput = null;
                }
            }
            var msOutput = output as MemoryStream;
            if (msOutput != null)
            {
                try
                {
                    msOutput.GetBuffer();
                }
                catch (UnauthorizedAccessException)
                {
                    msOutput = null;
                }
            }

            var totalBytesWritten = 0L;
            var length = inputLength;
            // A negative length means unknown; for a seekable input the remaining bytes are used,
            // and -1 stays if Length or Position fails.
            if (input.CanSeek && length < 0)
            {
                try
                {
                    length = input.Length - input.Position;
                }
                catch (Exception)
                {
                    length = -1;
                }
            }

            // With nothing to copy, output is returned untouched.
            if (length == 0) return output;

            if (msInput != null)
            {
                if (msOutput != null)
                {
                    // Growing the output first makes its internal buffer large enough for
                    // BlockCopy to write into it.
                    msOutput.SetLength(msOutput.Position + length);
                    Buffer.BlockCopy(msInput.GetBuffer(), (int)msInput.Position, msOutput.GetBuffer(), (int)msOutput.Position, (int)length);
                    msInput.Position += length;
                    msOutput.Position += length;
                }
                else
                {
                    if (output.CanSeek)
                    {
                        try
                        {
                            output.SetLength(output.Position + length);
                        }
                        catch (NotSupportedException) { }
                        catch (IOException) { }
                    }
                    var buffer = msInput.GetBuffer();
                    int offset = (int)msInput.Position, countToRead;
                    var left = (long)length;
                    // Writes in 65,536-byte slices, so 150,000 bytes go out as 65,536, 65,536 and
                    // 18,928.
                    while ((countToRead = (int)Math.Min(left, 65536)) > 0)
                    {
                        output.Write(buffer, offset, countToRead);
                        offset += countToRead;
                        left -= countToRead;
                        totalBytesWritten += countToRead;
                    }
                }
            }
            else if (msOutput != null && length >= 0)
            {
                // Only taken with a known length; SetLength grows the buffer so input can be read
                // into it at the output's position.
                var offset = (int)msOutput.Position;
                msOutput.SetLength(offset + length);
                var buffer = msOutput.GetBuffer();

                int countRead;
                var left = (long)length;
                while ((countRead = input.Read(buffer, offset, (int)Math.Min(left, 65536))) > 0)
                {
                    offset += countRead;
                    left -= countRead;
                    totalBytesWritten += countRead;
                    if (onProgress != null)
                        onProgress(totalBytesWritten);
                }
                msOutput.Position = offset;
            }
            else
            {
                var buffer = new byte[65536];
                int countRead;
                // With an unknown length, reading continues until input returns 0; with a known
                // length, it stops once that many bytes are copied.
                var left = length < 0 ? Int64.MaxValue : length;
                while ((countRead = input.Read(buffer, 0, (int)Math.Min(buffer.Length, left))) > 0)
                {
                    output.Write(buffer, 0, countRead);
                    totalBytesWritten += countRead;
                    left -= countRead;
                    if (onProgress != null)
                        onProgress(totalBytesWritten);
                }
            }

            return output;
        }
    }
}
