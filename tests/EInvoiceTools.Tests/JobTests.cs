/*
 * Runs each Form1 job end to end against one StubServer that every test in JobTests shares through
 * xUnit's class fixture. Each test builds a launch argument, runs it through FormRunner and
 * compares the dialog texts it gets back. Where a job uploads, AssertSigned reloads the stub's
 * stored version of the document and checks the signature under the expected node against the
 * store's certificate. Documents keeps every accepted upload for the life of the fixture, so the
 * tests share its state.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using EInvoiceTools.Stubs;
using Xunit;

namespace EInvoiceTools.Tests
{
    public class StubFixture : IDisposable
    {
        /// <summary>
        /// A new directory under the temp path for each fixture, so the records of one run never
        /// land among another's; the StubServer constructor creates it.
        /// </summary>
        public readonly StubServer Server = new StubServer(Path.Combine(Path.GetTempPath(), "einvoice-stub-" + Guid.NewGuid().ToString("N")));

        public StubFixture()
        {
            // Listening starts once for the whole class. Stop closes the listener, which makes the
            // serving thread's GetContext throw HttpListenerException, and that ends its loop.
            Server.Start(StubServer.Prefix);
        }

        public void Dispose()
        {
            Server.Stop();
        }
    }

    /// <summary>
    /// Each job from the launch argument to the dialog, against the stand-in of the service.
    /// </summary>
    public class JobTests : IClassFixture<StubFixture>
    {
        readonly StubServer _server;
        /// <summary>
        /// The same store search that Program.Main makes, so AssertSigned verifies against the
        /// certificate Form1 is started with in most tests.
        /// </summary>
        readonly X509Certificate2 _x509 = Program.FindSigningCertificate();

        public JobTests(StubFixture fixture)
        {
            _server = fixture.Server;
        }

        static String Argument(String fields)
        {
            return "einvoicetools://" + StubServer.LoginKey + ",csrf-1," + fields;
        }

        /// <summary>
        /// Asserts that the stored document carries, under node, a signature by the test
        /// certificate that verifies.
        /// </summary>
        void AssertSigned(String document, String node)
        {
            // Whitespace is preserved as in ExecSignData and Store, so the bytes that are hashed
            // again match the bytes that were signed.
            XmlDocument doc = new XmlDocument() { PreserveWhitespace = true };
            doc.LoadXml(_server.Documents[document]);
            // Only the first Signature element under node is checked.
            XmlElement signature = (XmlElement)doc.SelectSingleNode(node + "/*[local-name()='Signature']");
            Assert.NotNull(signature);
            SignedXml signedXml = new SignedXml(doc);
            signedXml.LoadXml(signature);
            // Passing true checks only the signature value against this certificate's public key
            // and skips chain validation, so a self-signed test certificate passes, but a
            // signature made with any other key fails.
            Assert.True(signedXml.CheckSignature(_x509, true), document + " " + node);
        }

        [Fact]
        public void StartRegistersTheStoreCertificate()
        {
            // Starts from Program.Main, so the certificate comes from the store search exactly as
            // at launch. The job needs no id field.
            Assert.Equal(new[] { "Thêm chữ ký số thành công" }, FormRunner.Run(() => Program.Main(new[] { Argument("addDigitalSignature") })));
            // Last() picks the newest entry, because DigitalSignatures grows across all tests that
            // share the fixture.
            var registered = _server.DigitalSignatures.Last();
            Assert.Equal(_x509.SerialNumber, (String)registered["IdValue"]);
            Assert.Equal(_x509.NotBefore.ToString("yyyy-MM-dd HH:mm:ss.fff"), (String)registered["FromDate"]);
            Assert.Equal(_x509.NotAfter.ToString("yyyy-MM-dd HH:mm:ss.fff"), (String)registered["ThruDate"]);
        }

        [Fact]
        public void SellerSignsInvoice()
        {
            Assert.Equal(new[] { "Xác thực hóa đơn thành công" }, FormRunner.RunForm1(Argument("HD0001")));
            AssertSigned("invoice/HD0001", "/HDon/DSCKS/NBan");
        }

        [Fact]
        public void BuyerSignsTheInvoiceThatTheSellerSigned()
        {
            FormRunner.RunForm1(Argument("HD0002"));
            Assert.Equal(new[] { "Xác thực hóa đơn thành công" }, FormRunner.RunForm1(Argument("invoiceSignedByBuyer,TC0002")));
            AssertSigned("invoice/HD0002", "/HDon/DSCKS/NMua");
            AssertSigned("invoice/HD0002", "/HDon/DSCKS/NBan");
        }

        [Fact]
        public void TaxDeclaration01IsSigned()
        {
            Assert.Equal(new[] { "Xác thực tờ khai thành công" }, FormRunner.RunForm1(Argument("toKhai100,TK0001")));
            AssertSigned("agreement/TK0001", "/TKhai/DSCKS/NNT");
        }

        [Fact]
        public void Notice300IsSigned()
        {
            Assert.Equal(new[] { "Xác thực thông báo thành công" }, FormRunner.RunForm1(Argument("message300,TB0001")));
            AssertSigned("message300/TB0001", "/TBao/DSCKS/NNT");
        }

        [Fact]
        public void DocumentIsSignedByAction()
        {
            Assert.Equal(new[] { "Ký thành công" }, FormRunner.RunForm1(Argument("hopDong,HDG001")));
            AssertSigned("xml-data/HDG001", "/HDong/DSCKS/NBan");
        }

        [Fact]
        public void BatchIsSignedByAction()
        {
            // LO001 is a batch of two in the stub, so one push stores both HDG101 and HDG102, and
            // the message counts 2.
            Assert.Equal(new[] { "Ký thành công 2 tài liệu" }, FormRunner.RunForm1(Argument("hopDongLo,LO001")));
            AssertSigned("xml-data/HDG101", "/HDong/DSCKS/NBan");
            AssertSigned("xml-data/HDG102", "/HDong/DSCKS/NBan");
        }

        [Theory]
        [InlineData("einvoicetools://,csrf-1,HD0001", "Phiên đăng nhập hết hạn")]
        [InlineData("einvoicetools://old-key,csrf-1,HD0001", "Phiên đăng nhập không hợp lệ. Hãy đăng nhập lại")]
        [InlineData("einvoicetools://demo-key,csrf-1,message300,TB9999", "Không tìm thấy tài liệu TB9999")]
        [InlineData("einvoicetools://demo-key,csrf-1,hopDong,HDG999", "Không tìm thấy tài liệu HDG999")]
        [InlineData("einvoicetools://demo-key,csrf-1,xemHopDong,HDG001", "Xảy ra lỗi: Không tìm thấy chỗ ký hợp lệ khi thực hiện ký hợp đồng. Hãy thử lại sau")]
        public void RefusalEndsTheFlowInItsDialog(String argument, String dialog)
        {
            // Each case expects exactly one dialog, so nothing is shown after the refusal. old-key
            // gets the stub's 401 message, the unknown ids get its 404 message, and xemHopDong is
            // an action whose signed node is null in the stub.
            Assert.Equal(new[] { dialog }, FormRunner.RunForm1(argument));
        }

        [Fact]
        public void MissingIdIsRefused()
        {
            // The flow still starts after this dialog, and the service refuses its missing id too.
            Assert.Equal("Thiếu tham số hệ thống. Hãy xem lại", FormRunner.RunForm1(Argument("toKhai100")).First());
        }

        [Theory]
        [InlineData("toKhai100,TK0001", "xác thực tờ khai")]
        [InlineData("hopDong,HDG001", "ký")]
        public void SigningErrorEndsTheFlowBeforeTheUpload(String fields, String step)
        {
            // Built from RawData alone, the certificate has no private key. The expected text
            // wraps the signing exception's message in the program's own error words, with step
            // naming the job.
            X509Certificate2 withoutKey = new X509Certificate2(_x509.RawData);
            Assert.Equal(new[] { "Xảy ra lỗi: Signing key is not loaded. khi thực hiện " + step + ". Hãy thử lại sau" },
                FormRunner.RunForm1(Argument(fields), withoutKey));
        }

        [Fact]
        public void KeyThatCannotBeReadEndsInItsError()
        {
            // make-token-cert.sh's DSA token: reading its PrivateKey throws, as for a key that a CNG provider holds.
            X509Certificate2 dsa = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/token/dsa.pfx"), "test");
            // The expected message is the one raised on reading this DSA certificate's key, shown
            // in the error dialog of the toKhai100 job.
            Assert.Equal(new[] { "Xảy ra lỗi: Operation is not supported on this platform. khi thực hiện xác thực tờ khai. Hãy thử lại sau" },
                FormRunner.RunForm1(Argument("toKhai100,TK0001"), dsa));
        }
    }
}
