using System;

namespace EInvoiceTools.Models
{
    /// <summary>
    /// The fields of the launch argument, as Form1.GetParameter splits them.
    /// </summary>
    public class ParameterData
    {
        public String LoginKey { get; set; }
        public String CsrfToken { get; set; }
        public String ClientId { get; set; }
        public String Action { get; set; }
        public String InvoiceId { get; set; }
        public String InvoiceReferenceNumber { get; set; }
        public String AgreementId { get; set; }
        public String IdValue { get; set; }
    }
}
