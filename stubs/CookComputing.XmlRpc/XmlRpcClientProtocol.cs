// Stand-in for the XML-RPC client library the console was built on (not served by any package
// registry): a small working replacement with only the members the console calls.
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using xmlrpc;

namespace CookComputing.XmlRpc
{
    /// <summary>
    /// Base class of XML-RPC proxies. A proxy method passes its own C# name to Invoke; the wire
    /// name and the return type come from that method's [XmlRpcMethod] attribute and signature.
    /// </summary>
    public class XmlRpcClientProtocol : Component
    {
        private static readonly ConcurrentDictionary<Tuple<Type, string>, MethodInfo> MethodCache =
            new ConcurrentDictionary<Tuple<Type, string>, MethodInfo>();

        private static bool defaultKeepAlive = true;

        public XmlRpcClientProtocol()
        {
            Headers = new WebHeaderCollection();
            KeepAlive = defaultKeepAlive;
            Timeout = 100000;
        }

        public string Url { get; set; }

        public WebHeaderCollection Headers { get; }

        public string UserAgent { get; set; }

        /// <summary>Kept for compatibility; requests are always sent unindented.</summary>
        public bool UseIndentation { get; set; }

        public string ConnectionGroupName { get; set; }

        public bool KeepAlive { get; set; }

        /// <summary>Request timeout in milliseconds.</summary>
        public int Timeout { get; set; }

        /// <summary>Sets the KeepAlive default for instances created afterwards.</summary>
        public static void SetDefaultKeepAlive(bool keepAlive)
        {
            defaultKeepAlive = keepAlive;
        }

        public object Invoke(string methodName, object[] args)
        {
            return Prepare(GetType(), methodName, args, null)();
        }

        public IAsyncResult BeginInvoke(string methodName, object[] args, object clientObj)
        {
            return BeginInvoke(methodName, args, clientObj, null, null, null);
        }

        public IAsyncResult BeginInvoke(string methodName, object[] args, object clientObj, AsyncCallback callback, object asyncState)
        {
            return BeginInvoke(methodName, args, clientObj, callback, asyncState, null);
        }

        /// <summary>Runs the call on a worker; the returned task is the IAsyncResult.</summary>
        public IAsyncResult BeginInvoke(string methodName, object[] args, object clientObj, AsyncCallback callback,
            object asyncState, InvokeOptions options)
        {
            Func<object> call = Prepare(clientObj?.GetType() ?? GetType(), methodName, args, options);
            // Unlike XML-RPC.NET, whose BeginInvoke returns its own XmlRpcAsyncResult, this stub
            // runs the call on a thread-pool task and returns that task. EndInvoke therefore
            // accepts only such a task and throws ArgumentException for any other IAsyncResult.
            Task<object> task = Task.Factory.StartNew(_ => call(), asyncState, CancellationToken.None,
                TaskCreationOptions.DenyChildAttach, TaskScheduler.Default);
            if (callback != null)
            {
                task.ContinueWith(t => callback(t), TaskScheduler.Default);
            }
            return task;
        }

