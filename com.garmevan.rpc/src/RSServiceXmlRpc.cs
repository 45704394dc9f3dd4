using CookComputing.XmlRpc;

namespace com.garmevan.rpc
{
    /// <summary>
    /// Client proxy for the "reports." methods of the reporting server. As in the service proxy,
    /// each Invoke string must equal the name of the C# method carrying the attribute, not the wire
    /// name.
    /// </summary>
    public class RSServiceXmlRpc : A5ClientXmlRpc
    {
        /// <summary>
        /// Sets no URL or credentials of its own; whatever the base class defaults to is used until
        /// they are assigned.
        /// </summary>
        public RSServiceXmlRpc()
        { }
        /// <summary>
        /// The fourth base argument is always false for this proxy and cannot be chosen by the
        /// caller.
        /// </summary>
        public RSServiceXmlRpc(string url, string username, string password)
            :base(url, username, password, false)
        {
        }

        // Method implementations
        [XmlRpcMethod("reports.Login")]
        public string Login(string password)
        {
            return (string)Invoke("Login", new object[] { password });
        }

        #region Report methods
        /// <summary>
        /// Gets static report request definitions
        /// </summary>
        /// <returns>An xmlrpcstruct containing the requests</returns>
        [XmlRpcMethod("reports.GetStaticReports")]
        public XmlRpcStruct GetStaticReports()
        {
            return (XmlRpcStruct)Invoke("GetStaticReports", new object[] { });
        }

        /// <summary>
        /// Gets a list of report requests
        /// </summary>
        /// <returns></returns>
        [XmlRpcMethod("reports.GetReportRequests")]
        public string[] GetReportRequests()
        {
            return (string[])Invoke("GetReportRequests", new object[] { });
        }

        /// <summary>
        /// Gets an array of report requests in the specified category
        /// </summary>
        /// <param name="category">The category of the report, i.e. AUDITTRAIL, ADVANCED or LEGACY</param>
        /// <returns>An array of Xml encoded report definitions</returns>
        [XmlRpcMethod("reports.GetReportRequestsByCategory")]
        public string[] GetReportRequestsByCategory(string category)
        {
            return (string[])Invoke("GetReportRequestsByCategory", new object[] { category });
        }

        /// <summary>
        /// Generates a report
        /// </summary>
        /// <param name="requestXml">An XML encoded report definition</param>
        /// <returns></returns>
        [XmlRpcMethod("reports.RunReportNow")]
        public string RunReportNow(string requestXml)
        {
            return (string)Invoke("RunReportNow", new object[] { requestXml });
        }

        /// <summary>
        /// Generates a report and emails it to the user
        /// </summary>
        /// <param name="requestXml">The encoded reportrequest</param>
        [XmlRpcMethod("reports.EmailReportNow")]
        public void EmailReportNow(string requestXml)
        {
            // The server's result is discarded. Failures reach the caller only as exceptions
            // thrown by Invoke, such as an XmlRpcFaultException for a server fault.
            Invoke("EmailReportNow", new object[] { requestXml });
        }

        /// <summary>
        /// Creates a new report request
        /// </summary>
        /// <returns></returns>
        [XmlRpcMethod("reports.CreateReportRequest")]
        public string CreateReportRequest(byte[] requestXml)
        {
            // The definition travels as bytes, so XML-RPC.NET base64-encodes it and the XML is
            // carried unchanged rather than escaped as text. RunReportNow and EmailReportNow send
            // theirs as plain strings instead.
            return (string)Invoke("CreateReportRequest", new object[] { requestXml });
        }
        /// <summary>
        /// Takes the definition as bytes in the same way as CreateReportRequest, so both send
        /// identical encodings.
        /// </summary>
        [XmlRpcMethod("reports.UpdateReportRequest")]
        public string UpdateReportRequest(byte[] requestXml)
        {
            return (string)Invoke("UpdateReportRequest", new object[] { requestXml });
        }

        /// <summary>
        /// Deletes a given report request
        /// </summary>
        /// <param name="uid">The unique ID of the report request</param>
        /// <returns></returns>
        [XmlRpcMethod("reports.DeleteReportRequest")]
        public string DeleteReportRequest(string uid)
        {
            return (string)Invoke("DeleteReportRequest", new object[] { uid });
        }

        /// <summary>
        /// Deletes multiple report requests
        /// </summary>
        /// <param name="uids"></param>
        /// <returns></returns>
        [XmlRpcMethod("reports.DeleteReportRequests")]
        public string DeleteReportRequests(string[] uids)
        {
            return (string)Invoke("DeleteReportRequests", new object[] { uids });
        }

        /// <summary>
        /// The string result is passed straight back to the caller without being inspected.
        /// </summary>
        [XmlRpcMethod("reports.RunReportBatch")]
        public string RunReportBatch(string id)
        {
            return (string)Invoke("RunReportBatch", new object[] { id });
        }

        /// <summary>
        /// Sets application settings
        /// </summary>
        /// <param name="nameValues">A collection of settings in an XmlRpcStruct</param>
        /// <returns></returns>
        [XmlRpcMethod("reports.SetAppSettings")]
        public string SetAppSettings(XmlRpcStruct nameValues)
        {
            return (string)Invoke("SetAppSettings", new object[] { nameValues });
        }

        /// <summary>
        /// Gets application settings current connection settings
        /// </summary>
        /// <returns></returns>
        [XmlRpcMethod("reports.GetAppSettings")]
        public XmlRpcStruct GetAppSettings(string[] settingNames)
        {
            return (XmlRpcStruct)Invoke("GetAppSettings", new object[] { settingNames });
        }

        /// <summary>
        /// Runs a data collection pass now
        /// </summary>
        /// <returns></returns>
        [XmlRpcMethod("reports.CollectDataNow")]
        public string CollectDataNow()
        {
            return (string)Invoke("CollectDataNow", new object[] { });
        }

        /// <summary>
        /// Restarts the Reporting Service
        /// </summary>
        /// <returns></returns>
        [XmlRpcMethod("reports.RestartService")]
        public string RestartService()
        {
            return (string)Invoke("RestartService", new object[] { });
        }
        #endregion
    }
}
