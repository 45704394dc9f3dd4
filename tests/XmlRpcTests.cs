using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using com.garmevan.rpc;
using CookComputing.XmlRpc;
using Xunit;

namespace tests
{
    public class XmlRpcTests
    {
        /// <summary>
        /// A one-request XML-RPC server on loopback; it hands the decoded call to answer and sends
        /// back what answer returns (status, body).
        /// </summary>
        private static string Serve(Func<HttpListenerRequest, string, object[], (int, string)> answer, out Task done)
        {
            int port;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            string url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(url);
            listener.Start();
            done = Task.Run(() =>
            {
                var context = listener.GetContext();
                XmlRpcSerializer.DeserializeRequest(context.Request.InputStream, out string method, out object[] args);
                var (status, body) = answer(context.Request, method, args);
                context.Response.StatusCode = status;
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.KeepAlive = false;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
                listener.Stop();
            });
            return url;
        }

        [Fact]
        public void SPLoginRoundTripsThroughTheServiceWrapper()
        {
            string seenMethod = null, seenAuth = null;
            string url = Serve((request, method, args) =>
            {
                seenMethod = method;
                seenAuth = request.Headers["Authorization"];
                var result = new XmlRpcStruct { { "admin", true }, { "rights", new[] { "service.GetFileServers" } }, { "Version", "19.3.0" } };
                return (200, XmlRpcSerializer.SerializeResponse(result));
            }, out Task done);

            var rpc = new NSServiceXmlRPC(url, "admin", "secret");
            IAsyncResult res = rpc.BeginSPLogin(null, null);
            XmlRpcStruct login = rpc.EndSPLogin(res);
            done.Wait();

            Assert.Equal("service.SPLogin", seenMethod);
            Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:secret")), seenAuth);
            Assert.True((bool)login["admin"]);
            Assert.Equal(new[] { "service.GetFileServers" }, login["rights"] as string[]);
        }

        [Fact]
        public void FaultsAndUnauthorisedAnswersRaiseTheExceptionsCallersCatch()
        {
            string url = Serve((r, m, a) => (200, XmlRpcSerializer.SerializeFault(4, "Unknown Username or Incorrect Password")), out Task done);
            var fault = Assert.Throws<XmlRpcFaultException>(() => new NSServiceXmlRPC(url, "u", "p").getGroups(""));
            done.Wait();
            Assert.Equal("Unknown Username or Incorrect Password", fault.FaultString);

            url = Serve((r, m, a) => (401, xmlrpc.ExceptionMessages.SessionExpired), out done);
            var expired = Assert.Throws<xmlrpc.XmlRpcUnauthorizedException>(() => new NSServiceXmlRPC(url, "u", "p").getGroups(""));
            done.Wait();
            Assert.True(xmlrpc.ExceptionMessages.IsSessionExpired(expired.Message));
        }
    }
}