        /// <summary>Waits for the call and returns its result, or rethrows its exception unwrapped.</summary>
        public object EndInvoke(IAsyncResult asr)
        {
            if (!(asr is Task<object> task))
            {
                throw new ArgumentException("IAsyncResult was not returned by BeginInvoke", nameof(asr));
            }
            return task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Encodes the call and builds the request now (so header changes made later do not leak
        /// in); the returned function sends it and decodes the answer.
        /// </summary>
        private Func<object> Prepare(Type proxyType, string methodName, object[] args, InvokeOptions options)
        {
            MethodInfo method = FindMethod(proxyType, methodName);
            string wireName = method?.GetCustomAttribute<XmlRpcMethodAttribute>().Method;
            if (string.IsNullOrEmpty(wireName))
            {
                wireName = methodName;
            }
            Type returnType = method?.ReturnType ?? typeof(object);
            byte[] body = Encoding.UTF8.GetBytes(XmlRpcSerializer.SerializeRequest(wireName, args));

            var request = (HttpWebRequest)WebRequest.Create(Url);
            request.Method = "POST";
            request.ContentType = "text/xml";
            request.ContentLength = body.Length;
            request.KeepAlive = KeepAlive;
            request.ConnectionGroupName = ConnectionGroupName;
            request.Timeout = Timeout;
            request.ReadWriteTimeout = Timeout;
            request.AllowAutoRedirect = !(options?.DisableHttpAutoRedirect ?? false);
            foreach (string name in Headers.AllKeys)
            {
                SetHeader(request, name, Headers[name]);
            }
            if (UserAgent != null)
            {
                request.UserAgent = UserAgent;
            }
            return () => Send(request, body, returnType);
        }

        private static MethodInfo FindMethod(Type type, string methodName)
        {
            return MethodCache.GetOrAdd(Tuple.Create(type, methodName), key =>
            {
                const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
                for (Type t = key.Item1; t != null; t = t.BaseType)
                {
                    foreach (MethodInfo m in t.GetMethods(flags))
                    {
                        if (m.Name == key.Item2 && m.IsDefined(typeof(XmlRpcMethodAttribute), true))
                        {
                            return m;
                        }
                    }
                }
                return null;
            });
        }

        private static void SetHeader(HttpWebRequest request, string name, string value)
        {
            try
            {
                request.Headers[name] = value;
            }
            catch (ArgumentException)
            {
                // Restricted headers must go through their properties; the rest are left out.
                if (name.Equals("Accept", StringComparison.OrdinalIgnoreCase))
                {
                    request.Accept = value;
                }
                else if (name.Equals("User-Agent", StringComparison.OrdinalIgnoreCase))
                {
                    request.UserAgent = value;
                }
                else if (name.Equals("Referer", StringComparison.OrdinalIgnoreCase))
                {
                    request.Referer = value;
                }
            }
        }

        private static object Send(HttpWebRequest request, byte[] body, Type returnType)
        {
            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(body, 0, body.Length);
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response is HttpWebResponse errorResponse)
            {
                response = errorResponse;
            }
            using (response)
            {
                int status = (int)response.StatusCode;
                if (status == 401)
                {
                    string text = ReadBody(response);
                    string contentType = response.ContentType ?? "";
                    bool plain = contentType.Length == 0 || contentType.StartsWith("text/plain", StringComparison.OrdinalIgnoreCase);
                    string message = Describe(response);
                    if (plain && !string.IsNullOrWhiteSpace(text))
                    {
                        message += ": " + text.Trim();
                    }
                    throw new XmlRpcUnauthorizedException(message, status);
                }
                if (status < 200 || status > 299)
                {
                    throw new XmlRpcServerException(Describe(response), status, response.Headers["Location"]);
                }
                using (Stream stream = OpenBody(response))
                {
                    return XmlRpcSerializer.DeserializeResponse(stream, returnType);
                }
            }
        }

        private static string Describe(HttpWebResponse response)
        {
            return string.IsNullOrEmpty(response.StatusDescription)
                ? "HTTP " + (int)response.StatusCode
                : response.StatusDescription;
        }

        private static string ReadBody(HttpWebResponse response)
        {
            try
            {
                using (var reader = new StreamReader(OpenBody(response), Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (Exception e) when (e is IOException || e is WebException || e is InvalidDataException)
            {
                return "";
            }
        }

        /// <summary>The whole body, inflated when Content-Encoding is deflate (zlib-wrapped or raw) or gzip.</summary>
        private static Stream OpenBody(HttpWebResponse response)
        {
            var buffer = new MemoryStream();
            using (Stream raw = response.GetResponseStream())
            {
                raw.CopyTo(buffer);
            }
            byte[] data = buffer.ToArray();
            string encoding = (response.Headers["Content-Encoding"] ?? "").Trim().ToLowerInvariant();
            if (encoding == "gzip")
            {
                return new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
            }
            if (encoding == "deflate")
            {
                int skip = data.Length >= 2 && data[0] == 0x78 ? 2 : 0;
                return new DeflateStream(new MemoryStream(data, skip, data.Length - skip), CompressionMode.Decompress);
            }
            return new MemoryStream(data);
        }
    }
}
