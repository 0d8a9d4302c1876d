// Stand-in for the e-invoice web service that EInvoiceTools talks to (the real one can't be had
// here). It serves its own few documents, refuses an unknown login key, id or action, checks the
// XML signature of every upload under the node that the upload's kind names, keeps a valid
// upload as the document's new version and records each registered digital signature. What it
// receives goes to the console and to received/ in the directory it starts in: received.log and
// each stored document.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace EInvoiceTools.Stubs
{
    public class StubServer
    {
        public const String Prefix = "http://127.0.0.1:8931/";
        /// <summary>The one session that the stand-in knows.</summary>
        public const String LoginKey = "demo-key";

        /// <summary>The current version of each document, by kind and id ("invoice/HD0001").</summary>
        public readonly Dictionary<String, String> Documents = new Dictionary<String, String>();
        /// <summary>Every registered digital signature, as received.</summary>
        public readonly List<JObject> DigitalSignatures = new List<JObject>();

        readonly Dictionary<String, String> _invoiceByReference = new Dictionary<String, String>() { { "TC0001", "HD0001" }, { "TC0002", "HD0002" } };
        // The generic actions and the XPath of their signature's place; one has none.
        readonly Dictionary<String, String> _signedNodes = new Dictionary<String, String>() { { "hopDong", "/HDong/DSCKS/NBan" }, { "hopDongLo", "/HDong/DSCKS/NBan" }, { "xemHopDong", null } };
        readonly Dictionary<String, String[]> _batches = new Dictionary<String, String[]>() { { "LO001", new[] { "HDG101", "HDG102" } } };
        readonly HttpListener _listener = new HttpListener();
        readonly String _recordDir;

        public StubServer(String recordDir)
        {
            _recordDir = recordDir;
            Directory.CreateDirectory(recordDir);
            String invoice = "<TTChung><KHHDon>1C26TAA</KHHDon><SHDon>{0}</SHDon></TTChung><NDHDon><NBan><Ten>Công ty A</Ten></NBan><NMua><Ten>Công ty B</Ten></NMua><TgTTTBSo>1100000</TgTTTBSo></NDHDon>";
            Documents["invoice/HD0001"] = Doc("HDon", "HD0001", String.Format(invoice, 1), "NBan", "NMua");
            Documents["invoice/HD0002"] = Doc("HDon", "HD0002", String.Format(invoice, 2), "NBan", "NMua");
            Documents["agreement/TK0001"] = Doc("TKhai", "TK0001", "<Ten>Tờ khai đăng ký sử dụng hóa đơn điện tử</Ten><MST>0100000001</MST>", "NNT");
            Documents["message300/TB0001"] = Doc("TBao", "TB0001", "<Ten>Thông báo hóa đơn điện tử có sai sót</Ten><MST>0100000001</MST>", "NNT");
            foreach (String id in new[] { "HDG001", "HDG101", "HDG102" })
            {
                Documents["xml-data/" + id] = Doc("HDong", id, "<Ten>Hợp đồng dịch vụ " + id + "</Ten>", "NBan");
            }
        }

        static String Doc(String root, String id, String content, params String[] signers)
        {
            return String.Format("<?xml version=\"1.0\" encoding=\"UTF-8\"?><{0}><DL{0} Id=\"{1}\">{2}</DL{0}><DSCKS>{3}</DSCKS></{0}>",
                root, id, content, String.Concat(signers.Select(s => "<" + s + " />")));
        }

        public static void Main(String[] args)
        {
            StubServer server = new StubServer(Path.GetFullPath("received"));
            server.Start(args.Length > 0 ? args[0] : Prefix);
            Console.WriteLine("Stub service on {0}, login key {1}, records in {2}", args.Length > 0 ? args[0] : Prefix, LoginKey, server._recordDir);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(String prefix)
        {
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = _listener.GetContext();
                    }
                    catch (HttpListenerException)
                    {
                        return;
                    }
                    Serve(context);
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        class Refusal : Exception
        {
            public readonly int Status;
            public Refusal(int status, String message) : base(message) { Status = status; }
        }

        void Serve(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            JObject answer = new JObject() { { "isSuccess", "Y" }, { "message", "" } };
            int status = 200;
            try
            {
                String body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                Record(String.Format("{0} {1} {2}", request.HttpMethod, request.Url.PathAndQuery, body.Length > 200 ? body.Substring(0, 200) + "…" : body));
                if (request.Headers["Authorization"] != "Bearer " + LoginKey)
                    throw new Refusal(401, "Phiên đăng nhập không hợp lệ. Hãy đăng nhập lại");
                answer["data"] = Route(request.HttpMethod + " " + request.Url.AbsolutePath.Trim('/'), request.QueryString, body.Length > 0 ? JObject.Parse(body) : null, answer);
            }
            catch (Refusal ex)
            {
                status = ex.Status;
                answer = new JObject() { { "isSuccess", "N" }, { "message", ex.Message } };
            }
            Record("  -> " + status + " " + answer["message"]);
            byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        JToken Route(String route, System.Collections.Specialized.NameValueCollection query, JObject body, JObject answer)
        {
            switch (route)
            {
                case "GET timestamp":
                    return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                case "GET invoice/xml":
                    return Bytes(Find("invoice", query["invoiceId"] ?? InvoiceId(query["referenceNumber"])));
                case "GET invoice/header":
                    return new JObject() { { "invoiceId", InvoiceId(query["referenceNumber"]) }, { "referenceNumber", query["referenceNumber"] } };
                case "POST invoice/signed":
                    return Store("invoice", (String)body["invoiceId"], Xml(body["xml"]), "/HDon/DSCKS/NBan");
                case "POST invoice/buyer-signed":
                    return Store("invoice", InvoiceId((String)body["referenceNumber"]), Xml(body["xml"]), "/HDon/DSCKS/NMua");
                case "GET agreement/xml":
                    return Bytes(Find("agreement", query["agreementId"]));
                case "GET message300/xml":
                    return Bytes(Find("message300", query["agreementId"]));
                case "POST agreement/signed":
                    return Store("agreement", (String)body["agreementId"], Xml(body["xml"]), "/TKhai/DSCKS/NNT");
                case "POST message300/signed":
                    return Store("message300", (String)body["agreementId"], Xml(body["xml"]), "/TBao/DSCKS/NNT");
                case "POST digital-signature":
                    if (String.IsNullOrEmpty((String)body["IdValue"]))
                        throw new Refusal(400, "Thiếu số serial của chữ ký số");
                    DigitalSignatures.Add(body);
                    return null;
                case "GET signed-node":
                    return SignedNode(query["action"]);
                case "GET xml-data":
                    SignedNode(query["action"]);
                    String[] batch;
                    if (_batches.TryGetValue(query["idValue"] ?? "", out batch))
                        return new JArray(batch.Select(id => new JObject() { { "Id", id }, { "Data", Bytes(Find("xml-data", id)) } }));
                    return Bytes(Find("xml-data", query["idValue"]));
                case "POST xml-data":
                    Store("xml-data", (String)body["idValue"], Xml(body["xml"]), SignedNode((String)body["action"]));
                    answer["message"] = "Ký thành công";
                    return null;
                case "POST xml-data/batch":
                    JArray items = (JArray)body["items"];
                    if (items == null || items.Count == 0)
                        throw new Refusal(400, "Không có tài liệu đã ký");
                    String node = SignedNode((String)body["action"]);
                    foreach (JToken item in items)
                    {
                        Store("xml-data", (String)item["Id"], (String)item["Content"], node);
                    }
                    answer["message"] = String.Format("Ký thành công {0} tài liệu", items.Count);
                    return null;
            }
            throw new Refusal(404, "Không có dịch vụ " + route);
        }

        String InvoiceId(String referenceNumber)
        {
            String invoiceId;
            if (referenceNumber == null || !_invoiceByReference.TryGetValue(referenceNumber, out invoiceId))
                throw new Refusal(404, "Không tìm thấy hóa đơn có mã tra cứu " + referenceNumber);
            return invoiceId;
        }

        String SignedNode(String action)
        {
            if (String.IsNullOrEmpty(action))
                throw new Refusal(400, "Thiếu thao tác");
            String node;
            if (!_signedNodes.TryGetValue(action, out node))
                throw new Refusal(400, "Không hỗ trợ thao tác " + action);
            return node;
        }

        String Find(String kind, String id)
        {
            String xml;
            if (id == null || !Documents.TryGetValue(kind + "/" + id, out xml))
                throw new Refusal(404, "Không tìm thấy tài liệu " + id);
            return xml;
        }

        static String Bytes(String xml)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(xml));
        }

        /// <summary>The XML text of an upload's base64 "xml", or null where it has none.</summary>
        static String Xml(JToken base64)
        {
            return base64 == null || base64.Type == JTokenType.Null ? null : Encoding.UTF8.GetString(Convert.FromBase64String((String)base64));
        }

        /// <summary>
        /// Keeps a signed upload as the document's new version once every signature under node
        /// verifies and one of them covers the document's own data (a Reference to "#" + id).
        /// </summary>
        JToken Store(String kind, String id, String xml, String node)
        {
            Find(kind, id);
            if (xml == null || node == null)
                throw new Refusal(400, "Không có dữ liệu đã ký");
            XmlDocument doc = new XmlDocument() { PreserveWhitespace = true };
            doc.LoadXml(xml);
            XmlNodeList signatures = doc.SelectNodes(node + "/*[local-name()='Signature']");
            bool coversData = false;
            foreach (XmlElement element in signatures)
            {
                SignedXml signedXml = new SignedXml(doc);
                signedXml.LoadXml(element);
                if (!signedXml.CheckSignature())
                    throw new Refusal(400, "Chữ ký không hợp lệ tại " + node);
                coversData |= signedXml.SignedInfo.References.Cast<Reference>().Any(r => r.Uri == "#" + id);
            }
            if (!coversData)
                throw new Refusal(400, "Không có chữ ký hợp lệ của tài liệu " + id + " tại " + node);
            Documents[kind + "/" + id] = xml;
            File.WriteAllText(Path.Combine(_recordDir, kind.Replace('-', '_') + "_" + id + ".xml"), xml);
            return null;
        }

        void Record(String line)
        {
            Console.WriteLine(line);
            File.AppendAllText(Path.Combine(_recordDir, "received.log"), DateTime.Now.ToString("s") + " " + line + Environment.NewLine);
        }
    }
}
