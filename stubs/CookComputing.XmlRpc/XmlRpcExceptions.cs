// Stand-in for the XML-RPC client library the console was built on (not served by any package
// registry): a small working replacement with only the members the console calls.
using System;
using CookComputing.XmlRpc;

namespace CookComputing.XmlRpc
{
    public class XmlRpcException : ApplicationException
    {
        public XmlRpcException()
        {
        }

        public XmlRpcException(string message)
            : base(message)
        {
        }

        public XmlRpcException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>The server answered with a &lt;fault&gt;; the message is the server's fault text.</summary>
    public class XmlRpcFaultException : XmlRpcException
    {
        public XmlRpcFaultException(int faultCode, string faultString)
            : base(faultString)
        {
            FaultCode = faultCode;
            FaultString = faultString;
        }

        public int FaultCode { get; }

        public string FaultString { get; }
    }

    /// <summary>The server answered with an HTTP status other than 2xx.</summary>
    public class XmlRpcServerException : XmlRpcException
    {
        public XmlRpcServerException(string message)
            : base(message)
        {
        }

        public XmlRpcServerException(string message, int httpStatusCode, string location)
            : base(message)
        {
            HttpStatusCode = httpStatusCode;
            Location = location;
        }

        public int HttpStatusCode { get; }

        /// <summary>The Location header of the answer, if it had one.</summary>
        public string Location { get; }
    }

    /// <summary>The request or answer was not well-formed XML-RPC.</summary>
    public class XmlRpcIllFormedXmlException : XmlRpcException
    {
        public XmlRpcIllFormedXmlException(string message)
            : base(message)
        {
        }

        public XmlRpcIllFormedXmlException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

namespace xmlrpc
{
    /// <summary>
    /// The server answered HTTP 401. Message is the status description, followed by ": " and the
    /// body when the body is non-empty plain text.
    /// </summary>
    public class XmlRpcUnauthorizedException : XmlRpcServerException
    {
        public XmlRpcUnauthorizedException(string message)
            : this(message, 401)
        {
        }

        public XmlRpcUnauthorizedException(string message, int httpStatusCode)
            : base(message, httpStatusCode, null)
        {
        }
    }
}
