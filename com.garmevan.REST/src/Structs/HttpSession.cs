using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using com.garmevan.console.common;

namespace com.garmevan.REST.Structs
{
    [DataContract]
    public class HttpSession
    {
        [DataMember]
        public string Session { get; set; }
        [DataMember]
        public HttpSessionType SessionType { get; set; }
        [DataMember]
        public string Location { get; set; }
        [DataMember]
        public TimeSpan TTL { get; set; }
        [DataMember]
        public string UserId { get; set; }
        [DataMember]
        public string SessionKey { get; set; }

        [DataMember]
        public long? SpeedLimit { get; set; }

        [DataMember]
        public string QueryString { get; set; }

        // keep Expire as a member variable because Dictionary<string,string> Properties
        // is not deserialized correctly if Expire is defined as a property
        [DataMember]
        public DateTime Expire;

        // keep SecondsUntilExpire as a member variable because it needs to be deserialized
        // from listsession result but DateTime does not have a proper constructor
        // also, DateTime is not provided by listsession result
        [DataMember]
        public double SecondsUntilExpire;

        [DataMember]
        public Dictionary<string, string> Properties { get; set; }
    }

    /// <summary>
    /// A session with extra client, runtime and brand download locations.
    /// </summary>
    [DataContract]
    public class HttpTunnelSession : HttpSession
    {
        [DataMember]
        public string ClientVersion { get; set; }

        [DataMember]
        public string JreUri { get; set; }

        [DataMember]
        public string ClientUri { get; set; }

        [DataMember]
        public string BrandUri { get; set; }
    }
}
