using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace EInvoiceTools.Business
{
    public static class SignInvoiceXml
    {
        /// <summary>
        /// Signs the element whose Id is signDataId with XML-DSig and appends the Signature to the
        /// node at nodePath. The certificate goes into KeyInfo, and signedDate into a signed
        /// SignatureProperty, so neither the data nor the signing time changes unnoticed.
        /// </summary>
        public static byte[] ExecSignData(byte[] data, String signDataId, String nodePath, RSACryptoServiceProvider rsa, X509Certificate2 x509, DateTime signedDate)
        {
            XmlDocument doc = new XmlDocument() { PreserveWhitespace = true };
            doc.Load(new MemoryStream(data));

            // Ids stay unique when a second party signs the same document.
            String signatureId = "Signature-" + Guid.NewGuid().ToString("N");
            String signingTimeId = "SigningTime-" + Guid.NewGuid().ToString("N");

            SignedXml signedXml = new SignedXml(doc) { SigningKey = rsa };
            signedXml.Signature.Id = signatureId;
            signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
            signedXml.AddReference(new Reference("#" + signDataId) { DigestMethod = SignedXml.XmlDsigSHA256Url });

            XmlElement properties = doc.CreateElement("SignatureProperties", SignedXml.XmlDsigNamespaceUrl);
            XmlElement property = doc.CreateElement("SignatureProperty", SignedXml.XmlDsigNamespaceUrl);
            property.SetAttribute("Target", "#" + signatureId);
            XmlElement signingTime = doc.CreateElement("SigningTime", SignedXml.XmlDsigNamespaceUrl);
            signingTime.InnerText = signedDate.ToString("yyyy-MM-ddTHH:mm:ss");
            property.AppendChild(signingTime);
            properties.AppendChild(property);
            signedXml.AddObject(new DataObject(signingTimeId, null, null, properties));
            signedXml.AddReference(new Reference("#" + signingTimeId) { DigestMethod = SignedXml.XmlDsigSHA256Url });

            KeyInfo keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(x509));
            signedXml.KeyInfo = keyInfo;
            signedXml.ComputeSignature();

            doc.SelectSingleNode(nodePath).AppendChild(doc.ImportNode(signedXml.GetXml(), true));
            return Encoding.UTF8.GetBytes(doc.OuterXml);
        }
    }
}
