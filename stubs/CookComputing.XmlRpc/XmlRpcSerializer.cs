// Stand-in for the XML-RPC client library the console was built on (not served by any package
// registry): a small working replacement with only the members the console calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace CookComputing.XmlRpc
{
    /// <summary>
    /// Encodes and decodes XML-RPC calls and answers. Values are encoded by their runtime type and
    /// decoded untyped; ConvertTo then shapes a decoded value into a declared type.
    /// </summary>
    public static class XmlRpcSerializer
    {
        private const string DateFormat = "yyyyMMdd'T'HH:mm:ss";
        private const int MaxDepth = 100;

        private static readonly string[] LocalDateFormats =
        {
            "yyyyMMdd'T'HH:mm:ss", "yyyyMMdd'T'HH:mm:ss.FFFFFFF", "yyyy-MM-dd'T'HH:mm:ss",
            "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF", "yyyyMMdd'T'HHmmss"
        };

        private static readonly string[] ZonedDateFormats = LocalDateFormats
            .SelectMany(f => new[] { f + "'Z'", f + "zzz", f + "zz" }).ToArray();

        public static string SerializeRequest(string wireMethod, object[] args)
        {
            var sb = new StringBuilder("<?xml version=\"1.0\"?><methodCall><methodName>");
            sb.Append(Escape(wireMethod)).Append("</methodName><params>");
            foreach (object arg in args ?? new object[0])
            {
                sb.Append("<param>");
                WriteValue(sb, arg, 0);
                sb.Append("</param>");
            }
            return sb.Append("</params></methodCall>").ToString();
        }

        public static string SerializeResponse(object value)
        {
            var sb = new StringBuilder("<?xml version=\"1.0\"?><methodResponse><params><param>");
            WriteValue(sb, value, 0);
            return sb.Append("</param></params></methodResponse>").ToString();
        }

        public static string SerializeFault(int code, string message)
        {
            var fault = new XmlRpcStruct { ["faultCode"] = code, ["faultString"] = message ?? "" };
            var sb = new StringBuilder("<?xml version=\"1.0\"?><methodResponse><fault>");
            WriteValue(sb, fault, 0);
            return sb.Append("</fault></methodResponse>").ToString();
        }

        public static object DeserializeResponse(Stream xml, Type returnType)
        {
            XElement root = Load(xml, "methodResponse");
            XElement fault = root.Element("fault");
            if (fault != null)
            {
                var info = DecodeValue(Required(fault, "value"), 0) as XmlRpcStruct;
                if (info == null)
                {
                    throw new XmlRpcIllFormedXmlException("fault does not contain a struct");
                }
                int code;
                try
                {
                    code = Convert.ToInt32(info["faultCode"] ?? 0, CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    code = 0;
                }
                throw new XmlRpcFaultException(code, Convert.ToString(info["faultString"], CultureInfo.InvariantCulture));
            }
            XElement value = root.Element("params")?.Element("param")?.Element("value");
            return value == null ? null : ConvertTo(DecodeValue(value, 0), returnType);
        }

        public static void DeserializeRequest(Stream xml, out string wireMethod, out object[] args)
        {
            XElement root = Load(xml, "methodCall");
            wireMethod = Required(root, "methodName").Value.Trim();
            XElement parameters = root.Element("params");
            args = parameters == null
                ? new object[0]
                : parameters.Elements("param").Select(p => DecodeValue(Required(p, "value"), 0)).ToArray();
        }

        /// <summary>Converts an untyped decoded value to the given type (see the class summary).</summary>
        public static object ConvertTo(object value, Type type)
        {
            if (type == null || type == typeof(object))
            {
                return value;
            }
            if (type == typeof(void) || value == null)
            {
                return null;
            }
            Type valueType = value.GetType();
            if (type.IsArray && valueType != type && value is IList list)
            {
                Type elementType = type.GetElementType();
                Array result = Array.CreateInstance(elementType, list.Count);
                for (int i = 0; i < list.Count; i++)
                {
                    result.SetValue(ConvertTo(list[i], elementType), i);
                }
                return result;
            }
            if (type.IsInstanceOfType(value))
            {
                return value;
            }
            type = Nullable.GetUnderlyingType(type) ?? type;
            try
            {
                if (type.IsEnum)
                {
                    return value is string name
                        ? Enum.Parse(type, name, true)
                        : Enum.ToObject(type, Convert.ChangeType(value, Enum.GetUnderlyingType(type), CultureInfo.InvariantCulture));
                }
                if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type))
                {
                    return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
                }
            }
            catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException || e is ArgumentException)
            {
                throw new XmlRpcException("Cannot convert " + valueType.Name + " to " + type.Name, e);
            }
            if (value is IDictionary dict && !type.IsAbstract && !type.IsInterface
                && (type.IsValueType || type.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null) != null))
            {
                return ToObject(dict, type);
            }
            throw new XmlRpcException("Cannot convert " + valueType.Name + " to " + type.Name);
        }

        private static object ToObject(IDictionary dict, Type type)
        {
            object target = Activator.CreateInstance(type, true);
            foreach (MemberInfo member in type.GetMembers(BindingFlags.Public | BindingFlags.Instance))
            {
                var field = member as FieldInfo;
                var property = member as PropertyInfo;
                // A public member whose name matches no key, even ignoring case, keeps its default
                // here and raises no error; XML-RPC.NET throws on a struct member missing from the
                // answer unless the member or type carries
                // XmlRpcMissingMapping(MappingAction.Ignore).
                if ((field == null || field.IsInitOnly)
                    && (property == null || property.GetSetMethod() == null || property.GetIndexParameters().Length > 0))
                {
                    continue;
                }
                object key = dict.Contains(member.Name)
                    ? member.Name
                    : dict.Keys.Cast<object>().FirstOrDefault(k => string.Equals(k?.ToString(), member.Name, StringComparison.OrdinalIgnoreCase));
                if (key == null)
                {
                    continue;
                }
                object value = ConvertTo(dict[key], field?.FieldType ?? property.PropertyType);
                if (field != null)
                {
                    field.SetValue(target, value);
                }
                else
                {
                    property.SetValue(target, value, null);
                }
            }
            return target;
        }

        private static void WriteValue(StringBuilder sb, object value, int depth)
        {
            if (depth > MaxDepth)
            {
                throw new XmlRpcException("Value is nested too deeply (cyclic reference?)");
            }
            sb.Append("<value>");
            switch (value)
            {
                case null:
                    sb.Append("<nil/>");
                    break;
                case string s:
                    sb.Append("<string>").Append(Escape(s)).Append("</string>");
                    break;
                case char c:
                    sb.Append("<string>").Append(Escape(c.ToString())).Append("</string>");
                    break;
                case bool b:
                    sb.Append("<boolean>").Append(b ? "1" : "0").Append("</boolean>");
                    break;
                case Enum _:
                case int _:
                case short _:
                case byte _:
                case sbyte _:
                case ushort _:
                case uint _:
                case long _:
                case ulong _:
                    WriteInteger(sb, value);
                    break;
                case double _:
                case float _:
                case decimal _:
                    double d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    sb.Append("<double>").Append(d.ToString("R", CultureInfo.InvariantCulture)).Append("</double>");
                    break;
                case DateTime dt:
                    sb.Append("<dateTime.iso8601>").Append(dt.ToString(DateFormat, CultureInfo.InvariantCulture)).Append("</dateTime.iso8601>");
                    break;
                case byte[] bytes:
                    sb.Append("<base64>").Append(Convert.ToBase64String(bytes)).Append("</base64>");
                    break;
                case IDictionary dict:
                    sb.Append("<struct>");
                    foreach (DictionaryEntry entry in dict)
                    {
                        WriteMember(sb, entry.Key.ToString(), entry.Value, depth);
                    }
                    sb.Append("</struct>");
                    break;
                case IEnumerable items:
                    sb.Append("<array><data>");
                    foreach (object item in items)
                    {
                        WriteValue(sb, item, depth + 1);
                    }
                    sb.Append("</data></array>");
                    break;
                default:
                    WriteObject(sb, value, depth);
                    break;
            }
            sb.Append("</value>");
        }

        private static void WriteInteger(StringBuilder sb, object value)
        {
            decimal n = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            string tag = n >= int.MinValue && n <= int.MaxValue ? "i4" : "i8";
            sb.Append('<').Append(tag).Append('>').Append(n.ToString(CultureInfo.InvariantCulture)).Append("</").Append(tag).Append('>');
        }

        /// <summary>Any other object becomes a struct of its public fields and readable properties; null members are left out.</summary>
        private static void WriteObject(StringBuilder sb, object value, int depth)
        {
            sb.Append("<struct>");
            Type type = value.GetType();
            foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                WriteMember(sb, field.Name, field.GetValue(value), depth, true);
            }
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.GetGetMethod() != null && property.GetIndexParameters().Length == 0)
                {
                    WriteMember(sb, property.Name, property.GetValue(value, null), depth, true);
                }
            }
            sb.Append("</struct>");
        }

        /// <summary>
        /// Public fields and properties of plain objects are sent with skipNull set, so a null
        /// member is always dropped whatever XmlRpcMissingMapping says; XML-RPC.NET instead throws
        /// for a null member unless the mapping is MappingAction.Ignore.
        /// </summary>
        private static void WriteMember(StringBuilder sb, string name, object value, int depth, bool skipNull = false)
        {
            if (value == null && skipNull)
            {
                return;
            }
            sb.Append("<member><name>").Append(Escape(name)).Append("</name>");
            WriteValue(sb, value, depth + 1);
            sb.Append("</member>");
        }

        private static string Escape(string s)
        {
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\r", "&#13;");
        }

        private static XElement Load(Stream xml, string rootName)
        {
            XDocument doc;
            try
            {
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using (XmlReader reader = XmlReader.Create(xml, settings))
                {
                    doc = XDocument.Load(reader, LoadOptions.PreserveWhitespace);
                }
            }
            catch (XmlException e)
            {
                throw new XmlRpcIllFormedXmlException("Not well-formed XML: " + e.Message, e);
            }
            if (doc.Root == null || doc.Root.Name.LocalName != rootName)
            {
                throw new XmlRpcIllFormedXmlException("Expected a " + rootName + " element");
            }
            return doc.Root;
        }

        private static XElement Required(XElement parent, string name)
        {
            return parent.Element(name) ?? throw new XmlRpcIllFormedXmlException(parent.Name.LocalName + " has no " + name + " element");
        }

        private static object DecodeValue(XElement value, int depth)
        {
            if (depth > MaxDepth)
            {
                throw new XmlRpcIllFormedXmlException("Value is nested too deeply");
            }
            XElement typed = value.Elements().FirstOrDefault();
            if (typed == null)
            {
                return value.Value;
            }
            string text = typed.Value;
            try
            {
                switch (typed.Name.LocalName)
                {
                    case "i4":
                    case "int":
                        return int.Parse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
                    case "i8":
                        return long.Parse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
                    case "boolean":
                        string b = text.Trim();
                        return b == "1" || b.Equals("true", StringComparison.OrdinalIgnoreCase);
                    case "string":
                        return text;
                    case "double":
                        return double.Parse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
                    case "dateTime.iso8601":
                        return ParseDate(text.Trim());
                    case "base64":
                        return Convert.FromBase64String(new string(text.Where(ch => !char.IsWhiteSpace(ch)).ToArray()));
                    case "nil":
                        return null;
                    case "struct":
                        var result = new XmlRpcStruct();
                        foreach (XElement member in typed.Elements("member"))
                        {
                            result[Required(member, "name").Value] = DecodeValue(Required(member, "value"), depth + 1);
                        }
                        return result;
                    case "array":
                        return TypedArray(Required(typed, "data").Elements("value").Select(v => DecodeValue(v, depth + 1)).ToList());
                    default:
                        throw new XmlRpcIllFormedXmlException("Unsupported value type <" + typed.Name.LocalName + ">");
                }
            }
            catch (FormatException e)
            {
                throw new XmlRpcIllFormedXmlException("Invalid <" + typed.Name.LocalName + "> value: " + text, e);
            }
            catch (OverflowException e)
            {
                throw new XmlRpcIllFormedXmlException("Invalid <" + typed.Name.LocalName + "> value: " + text, e);
            }
        }

        private static DateTime ParseDate(string text)
        {
            if (DateTime.TryParseExact(text, LocalDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime local))
            {
                return local;
            }
            return DateTime.ParseExact(text, ZonedDateFormats, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }

        /// <summary>string[], int[], XmlRpcStruct[]... when all items share one type, otherwise object[].</summary>
        private static Array TypedArray(List<object> items)
        {
            Type type = items.Count > 0 && items[0] != null ? items[0].GetType() : typeof(object);
            if (items.Any(item => item == null || item.GetType() != type))
            {
                type = typeof(object);
            }
            Array result = Array.CreateInstance(type, items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                result.SetValue(items[i], i);
            }
            return result;
        }
    }
}
