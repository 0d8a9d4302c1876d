using System;

namespace EInvoiceTools.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Decodes a URL-encoded value, such as the login key that the web page puts into the
        /// launch URL.
        /// </summary>
        public static String DecodeUrl(this String value)
        {
            return System.Net.WebUtility.UrlDecode(value);
        }

        public static bool IsNullOrEmpty(this String value)
        {
            return String.IsNullOrEmpty(value);
        }
    }
}
