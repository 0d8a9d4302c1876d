using System;

namespace myinvoiceSign.Models
{
    /// <summary>
    /// A digital signature (certificate) registered with the service.
    /// </summary>
    public class RequestData
    {
        public String IdValue { get; set; }
        public String IssuedBy { get; set; }
        public String FromDate { get; set; }
        public String ThruDate { get; set; }
    }
}
