using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using myinvoiceSign;
using myinvoiceSign.Models;
using EInvoiceTools.Common;

namespace EInvoiceTools.IamWebservices
{
    /// <summary>
    /// The client of the e-invoice web services. Every request carries the login key and the
    /// CSRF token. Every answer is a JSON object with "isSuccess", "message" and, where there is
    /// something to hand back, "data"; binary data travels as base64. An answer whose HTTP
    /// status is not a success is a refusal and raises RestException.
    /// </summary>
    public class IamRestServices
    {
        private readonly HttpClient _client;

        public IamRestServices(String loginKey, String csrfToken)
        {
            _client = new HttpClient() { BaseAddress = new Uri(AppConfig.Instance.ServiceUrl) };
            _client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "Bearer " + loginKey);
            _client.DefaultRequestHeaders.TryAddWithoutValidation("X-CSRF-TOKEN", csrfToken);
        }

        public async Task<byte[]> DownloadInvoiceXmlAsync(String invoiceId)
        {
            return (await Get("invoice/xml", "invoiceId", invoiceId)).ToObject<byte[]>();
        }

        public Task SendSignedInvoiceXml(byte[] signedXml, String invoiceId, String signedBy)
        {
            return Post("invoice/signed", new { invoiceId, signedBy, xml = signedXml });
        }

        public async Task<byte[]> DownloadInvoiceXmlByReference(String referenceNumber)
        {
            return (await Get("invoice/xml", "referenceNumber", referenceNumber)).ToObject<byte[]>();
        }

        public async Task<Dictionary<string, string>> GetInvoiceHeaderByReference(String referenceNumber)
        {
            return (await Get("invoice/header", "referenceNumber", referenceNumber)).ToObject<Dictionary<string, string>>();
        }

        public Task SendSignedInvoiceBuyerXml(byte[] signedXml, String referenceNumber, String clientId)
        {
            return Post("invoice/buyer-signed", new { referenceNumber, clientId, xml = signedXml });
        }

        public async Task<byte[]> DownloadAgreement100Xml(String agreementId)
        {
            return (await Get("agreement/xml", "agreementId", agreementId)).ToObject<byte[]>();
        }

        public Task SendSignedAgreementXml(byte[] signedXml, String agreementId, String signedBy)
        {
            return Post("agreement/signed", new { agreementId, signedBy, xml = signedXml });
        }

        public async Task<byte[]> DownloadAgrtMessage300XmlAsync(String agreementId)
        {
            return (await Get("message300/xml", "agreementId", agreementId)).ToObject<byte[]>();
        }

        public Task SendSignedAgreementMessage300Xml(byte[] signedXml, String agreementId, String signedBy)
        {
            return Post("message300/signed", new { agreementId, signedBy, xml = signedXml });
        }

        public Task SendDigitalSignature(RequestData requestData)
        {
            return Post("digital-signature", requestData);
        }

        /// <summary>
        /// One document as byte[], or a batch as a list of ItemData, as the service answers.
        /// </summary>
        public async Task<object> PullXmlData(String idValue, String action)
        {
            JToken data = await Get("xml-data", "action", action, "idValue", idValue);
            if (data.Type == JTokenType.Array)
                return data.ToObject<List<ItemData>>();
            return data.ToObject<byte[]>();
        }

        /// <summary>
        /// The XPath of the signature's place for the action, or null when the service has none.
        /// </summary>
        public async Task<String> GetSignedNodeByType(String action)
        {
            return (String)(await Get("signed-node", "action", action));
        }

        public async Task<Dictionary<string, string>> PushXmlData(byte[] signedXml, String idValue, String signedBy, String action)
        {
            return Answer(await Post("xml-data", new { idValue, signedBy, action, xml = signedXml }));
        }

        public async Task<Dictionary<string, string>> PushData(List<ItemData> items, String idValue, String signedBy, String action)
        {
            return Answer(await Post("xml-data/batch", new { idValue, signedBy, action, items }));
        }

        /// <summary>
        /// The service's current time, "yyyy-MM-dd HH:mm:ss".
        /// </summary>
        public async Task<String> GetTimestamp()
        {
            return (String)await Get("timestamp");
        }

        private static Dictionary<string, string> Answer(JObject response)
        {
            return new Dictionary<string, string>()
            {
                { "isSuccess", (String)response["isSuccess"] },
                { "message", (String)response["message"] },
            };
        }

        /// <summary>
        /// GETs path with the query's name and value pairs and returns the answer's "data".
        /// </summary>
        private async Task<JToken> Get(String path, params String[] query)
        {
            for (int i = 0; i < query.Length; i += 2)
            {
                path += (i == 0 ? "?" : "&") + query[i] + "=" + Uri.EscapeDataString(query[i + 1] ?? "");
            }
            return (await Read(await _client.GetAsync(path)))["data"];
        }

        private async Task<JObject> Post(String path, object body)
        {
            StringContent content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            return await Read(await _client.PostAsync(path, content));
        }

        private static async Task<JObject> Read(HttpResponseMessage response)
        {
            JObject json = JObject.Parse(await response.Content.ReadAsStringAsync());
            if (!response.IsSuccessStatusCode)
            {
                throw new RestException((String)json["message"]);
            }
            return json;
        }
    }
}
