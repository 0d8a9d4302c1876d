using System;

namespace myinvoiceSign
{
    /// <summary>
    /// A refusal of the web service. Message is the service's own message, which Form1 shows.
    /// </summary>
    public class RestException : Exception
    {
        public RestException(String message) : base(message)
        {
        }
    }
}
