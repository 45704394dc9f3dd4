// Stand-in for the XML-RPC client library the console was built on (not served by any package
// registry): a small working replacement with only the members the console calls.
using System;
using System.Collections;

namespace CookComputing.XmlRpc
{
    /// <summary>An XML-RPC struct: member name to value. A missing key reads as null.</summary>
    public class XmlRpcStruct : Hashtable
    {
        public XmlRpcStruct()
        {
        }
    }

    /// <summary>Per-call options for BeginInvoke.</summary>
    public class InvokeOptions
    {
        public bool DisableHttpAutoRedirect { get; set; }
    }

    /// <summary>Gives the wire name of a proxy method; without a name the C# name is used.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class XmlRpcMethodAttribute : Attribute
    {
        public XmlRpcMethodAttribute()
        {
        }

        public XmlRpcMethodAttribute(string method)
        {
            Method = method;
        }

        public string Method { get; set; }
    }

    public enum MappingAction
    {
        Error,
        Ignore
    }

    /// <summary>
    /// Marks types whose null members are left out. The encoder always leaves null members out,
    /// so the attribute is only descriptive here.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Field | AttributeTargets.Property)]
    public class XmlRpcMissingMappingAttribute : Attribute
    {
        public XmlRpcMissingMappingAttribute(MappingAction action)
        {
            Action = action;
        }

        public MappingAction Action { get; }
    }

    /// <summary>Marks calls whose telemetry is hidden; the library itself does nothing with it.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class XmlRpcHideTelemetryAttribute : Attribute
    {
    }
}
