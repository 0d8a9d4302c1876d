/*
 * Tests that an invoice signed by SignInvoiceXml verifies, and fails once its data or signing time
 * is changed. Sign signs the element with Id HD9 and puts the signature under NBan. Verifies finds
 * that signature and checks it.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using EInvoiceTools.Business;
using Xunit;

namespace EInvoiceTools.Tests
{
    public class SignInvoiceXmlTests
    {
        static XmlDocument Sign()
        {
            X509Certificate2 x509 = Program.FindSigningCertificate();
            byte[] data = Encoding.UTF8.GetBytes("<HDon><DLHDon Id=\"HD9\"><TgTTTBSo>1100000</TgTTTBSo></DLHDon><DSCKS><NBan /></DSCKS></HDon>");
            byte[] signed = SignInvoiceXml.ExecSignData(data, "HD9", "/HDon/DSCKS/NBan", (RSACryptoServiceProvider)x509.PrivateKey, x509, new DateTime(2026, 12, 1, 8, 30, 0));
            // Keeps the whitespace of the signed bytes, since the digests were computed over them.
            XmlDocument doc = new XmlDocument() { PreserveWhitespace = true };
            doc.LoadXml(Encoding.UTF8.GetString(signed));
            return doc;
        }

        static bool Verifies(XmlDocument doc)
        {
            SignedXml signedXml = new SignedXml(doc);
            // local-name() finds Signature whatever namespace prefix it carries.
            signedXml.LoadXml((XmlElement)doc.SelectSingleNode("/HDon/DSCKS/NBan/*[local-name()='Signature']"));
            return signedXml.CheckSignature();
        }

        [Fact]
        public void SignatureVerifiesWithItsCertificateUntilTheDataOrTheTimeChanges()
        {
            XmlDocument doc = Sign();
            Assert.True(Verifies(doc));

            // This amount is inside the element with Id HD9, so its digest no longer matches.
            doc.SelectSingleNode("//TgTTTBSo").InnerText = "1";
            Assert.False(Verifies(doc));

            // Signs again, because the document above was altered.
            doc = Sign();
            XmlNode signingTime = doc.SelectSingleNode("//*[local-name()='SigningTime']");
            Assert.Equal("2026-12-01T08:30:00", signingTime.InnerText);
            // Failing here shows the signing time is covered by the signature.
            signingTime.InnerText = "2026-12-02T08:30:00";
            Assert.False(Verifies(doc));
        }
    }
}
