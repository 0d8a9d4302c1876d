using System;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace EInvoiceTools
{
    static class Program
    {
        /// <summary>
        /// Starts Form1 with the launch argument and the signing certificate from the current
        /// user's personal store.
        /// </summary>
        [STAThread]
        internal static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            X509Certificate2 x509 = FindSigningCertificate();
            if (x509 == null)
            {
                MessageBox.Show(@"Không tìm thấy chữ ký số. Hãy cắm USB token và thử lại", @"Lỗi chữ ký số", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            Application.Run(new Form1(x509, args));
        }

        /// <summary>
        /// The first certificate of the store that has a private key and is valid now, or null.
        /// </summary>
        internal static X509Certificate2 FindSigningCertificate()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                foreach (X509Certificate2 x509 in store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false))
                {
                    if (x509.HasPrivateKey)
                        return x509;
                }
                return null;
            }
            finally
            {
                store.Close();
            }
        }
    }
}
