/*
 * Runs a short-lived local HTTP listener that waits for a browser redirect and reads one value
 * from its query string: either a one-time session id, or an OAuth authorization code checked
 * against an expected state. Each wait method opens its own HttpListener on the port fixed at
 * construction. It answers every incoming request with the configured HTML page, then inspects the
 * query and either returns, throws or waits for the next request. Both methods give up after ten
 * requests, not after a time span. Cancelling the token stops the listener, which ends the
 * blocking wait.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web;
using NLog;

namespace com.garmevan.console.common {

    public class InMemoryHttpServer {
        /// <summary>
        /// Query keys and values looked for on the redirect URL; the session-id key must carry a
        /// real id, and the placeholder text arriving unchanged is treated as an error.
        /// </summary>
        public const string ONCE_OFF_SESSIONID_QUERYKEY = "once-off-session-id";
        public const string ONCE_OFF_SESSIONID_PLACEHOLDER = "[[session_id]]";
        public const string ASK_ERROR_IN_URL_QUERYKEY = "add-error-in-url";
        public const string PLATFORM_ERROR_STATUS_QUERYKEY = "error_status";
        public const string PLATFORM_ERROR_MESSAGE_QUERYKEY = "error_message";
        public const string AUTH0_CODE_QUERYKEY = "code";
        public const string AUTH0_STATE_QUERYKEY = "state";
        public const string AUTH0_ERROR_QUERYKEY = "error";
        public const string AUTH0_ERROR_DESC_QUERYKEY = "error_description";

        /// <summary>
        /// Fixed for the object's lifetime, so every listener it opens and every address it reports
        /// use this same port.
        /// </summary>
        private readonly int _port;
        /// <summary>
        /// Sent back as the body of every request the listener receives; when null or empty, no
        /// body is written.
        /// </summary>
        private readonly string _responseHtml;
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Picks a free loopback port at construction time via GetRandomAvailableTcpPort.
        /// </summary>
        public InMemoryHttpServer(string responseHtml) {
            _port = GetRandomAvailableTcpPort();
            _responseHtml = responseHtml;
        }

        public InMemoryHttpServer(int port, string responseHtml) {
            _port = port;
            _responseHtml = responseHtml;
        }

        public string GetListenAddress() => $"http://localhost:{_port}";

        /// <summary>
        /// Start in-memory http listener to read the once-off session-id from the url.
        /// </summary>
        /// <param name="cancellationToken">cancellation token to break out of listening loop</param>
        /// <exception cref="TimeoutException">raised if maxAttempts has been exceeded (something is wrong)</exception>
        /// <exception cref="HttpException">raised if a url contains an error</exception>
        /// <exception cref="OperationCanceledException">raised if user cancels the operations (ui related)</exception>
        public string WaitForOnceOffSessionId(CancellationToken cancellationToken) {
            HttpListener listener = new HttpListener();

            // Stopping the listener when the token is cancelled is what ends the blocking
            // GetContext call below.
            cancellationToken.Register(() => {
                if (cancellationToken.IsCancellationRequested && listener != null) {
                    try { listener.Stop(); }
                    finally { listener = null; }
                }
            }, true);

            string listenAddress = GetListenAddress();
            listenAddress += listenAddress.EndsWith("/") ? "" : "/";

            _logger.Debug("In-memory http server listening on address {0}", listenAddress);
            listener.Prefixes.Add(listenAddress);
            listener.Start();

            // Counts requests, not time: any request, including one without the expected key, uses
            // an attempt, and the eleventh pass through the loop throws.
            int attempts = 0;
            HttpListenerContext context;

            while(true) {
                if (attempts >= 10) {
                    string error = $"Unsupported workflow, the in-memory listener attempted to read session {attempts} times.";
                    _logger.Error(error);
                    throw new TimeoutException(error); // too many attempts, something isn't right
                }

                attempts++;
                // Blocks until a request arrives or the listener is stopped; on cancellation this
                // method returns null rather than throwing.
                context = listener.GetContext();

                // Support user cancelling operation
                if (cancellationToken.IsCancellationRequested || context == null)
                    return null;

                // Obtain a response object
                if (context.Request.InputStream != null) {
                    // The request body is read to the end and discarded; only the query string is
                    // used.
                    var netBrowserHttpRequestString = new System.IO.StreamReader(context.Request.InputStream).ReadToEnd();
                    context.Request.InputStream.Close();
                }

                // The page is written before the query is examined, so the browser receives it
                // even when the method then throws or keeps waiting; closing the output stream
                // ends the response body.
                if (!string.IsNullOrEmpty(_responseHtml)) {
                    using (System.IO.Stream output = context.Response.OutputStream) {
                        System.IO.StreamWriter write = new System.IO.StreamWriter(output);
                        write.Write(_responseHtml);
                        write.Close();
                    }
                }

                // Check for errors first
                if (context.Request.QueryString.Get(ASK_ERROR_IN_URL_QUERYKEY) != null && (context.Request.QueryString.Get(PLATFORM_ERROR_STATUS_QUERYKEY) != null || context.Request.QueryString.Get(PLATFORM_ERROR_MESSAGE_QUERYKEY) != null)) {
                    // Raised only when the ask-error key comes together with a status or a
                    // message; e.g. add-error-in-url=1&error_status=401&error_message=Denied
                    // throws HttpException "Denied\nStatus: 401", and an absent part shows as
                    // empty text.
                    string status = context.Request.QueryString.Get(PLATFORM_ERROR_STATUS_QUERYKEY);
                    string message = context.Request.QueryString.Get(PLATFORM_ERROR_MESSAGE_QUERYKEY);
                    string errorMessage = $"{message}\nStatus: {status}";
                    _logger.Error(errorMessage);
                    throw new HttpException(errorMessage);
                }

                // A request without the session key is skipped and the loop waits for the next
                // one.
                string sessionId = context.Request.QueryString.Get(ONCE_OFF_SESSIONID_QUERYKEY);
                if (sessionId == null)
                    continue;

                // The literal placeholder means the URL template was never filled in, so it is
                // rejected; any other value is returned as the session id.
                switch(sessionId) {
                    case ONCE_OFF_SESSIONID_PLACEHOLDER:
                        string unexpectedUrlFormatError = "Unexpected url format. Expected session-id but found placeholder '[[session_id]]' in the url";
                        _logger.Error(unexpectedUrlFormatError);
                        throw new HttpException(unexpectedUrlFormatError);
                    default:
                        return sessionId;
                }
            }
        }

        /// <summary>
        /// Listens for the Auth0 OAuth redirect and returns the authorization code.
        /// </summary>
        /// <param name="cancellationToken">Token to cancel the operation (e.g., user closes dialog).</param>
        /// <param name="expectedState">The state parameter that was sent with the authorization request. Returned response is verified.</param>
        /// <returns>The authorization code from Auth0.</returns>
        /// <exception cref="TimeoutException">Raised if max attempts exceeded without receiving code.</exception>
        /// <exception cref="Auth0Exception">Raised if the callback URL contains an OAuth error.</exception>
        public string WaitForAuth0Callback(CancellationToken cancellationToken, string expectedState) {
            // Same listener set-up as WaitForOnceOffSessionId, but here cancellation surfaces as
            // OperationCanceledException instead of a null result.
            HttpListener listener = new HttpListener();

            cancellationToken.Register(() => {
                if (cancellationToken.IsCancellationRequested && listener != null) {
                    try { listener.Stop(); }
                    finally { listener = null; }
                }
            }, true);

            string listenAddress = GetListenAddress();
            listenAddress += listenAddress.EndsWith("/") ? "" : "/";

            _logger.Debug("Auth0 callback server listening on address {0}", listenAddress);
            listener.Prefixes.Add(listenAddress);
            listener.Start();

            int attempts = 0;

            while (true) {
                if (attempts >= 10) {
                    string timeoutError = $"Timed out waiting for Auth0 callback after {attempts} attempts.";
                    _logger.Error(timeoutError);
                    throw new TimeoutException(timeoutError);
                }

                attempts++;
                HttpListenerContext context;
                // Once the cancellation callback stops the listener, GetContext fails; while
                // cancellation is requested that failure becomes OperationCanceledException, and
                // any other listener failure propagates unchanged.
                try {
                    context = listener.GetContext();
                }
                catch (HttpListenerException) when (cancellationToken.IsCancellationRequested) {
                    throw new OperationCanceledException();
                }

                if (cancellationToken.IsCancellationRequested || context == null)
                    throw new OperationCanceledException();

                if (context.Request.InputStream != null) {
                    new System.IO.StreamReader(context.Request.InputStream).ReadToEnd();
                    context.Request.InputStream.Close();
                }

                if (!string.IsNullOrEmpty(_responseHtml)) {
                    using (System.IO.Stream output = context.Response.OutputStream) {
                        System.IO.StreamWriter write = new System.IO.StreamWriter(output);
                        write.Write(_responseHtml);
                        write.Close();
                    }
                }

                NameValueCollection query = context.Request.QueryString;

                // Check for OAuth error
                string error = query.Get(AUTH0_ERROR_QUERYKEY);
                // The OAuth error is checked before the code, so a URL carrying both throws;
                // error_description is preferred as the message and the bare error is the
                // fallback, e.g. error=access_denied alone throws with "access_denied".
                if (!string.IsNullOrEmpty(error)) {
                    string errorDesc = query.Get(AUTH0_ERROR_DESC_QUERYKEY) ?? error;
                    _logger.Error("Auth0 callback error: {0} — {1}", error, errorDesc);
                    throw new Auth0Exception(errorDesc);
                }

                string code = query.Get(AUTH0_CODE_QUERYKEY);
                // Only a non-blank code ends the wait; a request without one loops again. The
                // state must then be present and equal expectedState by exact ordinal comparison,
                // or Auth0Exception is thrown and the code is never returned.
                if (!string.IsNullOrWhiteSpace(code)) {
                    string state = query.Get(AUTH0_STATE_QUERYKEY);
                    if (string.IsNullOrEmpty(state) || state != expectedState) {
                        string stateError = "Auth0 callback state mismatch — possible CSRF attack.";
                        _logger.Error(stateError);
                        throw new Auth0Exception(stateError, true);
                    }

                    return code;
                }
            }
        }

        /// <summary>
        /// Gets a random unused port for the in-memory http listener.
        /// </summary>
        public static int GetRandomAvailableTcpPort() {
            // Port 0 asks the OS to assign a free loopback port; the temporary listener is stopped
            // right after reading it so the port can be handed to HttpListener.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
