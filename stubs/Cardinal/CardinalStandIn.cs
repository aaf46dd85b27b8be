// Stand-in for the Cardinal eMobile SOAP service (EnterpriseEndpointService): takes addOrderItemActivity and serviceOrders on loopback, keeps each request as an XML file, answers or faults with EMobileServiceException.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace LordeVan.XStream.Stubs.Cardinal
{
    /// <summary>
    /// SOAP 1.1 endpoint on 127.0.0.1. Every request is written to Folder as
    /// <c>yyyyMMdd-HHmmss-fff_NNNN_operation_ok|fault.xml</c> (a signature's content also as .jpg/.bmp beside it).
    /// </summary>
    public class CardinalStandIn : IDisposable
    {
        public const string Ns = "http://webservice.emobile.airversent.com/";
        private const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
        private readonly HttpListener _listener = new HttpListener();
        private Thread _thread;
        private int _count;

        public int Port { get; }
        public string Folder { get; }

        /// <summary>Whether a fault carries its detail element (EMobileServiceException); true unless set.</summary>
        public bool FaultDetail { get; set; } = true;

        public CardinalStandIn(int port, string folder)
        {
            Port = port;
            Folder = Path.GetFullPath(folder);
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public string Url { get { return "http://127.0.0.1:" + Port + "/eMobile/EnterpriseEndpointService"; } }

        public void Start()
        {
            Directory.CreateDirectory(Folder);
            _listener.Start();
            _thread = new Thread(Loop) { IsBackground = true, Name = "CardinalStandIn" };
            _thread.Start();
        }

        private void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch (Exception) { return; }
                try { Handle(ctx); }
                catch (Exception ex) { Console.Error.WriteLine(ex); try { ctx.Response.Abort(); } catch { } }
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            string body;
            using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                body = r.ReadToEnd();

            string op = "unknown", fault = null, errorCode = null;
            XElement request = null;
            XDocument doc = null;
            try
            {
                doc = XDocument.Parse(body);
                request = doc.Root?.Element(XName.Get("Body", SoapNs))?.Elements().FirstOrDefault();
            }
            catch (XmlException ex) { errorCode = "EMS-100"; fault = "Request is not XML: " + ex.Message; }
            if (fault == null && request == null) { errorCode = "EMS-100"; fault = "No SOAP 1.1 Body in request"; }
            if (fault == null)
            {
                op = request.Name.LocalName;
                if (request.Name.NamespaceName != Ns) { errorCode = "EMS-101"; fault = "Unknown operation " + request.Name; }
                else if (op == "addOrderItemActivity") fault = CheckActivity(request, out errorCode);
                else if (op == "serviceOrders") fault = CheckServiceOrders(request, out errorCode);
                else { errorCode = "EMS-101"; fault = "Unknown operation " + op; }
            }

            int n = Interlocked.Increment(ref _count);
            string name = string.Format("{0:yyyyMMdd-HHmmss-fff}_{1:0000}_{2}_{3}", DateTime.Now, n, op, fault == null ? "ok" : "fault");
            File.WriteAllText(Path.Combine(Folder, name + ".xml"), doc != null ? doc.ToString() : body, Encoding.UTF8);
            var sig = request?.Descendants("signature").FirstOrDefault();
            var content = sig?.Element("content");
            if (content != null && content.Value.Length > 0)
                File.WriteAllBytes(Path.Combine(Folder, name + "_signature." + ((string)sig.Element("format") ?? "bin").ToLowerInvariant()),
                    Convert.FromBase64String(content.Value));

            XElement answer = fault == null
                ? new XElement(XName.Get(op + "Response", Ns), new XAttribute(XNamespace.Xmlns + "ns2", Ns))
                : new XElement(XName.Get("Fault", SoapNs),
                    new XElement("faultcode", "S:Server"),
                    new XElement("faultstring", fault),
                    FaultDetail ? new XElement("detail",
                        new XElement(XName.Get("EMobileServiceException", Ns), new XAttribute(XNamespace.Xmlns + "ns2", Ns),
                            new XElement("errorCode", errorCode),
                            new XElement("message", fault))) : null);
            var envelope = new XElement(XName.Get("Envelope", SoapNs), new XAttribute(XNamespace.Xmlns + "S", SoapNs),
                new XElement(XName.Get("Body", SoapNs), answer));
            byte[] bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + envelope.ToString(SaveOptions.DisableFormatting));
            ctx.Response.StatusCode = fault == null ? 200 : 500;
            ctx.Response.ContentType = "text/xml; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        private static string CheckActivity(XElement request, out string errorCode)
        {
            errorCode = "EMS-201";
            var oia = request.Element("arg0");
            if (oia == null) return "addOrderItemActivity without orderItemActivity (arg0)";
            if (string.IsNullOrWhiteSpace((string)oia.Element("lineNumber"))) return "orderItemActivity without lineNumber";
            if (string.IsNullOrWhiteSpace((string)oia.Element("activity"))) return "orderItemActivity without activity";
            errorCode = null;
            return null;
        }

        private static string CheckServiceOrders(XElement request, out string errorCode)
        {
            errorCode = "EMS-202";
            var orders = request.Elements("arg0").ToList();
            if (orders.Count == 0) return "serviceOrders without orderService (arg0)";
            foreach (var os in orders)
            {
                if (string.IsNullOrWhiteSpace((string)os.Element("orderNumber"))) return "orderService without orderNumber";
                foreach (var item in os.Elements("orderItemService"))
                    if (string.IsNullOrWhiteSpace((string)item.Element("lineNumber")))
                        return "orderItemService of order " + (string)os.Element("orderNumber") + " without lineNumber";
            }
            errorCode = null;
            return null;
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch (ObjectDisposedException) { }
        }

        /// <summary>CardinalStandIn.exe [port (8081)] [folder (./cardinal-received)]; runs until Enter or SIGTERM.</summary>
        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8081;
            string folder = args.Length > 1 ? args[1] : "cardinal-received";
            using (var s = new CardinalStandIn(port, folder))
            {
                s.Start();
                Console.WriteLine("Cardinal stand-in listening on " + s.Url + ", requests kept in " + s.Folder);
                if (Console.IsInputRedirected) Thread.Sleep(Timeout.Infinite);
                else Console.ReadLine();
            }
            return 0;
        }
    }
}
