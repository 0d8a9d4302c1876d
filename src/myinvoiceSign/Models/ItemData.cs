using System;

namespace myinvoiceSign.Models
{
    /// <summary>
    /// One document of a batch: Data as pulled from the service, Content as the signed XML
    /// pushed back.
    /// </summary>
    public class ItemData
    {
        public String Id { get; set; }
        public byte[] Data { get; set; }
        public String Content { get; set; }
    }
}
