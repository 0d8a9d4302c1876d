/*
 * Runs one signing job picked by the command-line argument, showing a small progress window until
 * the job ends and then exiting the application. The constructor parses the comma-separated first
 * argument into _parameterData, builds the REST client, starts the animation timer and calls one
 * async void flow. That flow either registers the certificate, or downloads an XML document (or a
 * batch of them), signs it at an XPath node with the certificate's RSA key and uploads the result.
 * Each flow is split into stages with their own try blocks, and each catch shows a message box and
 * calls Application.Exit once it is dismissed with OK. progressBar1 is moved from two sides:
 * timer1 nudges it by Step on every tick, and the flows jump it to fixed milestones through the
 * progress reporter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using Newtonsoft.Json;
using myinvoiceSign;
using EInvoiceTools.Models;
using EInvoiceTools.Common;
using EInvoiceTools.Extensions;
using myinvoiceSign.Models;
using EInvoiceTools.IamWebservices;

namespace EInvoiceTools
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Guards the read-then-report sequence in changeProgressbarValue, which both timer ticks
        /// and the error paths of the flows go through.
        /// </summary>
        readonly object progressValueLock = new object();
        /// <summary>
        /// Created in InitProcess only after the login key check passes, so every flow and
        /// changeProgressbarValue rely on it being set before they run.
        /// </summary>
        IProgress<int> progress = null;
        /// <summary>
        /// The signing certificate passed to the constructor; flows read its private key, serial
        /// number, validity and names from it.
        /// </summary>
        X509Certificate2 _x509;
        /// <summary>
        /// Filled by GetParameter before InitProcess reads it; which fields are set depends on the
        /// action in the argument.
        /// </summary>
        ParameterData _parameterData;
        /// <summary>
        /// Built once in InitProcess from the login key and CSRF token and shared by every flow and
        /// by ExecuteSign for the timestamp.
        /// </summary>
        IamRestServices _webservices;


        /// <summary>
        /// The order matters: InitializeComponent must create progressBar1 and timer1 before
        /// InitProcess uses them, and GetParameter must fill _parameterData before InitProcess
        /// reads the login key and action.
        /// </summary>
        public Form1(X509Certificate2 x509, String[] args)
        {
            InitializeComponent();
            GetParameter(args);
            InitProcess(x509);
        }

        /// <summary>
        /// Only args[0] is read, as up to four comma-separated parts: login key, CSRF token (also
        /// stored as client id), action, then an id whose meaning depends on the action. With no
        /// arguments nothing is assigned here beyond a new ParameterData.
        /// </summary>
        private void GetParameter(String[] args)
        {
            _parameterData = new ParameterData();

            if (args.Length == 0)
            {
            }
            else
            {
                // For example "key,tok,addDigitalSignature" yields three parts, and
                // "key,tok,toKhai100,A1" yields four, with A1 becoming AgreementId.
                String[] paramArr = args[0].Split(',');
                if (paramArr.Length == 0)
                    return;

                // The configured URL scheme text is removed wherever it occurs, then the rest is
                // URL-decoded, so the key may arrive as part of a custom-scheme link.
                _parameterData.LoginKey = paramArr[0].Replace(AppConfig.Instance.UrlSchemas, "").DecodeUrl();
                if (paramArr.Length > 1)
                {
                    // The same second part feeds both the token sent to the REST client and the
                    // client id used later by the buyer upload.
                    _parameterData.CsrfToken = paramArr[1];
                    _parameterData.ClientId = paramArr[1];
                } 
                if (paramArr.Length > 2)
                {
                    string action = paramArr[2];
                    // String.Equals on two strings is an ordinal, case-sensitive match, so
                    // "ToKhai100" would not select this branch.
                    if (String.Equals(action, "addDigitalSignature"))
                    {
                        _parameterData.Action = "addDigitalSignature";
                    }
                    else if (String.Equals(action, "toKhai100"))
                    {
                        _parameterData.Action = "toKhai100";
                        if (paramArr.Length > 3)
                        {
                            _parameterData.AgreementId = paramArr[3];
                        } else
                        {
                            DialogResult dialog = MessageBox.Show(@"Thiếu tham số hệ thống. Hãy xem lại", @"Lỗi hệ thống", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            if (dialog == DialogResult.OK)
                            {
                                Application.Exit();
                            }
                        }
                    }
                    else if (String.Equals(action, "message300"))
                    {
                        _parameterData.Action = "message300";
                        if (paramArr.Length > 3)
                        {
                            _parameterData.AgreementId = paramArr[3];
                        }
                        else
                        {
                            DialogResult dialog = MessageBox.Show(@"Thiếu tham số hệ thống. Hãy xem lại", @"Lỗi hệ thống", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            if (dialog == DialogResult.OK)
                            {
                                Application.Exit();
                            }
                        }
                    }
                    else if (String.Equals(action, "invoiceSignedByBuyer"))
                    {
                        _parameterData.Action = "invoiceSignedByBuyer";
                        if (paramArr.Length > 3)
                        {
                            _parameterData.InvoiceReferenceNumber = paramArr[3];
                        }
                        else
                        {
                            DialogResult dialog = MessageBox.Show(@"Thiếu tham số hệ thống. Hãy xem lại", @"Lỗi hệ thống", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            if (dialog == DialogResult.OK)
                            {
                                Application.Exit();
                            }
                        }
                    }
                    else if (paramArr.Length > 3)
                    {
                        // Any other action name with a fourth part is passed through as is;
                        // InitProcess then routes it to the generic SignXml flow, which asks the
                        // service for data and the signing node by this name.
                        _parameterData.Action = paramArr[2];
                        _parameterData.IdValue = paramArr[3];
                    }
                    else {
                        // With exactly three parts and an unknown third part, that part is taken
                        // as an invoice id: "key,tok,12345" gives InvoiceId "12345" and the seller
                        // signing flow.
                        _parameterData.InvoiceId = action;
                        _parameterData.Action = "invoiceSignedBySeller";
                    }
                }
            }
        }

        private void InitProcess(X509Certificate2 x509)
        {
            // Checked before the progress reporter and REST client exist, so this branch must
            // return before anything below touches them.
            if (_parameterData.LoginKey.IsNullOrEmpty())
            {
                DialogResult dialog = MessageBox.Show(@"Phiên đăng nhập hết hạn", @"Lỗi xác thực", MessageBoxButtons.OK, MessageBoxIcon.Error);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
                // Exit comes before the message loop, so Application.Run still shows the form:
                // it closes as it loads, and no flow starts.
                this.Load += (sender, e) => this.Close();
                return;
            }

            // Progress<int> runs this handler through the synchronization context current at
            // construction, which is the UI thread here because the form's controls already exist,
            // so reports made after an await still update controls safely. The bar's Maximum is
            // the default 100 since the designer never sets it.
            progress = new Progress<int>((value) =>
            {
                progressBar1.Value = value;
                // Each report blocks the UI thread for 100 ms before the label changes, so a burst
                // of reports is shown one after another.
                System.Threading.Thread.Sleep(100);
                percentLabel.Text = String.Format("{0}% Completed", value);
                // Reaching Maximum is the only place the timer is stopped, so every flow ends with
                // a report of 100 either on success or through changeProgressbarValue(null, 100).
                if (value >= progressBar1.Maximum)
                {
                    timer1.Stop();
                }
            });

            _x509 = x509;
            _webservices = new IamRestServices(_parameterData.LoginKey, _parameterData.CsrfToken);
            // Started before dispatching, so the bar animates while the first network call is
            // pending.
            timer1.Start();
            // Action names are matched exactly; anything not in these five, including an action
            // never assigned by GetParameter, falls through to SignXml.
            if (String.Equals(_parameterData.Action, "invoiceSignedBySeller"))
            {
                SignXmlInvoice();
            }
            else if (String.Equals(_parameterData.Action, "addDigitalSignature"))
            {
                AddDigitalSignature();
            }
            else if (String.Equals(_parameterData.Action, "toKhai100"))
            {
                SignXmlToKhai100();
            }
            else if (String.Equals(_parameterData.Action, "message300"))
            {
                SignXmlToMessage300();
            }
            else if (String.Equals(_parameterData.Action, "invoiceSignedByBuyer"))
            {
                SignXmlInvoiceByBuyer();
            }
            else
            {
                SignXml();
            }
        }

        /// <summary>
        /// Registers the certificate with the service instead of signing a document: sends its
        /// serial number, issuer name and validity window, then reports 45 before and 100 after the
        /// upload. It has no initial delay, so the code up to the first await runs inside the
        /// constructor.
        /// </summary>
        private async void AddDigitalSignature()
        {
            try
            {
                // The cast throws InvalidCastException when the private key is not an
                // RSACryptoServiceProvider, which lands in the general catch below.
                RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)_x509.PrivateKey;
                // ServicePointManager settings are process-wide, so this allows TLS 1.0, 1.1 and
                // 1.2 for every later request made through it in this process.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;

                String serialNumber = _x509.SerialNumber;
                // Passing true reads the issuer's simple name rather than the subject's.
                String issuedBy = GetTokenPartyName(_x509, true); // SimpleName
                DateTime fromDate = _x509.NotBefore;
                DateTime thruDate = _x509.NotAfter;

                // NotBefore and NotAfter are local times, formatted with milliseconds and a
                // 24-hour clock, and no time zone is sent.
                RequestData requestData = new RequestData()
                {
                    IdValue = serialNumber,
                    IssuedBy = issuedBy,
                    FromDate = fromDate.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    ThruDate = thruDate.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                };
                progress.Report(45);
                await _webservices.SendDigitalSignature(requestData);
                progress.Report(100);

                DialogResult dialog = MessageBox.Show(@"Thêm chữ ký số thành công", @"Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }

            }
            catch (RestException ex)
            {
                // Fills the bar to 100 so the progress handler stops the timer before the error
                // dialog appears.
                this.changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show(
                    ex.Message,
                    @"Thông báo",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
            }
            catch (Exception ex)
            {
                this.changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show(
                    String.Format(@"Xảy ra lỗi: {0} thêm chữ ký số. Hãy thử lại sau", ex.Message),
                    @"Thông báo",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
            }
        }

        /// <summary>
        /// Signs a declaration in three stages, each with its own catch: download the agreement
        /// XML, sign it at the taxpayer node with a server timestamp, then upload it with the
        /// signer's name. Milestones are 55, 88 and 100.
        /// </summary>
        private async void SignXmlToKhai100()
        {
            byte[] signedXml = null;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            
            RSACryptoServiceProvider rsa = null;
            byte[] agreementData;
            try
            {
                // Awaiting first makes the method return to InitProcess at once; the rest resumes
                // on the UI thread once the message loop runs, so the form is shown before the key
                // is read or any request starts.
                await Task.Delay(5);
                rsa = (RSACryptoServiceProvider)_x509.PrivateKey;
                agreementData = await _webservices.DownloadAgreement100Xml(_parameterData.AgreementId);
                progress.Report(55);
            }
            catch (RestException ex)
            {
                this.changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show(
                    ex.Message,
                    @"Thông báo",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
                return;
            } catch (Exception ex)
            {
                this.changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show(
                    String.Format(@"Xảy ra lỗi: {0} khi thực hiện xác thực tờ khai. Hãy thử lại sau", ex.Message),
                    @"Thông báo",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
                return;
            }
           
            try
            {
                // The agreement id becomes the signature's id, and the XPath fixes where in the
                // declaration the signature is placed.
                signedXml = await ExecuteSign(agreementData, _parameterData.AgreementId, "/TKhai/DSCKS/NNT", rsa);
                progress.Report(88);
            }
            catch (Exception ex)
            {
                this.changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show(
                    String.Format(@"Xảy ra lỗi: {0} khi thực hiện xác thực tờ khai. Hãy thử lại sau", ex.Message),
                    @"Thông báo",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
                return;
            }

            try
            {
                // Computed before the upload, so the dialog wording depends only on whether
                // ExecuteSign returned bytes, while a failed upload goes to the catches instead.
                bool isSuccess = signedXml != null;
                String signedBy = this.GetTokenPartyName(_x509);
                await _webservices.SendSignedAgreementXml(signedXml, _parameterData.AgreementId, signedBy);
                progress.Report(100);
                DialogResult dialog = MessageBox.Show(isSuccess ? @"Xác thực tờ khai thành công" : "Xảy ra lỗi xác thực tờ khai", @"Thông báo", MessageBoxButtons.OK, isSuccess ? MessageBoxIcon.Information : MessageBoxIcon.Error);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
            }
            catch (RestException ex)
            {
                this.changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show(
                    ex.Message,
                    @"Thông báo",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
            }
            catch (Exception ex)
            {
                this.changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show(
                    String.Format(@"Xảy ra lỗi: {0} khi thực hiện cập nhật trạng thái tờ khai. Hãy thử lại sau", ex.Message),
                    @"Thông báo",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
            }
        }
        
        /// <summary>
        /// Generic flow for any other action: pulls data by IdValue and action name, then either
        /// signs one XML document or signs each item of a batch with the same node, and pushes the
        /// result back. The service's response decides which dialog is shown.
        /// </summary>
        private async void SignXml()
        {
            byte[] signedXml = null;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            object pullData = null;
            String signedNode = null;
            String batchSigning = "N";
            List<ItemData> signedDataList = new List<ItemData>();


            RSACryptoServiceProvider rsa = null;

            try
            {
                await Task.Delay(5);
                rsa = (RSACryptoServiceProvider)_x509.PrivateKey;
                pullData = await _webservices.PullXmlData(_parameterData.IdValue, _parameterData.Action);

                // The service returns either a byte array (one document) or something else, which
                // the batch path below casts to an ItemData sequence; a different type fails that
                // cast and ends in the error dialog.
                string dataType = pullData.GetType().Name;
                if (String.Equals(dataType.ToLower(), "Byte[]".ToLower()))
                    batchSigning = "N";
                else
                {
                    // A slower tick interval for batches keeps the animation from racing ahead
                    // during the longer run.
                    timer1.Interval = 2000;
                    batchSigning = "Y";
                }

                // The XPath of the signature placeholder comes from the service per action. With
                // no node, the flow ends in the error dialog below.
                signedNode = await _webservices.GetSignedNodeByType(_parameterData.Action);
                if (signedNode == null)
                {
                    throw new Exception("Không tìm thấy chỗ ký hợp lệ");
                }

                progress.Report(45);
            }
            catch (RestException ex)
            {
                DialogResult dialog = MessageBox.Show(
                    ex.Message,
                    @"Thông báo",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
                return;
            }
            catch (Exception ex)
            {
                DialogResult dialog = MessageBox.Show(
                    String.Format(@"Xảy ra lỗi: {0} khi thực hiện ký hợp đồng. Hãy thử lại sau", ex.Message),
                    @"Thông báo",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
                return;
            }

            try
            {
                int completePercentAfterSign = 88;
                // A failed download or node lookup has ended the flow above, so signedNode is set.
                if (signedNode != null)
                {
                    if (String.Equals(batchSigning, "N"))
                    {
                        byte[] xmlData = (byte[])pullData;
                        signedXml = await ExecuteSign(xmlData, _parameterData.IdValue, signedNode, rsa);
                    } else
                    {
                        IEnumerable<ItemData> items = (IEnumerable<ItemData>)pullData;
                        // One 250 ms tick per item: 8 items give 2000 ms. With no items the
                        // interval becomes 0, which Timer rejects with an exception, so the flow
                        // ends in the error dialog below.
                        timer1.Interval = items.Count() * 250;
                        foreach (ItemData item in items)
                        {
                            // Items are signed one after another, each fetching its own server
                            // timestamp inside ExecuteSign.
                            byte[] signedData = await ExecuteSign(item.Data, item.Id, signedNode, rsa);
                            // Items whose signing returns null are left out of the upload rather
                            // than failing the batch.
                            if(signedData != null)
                            {
                                // The signed bytes are sent as UTF-8 text, so the document's
                                // encoding must be UTF-8 for the content to round-trip.
                                signedDataList.Add(new ItemData() { Id = item.Id, Content = Encoding.UTF8.GetString(signedData, 0, signedData.Length) });
                            }
                        }
                        
                        // Batches report a lower milestone after signing than single documents (58
                        // rather than 88).
                        completePercentAfterSign = 58;
                    }
                }
                    
                // Reached only if signing did not throw.
                progress.Report(completePercentAfterSign);
            }
            catch (Exception ex)
            {
                this.changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show(
                    String.Format(@"Xảy ra lỗi: {0} khi thực hiện ký. Hãy thử lại sau", ex.Message),
                    @"Thông báo",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
                return;
            }

            try
            {
                bool isSuccess = false;
                if (String.Equals(batchSigning, "Y"))
                    isSuccess = signedDataList.Count() > 0;
                else 
                    isSuccess = signedXml != null;

                String signedBy = this.GetTokenPartyName(_x509);
                String responseMsg = String.Empty;
                String success = "Y";

                Dictionary<string, string> respData;
                // The batch path uploads the list of signed items, and the single path uploads the
                // raw signed bytes; both return a string dictionary.
                if (String.Equals(batchSigning, "Y"))
                    respData = await _webservices.PushData(signedDataList, _parameterData.IdValue, signedBy, _parameterData.Action);
                else
                    respData = await _webservices.PushXmlData(signedXml, _parameterData.IdValue, signedBy, _parameterData.Action);

                // A missing "message" key leaves the dialog text empty, and a missing "isSuccess"
                // key keeps the default "Y", so only an explicit other value shows the error icon.
                if (respData.ContainsKey("message"))
                    responseMsg = respData["message"];
                if (respData.ContainsKey("isSuccess"))
                    success = respData["isSuccess"];
                progress.Report(100);

                // Only the exact string "Y" counts as success; "y" or "true" shows the error
                // dialog.
                if (String.Equals(success, "Y"))
                {
                    DialogResult dialog = MessageBox.Show(responseMsg, @"Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    if (dialog == DialogResult.OK)
                    {
                        Application.Exit();
                    }
                } else
                {
                    DialogResult dialog = MessageBox.Show(responseMsg, @"Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    if (dialog == DialogResult.OK)
                    {
                        Application.Exit();
                    }
                }
            }
            catch (RestException ex)
            {
                this.changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show(
                    ex.Message,
                    @"Thông báo",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
            }
            catch (Exception ex)
            {
                this.changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show(
                    String.Format(@"Xảy ra lỗi: {0} khi thực hiện ký. Hãy thử lại sau", ex.Message),
                    @"Thông báo",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
            }
        }

        /// <summary>
        /// Same three-stage shape as the declaration flow, but for the notice XML: downloads it by
        /// agreement id, signs it at the taxpayer node of the notice, and uploads it with the
        /// signer's name, with milestones 55, 78 and 100.
        /// </summary>
        private async void SignXmlToMessage300()
        {
            byte[] signedXml = null;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;

            byte[] agreementData = null;
            RSACryptoServiceProvider rsa = null;
            try
            {
                await Task.Delay(5);
                rsa = (RSACryptoServiceProvider)_x509.PrivateKey;
                agreementData = await _webservices.DownloadAgrtMessage300XmlAsync(_parameterData.AgreementId);
                progress.Report(55);
            }
            catch (RestException ex)
            {
                this.changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show(
                    ex.Message,
                    @"Thông báo",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
                return;
            }
            catch (Exception ex)
            {
                this.changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show(
                    String.Format(@"Xảy ra lỗi: {0} khi thực hiện xác thực tờ khai. Hãy thử lại sau", ex.Message),
                    @"Thông báo",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
                return;
            }

            try
            {
                // The agreement id is again used as the signature id.
                signedXml = await ExecuteSign(agreementData, _parameterData.AgreementId, "/TBao/DSCKS/NNT", rsa);
                progress.Report(78);
            }
            catch (Exception ex)
            {
                this.changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show(
                    String.Format(@"Xảy ra lỗi: {0} khi thực hiện xác thực tờ khai. Hãy thử lại sau", ex.Message),
                    @"Thông báo",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
                return;
            }

            try
            {
                bool isSuccess = signedXml != null;
                String signedBy = this.GetTokenPartyName(_x509);
                await _webservices.SendSignedAgreementMessage300Xml(signedXml, _parameterData.AgreementId, signedBy);
                progress.Report(100);
                DialogResult dialog = MessageBox.Show(isSuccess ? @"Xác thực thông báo thành công" : "Xảy ra lỗi xác thực thông báo", @"Thông báo", MessageBoxButtons.OK, isSuccess ? MessageBoxIcon.Information : MessageBoxIcon.Error);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
            }
            catch (RestException ex)
            {
                this.changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show(
                    ex.Message,
                    @"Thông báo",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
            }
            catch (Exception ex)
            {
                this.changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show(
                    String.Format(@"Xảy ra lỗi: {0} khi thực hiện cập nhật trạng thái tờ khai. Hãy thử lại sau", ex.Message),
                    @"Thông báo",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
            }
        }

        /// <summary>
        /// Buyer-side confirmation of an invoice found by reference number: downloads the invoice
        /// XML and its header, signs at the buyer node, then uploads by reference number.
        /// Milestones are 55, 78 and 100.
        /// </summary>
        private async void SignXmlInvoiceByBuyer()
        {
            byte[] signedXml = null;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;

            byte[] invoiceData = null;
            Dictionary<string, string> invoiceHeaderData = null;
            RSACryptoServiceProvider rsa = null;
            try
            {
                await Task.Delay(5);
                rsa = (RSACryptoServiceProvider)_x509.PrivateKey;
                // Both lookups use the same reference number; if either throws, neither result is
                // used for signing.
                invoiceData = await _webservices.DownloadInvoiceXmlByReference(_parameterData.InvoiceReferenceNumber);
                invoiceHeaderData = await _webservices.GetInvoiceHeaderByReference(_parameterData.InvoiceReferenceNumber);
                progress.Report(55);

            }
            catch (RestException ex)
            {
                this.changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show(
                    ex.Message,
                    @"Thông báo",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                    return;
                }
            }
            catch (Exception ex)
            {
                this.changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show(
                    String.Format(@"Xảy ra lỗi: {0} khi thực hiện xác nhận chữ ký. Hãy thử lại sau", ex.Message),
                    @"Thông báo",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                    return;
                }
            }

            try
            {
                // The signature id is the invoiceId from the header lookup, not the reference
                // number. A missing key or header throws and ends the flow in the error dialog.
                signedXml = await ExecuteSign(invoiceData, invoiceHeaderData["invoiceId"], "/HDon/DSCKS/NMua", rsa);

                progress.Report(78);
            }
            catch (Exception ex)
            {
                this.changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show(
                    String.Format(@"Xảy ra lỗi: {0} khi thực hiện xác nhận chữ ký. Hãy thử lại sau", ex.Message),
                    @"Thông báo",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
                return;
            }

            try
            {
                bool isSuccess = signedXml != null;
                // The buyer upload is keyed by reference number and client id, not the signer name.
                await _webservices.SendSignedInvoiceBuyerXml(signedXml, _parameterData.InvoiceReferenceNumber, _parameterData.ClientId);
                progress.Report(100);
                DialogResult dialog = MessageBox.Show(isSuccess ? @"Xác thực hóa đơn thành công" : "Xác thực lỗi", @"Thông báo", MessageBoxButtons.OK, isSuccess ? MessageBoxIcon.Information : MessageBoxIcon.Error);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
            }
            catch (RestException ex)
            {
                this.changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show(
                    ex.Message,
                    @"Thông báo",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                    return;
                }
            }
            catch (Exception ex)
            {
                this.changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show(
                    String.Format(@"Xảy ra lỗi: {0} khi thực hiện xác nhận chữ ký. Hãy thử lại sau", ex.Message),
                    @"Thông báo",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                    return;
                }
            }
        }

        /// <summary>
        /// Seller-side signing of an invoice by its id: downloads the XML, signs it at the seller
        /// node, and uploads it with the signer's name. Milestones are 55, 78 and 100.
        /// </summary>
        private async void SignXmlInvoice()
        {
            byte[] signedXml = null;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;

            byte[] invoiceData = null;
            RSACryptoServiceProvider rsa = null;
            try
            {
                await Task.Delay(5);
                rsa = (RSACryptoServiceProvider)_x509.PrivateKey;
                invoiceData = await _webservices.DownloadInvoiceXmlAsync(_parameterData.InvoiceId);

                progress.Report(55);

            }
            catch (RestException ex)
            {
                this.changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show(
                    ex.Message,
                    @"Thông báo",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                    return;
                }
            }
            catch (Exception ex)
            {
                this.changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show(
                    String.Format(@"Xảy ra lỗi: {0} khi thực hiện xác nhận chữ ký. Hãy thử lại sau", ex.Message),
                    @"Thông báo",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                    return;
                }
            }

            try
            {
                // Unlike the buyer flow, the invoice id from the argument is used directly as the
                // signature id.
                signedXml = await ExecuteSign(invoiceData, _parameterData.InvoiceId, "/HDon/DSCKS/NBan", rsa);

                progress.Report(78);
            }
            catch (Exception ex)
            {
                this.changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show(
                    String.Format(@"Xảy ra lỗi: {0} khi thực hiện xác nhận chữ ký. Hãy thử lại sau", ex.Message),
                    @"Thông báo",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
                return;
            }

            try
            {
                bool isSuccess = signedXml != null;
                String signedBy = this.GetTokenPartyName(_x509);
                await _webservices.SendSignedInvoiceXml(signedXml, _parameterData.InvoiceId, signedBy);
                progress.Report(100);
                DialogResult dialog = MessageBox.Show(isSuccess ? @"Xác thực hóa đơn thành công" : "Xác thực lỗi", @"Thông báo", MessageBoxButtons.OK, isSuccess ? MessageBoxIcon.Information : MessageBoxIcon.Error);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
            }
            catch (RestException ex)
            {
                this.changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show(
                    ex.Message,
                    @"Thông báo",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                    return;
                }
            }
            catch (Exception ex)
            {
                this.changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show(
                    String.Format(@"Xảy ra lỗi: {0} khi thực hiện xác nhận chữ ký. Hãy thử lại sau", ex.Message),
                    @"Thông báo",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                    return;
                }
            }
        }

        /// <summary>
        /// Signs one document: fetches the server's timestamp, parses it as the signing time, and
        /// hands data, id, node path, key and certificate to ExecSignData, returning its bytes
        /// unchanged. Every caller keeps the default step of 2, which matches the designer's Step.
        /// </summary>
        private async Task<byte[]> ExecuteSign(byte[] data, String signDataId, String nodePath, RSACryptoServiceProvider rsa, int progressStepAfterSign = 2)
        {
            // A zero Step turns timer ticks into reports of the unchanged value while the
            // timestamp request and signing run, so the bar holds still until the step is
            // restored.
            progressBar1.Step = 0;
            String timestamp = await _webservices.GetTimestamp();
            // The timestamp must match "yyyy-MM-dd HH:mm:ss" exactly, using the current culture
            // for the rest; any other shape throws FormatException, which the callers' general
            // catch turns into an error dialog.
            DateTime signedDate = DateTime.ParseExact(timestamp, "yyyy-MM-dd HH:mm:ss", null);
            byte[] signedXml = EInvoiceTools.Business.SignInvoiceXml.ExecSignData(data, signDataId, nodePath, rsa, _x509, signedDate);
            
            progressBar1.Step = progressStepAfterSign;

            return signedXml;
        }

        /// <summary>
        /// Returns the simple name (normally the common name) of the subject, or of the issuer when
        /// forIssuer is true; the flows use the subject form as the signer name sent with uploads.
        /// </summary>
        private String GetTokenPartyName(X509Certificate2 x509, bool forIssuer = false)
        {
            return x509.GetNameInfo(X509NameType.SimpleName, forIssuer);
        }

        /// <summary>
        /// Each tick advances the bar by Step only while it stays under Maximum minus Step: with
        /// Step 2 and Maximum 100, a value of 96 becomes 98, and at 98 the ticks stop moving it, so
        /// 100 comes only from an explicit report.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            int step = progressBar1.Step;
            if (progressBar1.Value < progressBar1.Maximum - step)
            {
                this.changeProgressbarValue(step, null);
            }
        }

        /// <summary>
        /// Moves the bar in one of two modes: with only incrementValue it reports the current value
        /// plus the increment, and with only minValue it raises the bar to that value if it is
        /// lower. Every change goes through the progress reporter, so the bar changes when the
        /// posted report runs, not on return.
        /// </summary>
        private void changeProgressbarValue(int? incrementValue, int? minValue)
        {
            lock (progressValueLock)
            {
                int curValue = progressBar1.Value;
                // A full bar is left alone, so a late tick or a second error cannot report past
                // Maximum.
                if (progressBar1.Value >= progressBar1.Maximum)
                    return;

                // Calls with neither argument do nothing.
                if (!incrementValue.HasValue && !minValue.HasValue)
                    return;

                if (!minValue.HasValue)
                {
                    // From a tick with Step 2 and value 40 this reports 42.
                    progress.Report(curValue + (incrementValue ?? 0));
                } else if(!incrementValue.HasValue && (curValue < minValue) && minValue.HasValue)
                {
                    // From an error path with value 55 and minValue 100 this reports 100, which
                    // also stops the timer in the progress handler.
                    progress.Report(minValue ?? 1);
                }
            }
        }
    }
}
