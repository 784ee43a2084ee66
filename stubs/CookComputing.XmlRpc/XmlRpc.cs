// Stand-in for CookComputing.XmlRpc (XML-RPC.NET), the XML-RPC client through which SiteConnector
// calls the provider's service. That library is not served, so this holds only the members the
// project calls: a proxy made for an interface posts each [XmlRpcMethod] call as a methodCall to
// Url and turns the methodResponse into the declared return type.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Xml;

namespace CookComputing.XmlRpc
{
    /// <summary>
    /// Names the struct member a field is sent and read under.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class XmlRpcMemberAttribute : Attribute
    {
        public XmlRpcMemberAttribute(string member)
        {
            Member = member;
        }

        public string Member { get; private set; }
    }

    /// <summary>
    /// Names the remote method an interface method calls; Hidden marks a method that is not mapped.
    /// </summary>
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

        public string Method { get; private set; }
        public bool Hidden { get; set; }
    }

    /// <summary>
    /// The fault a server answered instead of a result.
    /// </summary>
    public class XmlRpcFaultException : Exception
    {
        public XmlRpcFaultException(int faultCode, string faultString) : base(faultString)
        {
            FaultCode = faultCode;
            FaultString = faultString;
        }

        public int FaultCode { get; private set; }
        public string FaultString { get; private set; }
    }

    /// <summary>
    /// Settings of a proxy made by XmlRpcProxyGen; every request is made with them.
    /// </summary>
    public interface IXmlRpcProxy
    {
        string Url { get; set; }
        int Timeout { get; set; }
        int Indentation { get; set; }
        bool AllowAutoRedirect { get; set; }
        bool EnableCompression { get; set; }
        bool UseEmptyParamsTag { get; set; }
        bool UseEmptyElementTags { get; set; }
        bool UseNagleAlgorithm { get; set; }
        string UserAgent { get; set; }
        Encoding XmlEncoding { get; set; }
        void AttachLogger(XmlRpcLogger logger);
    }

    /// <summary>
    /// Sees each request and response a proxy it is attached to sends and receives.
    /// </summary>
    public class XmlRpcLogger
    {
        protected internal virtual void OnRequest(string xml)
        {
        }

        protected internal virtual void OnResponse(string xml)
        {
        }
    }

    /// <summary>
    /// Writes each request and response to System.Diagnostics.Trace.
    /// </summary>
    public class Tracer : XmlRpcLogger
    {
        protected internal override void OnRequest(string xml)
        {
            System.Diagnostics.Trace.WriteLine(xml, "XML-RPC request");
        }

        protected internal override void OnResponse(string xml)
        {
            System.Diagnostics.Trace.WriteLine(xml, "XML-RPC response");
        }
    }

    public static class XmlRpcProxyGen
    {
        /// <summary>
        /// Makes an object that implements T: its IXmlRpcProxy members hold the settings, and each
        /// method marked [XmlRpcMethod] calls the remote method of that name.
        /// </summary>
        public static T Create<T>()
        {
            return DispatchProxy.Create<T, XmlRpcProxy>();
        }
    }

    public class XmlRpcProxy : DispatchProxy
    {
        private readonly XmlRpcClientProtocol _client = new XmlRpcClientProtocol();

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            if (targetMethod.DeclaringType == typeof(IXmlRpcProxy))
                return targetMethod.Invoke(_client, args);
            var attribute = (XmlRpcMethodAttribute)Attribute.GetCustomAttribute(targetMethod, typeof(XmlRpcMethodAttribute));
            if (attribute == null || attribute.Hidden)
                throw new NotSupportedException(targetMethod.Name + " is not an XML-RPC method");
            return _client.Invoke(attribute.Method ?? targetMethod.Name, targetMethod.ReturnType, args);
        }
    }

    internal class XmlRpcClientProtocol : IXmlRpcProxy
    {
        private const string DateFormat = "yyyyMMdd'T'HH':'mm':'ss";
        private static readonly string[] DateFormats = { DateFormat, "yyyy'-'MM'-'dd'T'HH':'mm':'ss", "yyyyMMdd'T'HH':'mm':'ss'Z'" };

        private XmlRpcLogger _logger;

        public XmlRpcClientProtocol()
        {
            Timeout = 100000;
            AllowAutoRedirect = true;
            UseEmptyParamsTag = true;
            UseEmptyElementTags = true;
            UseNagleAlgorithm = true;
            UserAgent = "XML-RPC.NET";
            XmlEncoding = Encoding.UTF8;
        }

        public string Url { get; set; }
        public int Timeout { get; set; }
        public int Indentation { get; set; }
        public bool AllowAutoRedirect { get; set; }
        public bool EnableCompression { get; set; }
        public bool UseEmptyParamsTag { get; set; }
        public bool UseEmptyElementTags { get; set; }
        public bool UseNagleAlgorithm { get; set; }
        public string UserAgent { get; set; }
        public Encoding XmlEncoding { get; set; }

        public void AttachLogger(XmlRpcLogger logger)
        {
            // A second call replaces the first logger here. XML-RPC.NET subscribes each logger to
            // the proxy's events, so several can be attached.
            _logger = logger;
        }

        public object Invoke(string methodName, Type returnType, object[] args)
        {
            byte[] body = BuildRequest(methodName, args ?? new object[0]);
            if (_logger != null)
                _logger.OnRequest(XmlEncoding.GetString(body));

            // The request's proxy is left at its default, so WebRequest.DefaultWebProxy applies.
            var request = (HttpWebRequest)WebRequest.Create(Url);
            request.Method = "POST";
            request.ContentType = "text/xml";
            request.Timeout = Timeout;
            request.UserAgent = UserAgent;
            request.AllowAutoRedirect = AllowAutoRedirect;
            if (EnableCompression)
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            request.ServicePoint.UseNagleAlgorithm = UseNagleAlgorithm;
            request.ContentLength = body.Length;
            using (Stream requestStream = request.GetRequestStream())
                requestStream.Write(body, 0, body.Length);

            var answer = new MemoryStream();
            using (WebResponse response = request.GetResponse())
            using (Stream responseStream = response.GetResponseStream())
                responseStream.CopyTo(answer);
            if (_logger != null)
                _logger.OnResponse(XmlEncoding.GetString(answer.ToArray()));

            answer.Position = 0;
            var doc = new XmlDocument { XmlResolver = null };
            doc.Load(answer);
            XmlNode fault = doc.SelectSingleNode("/methodResponse/fault/value");
            if (fault != null)
            {
                var faultData = (Fault)ParseValue(fault, typeof(Fault));
                throw new XmlRpcFaultException(faultData.FaultCode, faultData.FaultString);
            }
            XmlNode result = doc.SelectSingleNode("/methodResponse/params/param/value");
            if (result == null)
                throw new XmlException("The response holds neither a result nor a fault");
            return ParseValue(result, returnType);
        }

        private byte[] BuildRequest(string methodName, object[] args)
        {
            var settings = new XmlWriterSettings
            {
                Encoding = XmlEncoding,
                Indent = Indentation > 0,
                IndentChars = new string(' ', Math.Max(Indentation, 0))
            };
            var stream = new MemoryStream();
            using (XmlWriter writer = XmlWriter.Create(stream, settings))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("methodCall");
                writer.WriteElementString("methodName", methodName);
                if (args.Length > 0 || UseEmptyParamsTag)
                {
                    writer.WriteStartElement("params");
                    foreach (object arg in args)
                    {
                        writer.WriteStartElement("param");
                        WriteValue(writer, arg);
                        writer.WriteEndElement();
                    }
                    EndElement(writer);
                }
                writer.WriteEndElement();
            }
            // The body carries no byte order mark: the XML declaration names the encoding.
            byte[] body = stream.ToArray();
            byte[] preamble = XmlEncoding.GetPreamble();
            bool marked = preamble.Length > 0 && body.Take(preamble.Length).SequenceEqual(preamble);
            return marked ? body.Skip(preamble.Length).ToArray() : body;
        }

        private void EndElement(XmlWriter writer)
        {
            if (UseEmptyElementTags)
                writer.WriteEndElement();
            else
                writer.WriteFullEndElement();
        }

        private void WriteScalar(XmlWriter writer, string type, string text)
        {
            writer.WriteStartElement(type);
            writer.WriteString(text);
            EndElement(writer);
        }

        private void WriteValue(XmlWriter writer, object value)
        {
            writer.WriteStartElement("value");
            // The project sends strings, booleans and structs.
            if (value is string)
                WriteScalar(writer, "string", (string)value);
            else if (value is bool)
                WriteScalar(writer, "boolean", (bool)value ? "1" : "0");
            else
            {
                // Any value other than a string or bool, including an int or DateTime, becomes a
                // struct here. XML-RPC.NET writes those as i4 and dateTime.iso8601.
                writer.WriteStartElement("struct");
                foreach (FieldInfo field in value.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    var member = (XmlRpcMemberAttribute)Attribute.GetCustomAttribute(field, typeof(XmlRpcMemberAttribute));
                    object memberValue = field.GetValue(value);
                    // XML-RPC has no null, so an unset member is left out.
                    if (member == null || memberValue == null)
                        continue;
                    writer.WriteStartElement("member");
                    writer.WriteElementString("name", member.Member);
                    WriteValue(writer, memberValue);
                    writer.WriteEndElement();
                }
                EndElement(writer);
            }
            writer.WriteEndElement();
        }

        private static object ParseValue(XmlNode valueNode, Type type)
        {
            XmlElement typed = valueNode.ChildNodes.OfType<XmlElement>().FirstOrDefault();
            if (typed == null)
                return ChangeType(valueNode.InnerText, type);

            string text = typed.InnerText;
            switch (typed.Name)
            {
                case "array":
                    Type itemType = type.IsArray ? type.GetElementType() : typeof(object);
                    XmlNode[] items = typed.SelectNodes("data/value").Cast<XmlNode>().ToArray();
                    Array array = Array.CreateInstance(itemType, items.Length);
                    for (int i = 0; i < items.Length; i++)
                        array.SetValue(ParseValue(items[i], itemType), i);
                    return array;
                case "struct":
                    // Members the type does not name are ignored; those missing keep their default.
                    object target = Activator.CreateInstance(type);
                    foreach (XmlElement member in typed.SelectNodes("member"))
                    {
                        XmlElement name = member["name"];
                        XmlElement value = member["value"];
                        FieldInfo field = name == null || value == null ? null : FindField(type, name.InnerText);
                        if (field != null)
                            field.SetValue(target, ParseValue(value, field.FieldType));
                    }
                    return target;
                case "i4":
                case "int":
                    return ChangeType(int.Parse(text, CultureInfo.InvariantCulture), type);
                case "boolean":
                    return ChangeType(text.Trim() == "1", type);
                case "double":
                    return ChangeType(double.Parse(text, CultureInfo.InvariantCulture), type);
                case "nil":
                    // No value: null, or the default of a value type, as an absent struct member.
                    return type.IsValueType ? Activator.CreateInstance(type) : null;
                case "dateTime.iso8601":
                    return ChangeType(DateTime.ParseExact(text.Trim(), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None), type);
                // base64 falls through to this case and gives its text here, where XML-RPC.NET
                // gives a byte array.
                default:
                    return ChangeType(text, type);
            }
        }

        private static FieldInfo FindField(Type type, string member)
        {
            return type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .FirstOrDefault(f =>
                {
                    var attribute = (XmlRpcMemberAttribute)Attribute.GetCustomAttribute(f, typeof(XmlRpcMemberAttribute));
                    // Only attributed fields match a member name here. XML-RPC.NET also matches
                    // fields and properties by their own names.
                    return attribute != null && attribute.Member == member;
                });
        }

        private static object ChangeType(object value, Type type)
        {
            if (type == typeof(object) || type.IsInstanceOfType(value))
                return value;
            // A type mismatch throws what Convert.ChangeType throws here, not
            // XmlRpcTypeMismatchException as in XML-RPC.NET.
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

#pragma warning disable 649 // set by ParseValue through reflection
        private struct Fault
        {
            [XmlRpcMember("faultCode")]
            public int FaultCode;
            [XmlRpcMember("faultString")]
            public string FaultString;
        }
#pragma warning restore 649
    }
}
