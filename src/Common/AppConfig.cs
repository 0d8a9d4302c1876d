using System;
using System.Configuration;

namespace EInvoiceTools.Common
{
    /// <summary>
    /// The settings of App.config (appSettings), read once.
    /// </summary>
    public sealed class AppConfig
    {
        public static readonly AppConfig Instance = new AppConfig();

        /// <summary>
        /// The URL scheme prefix that the web page puts before the launch argument.
        /// </summary>
        public String UrlSchemas { get; private set; }

        /// <summary>
        /// The base URL of the e-invoice web services.
        /// </summary>
        public String ServiceUrl { get; private set; }

        private AppConfig()
        {
            UrlSchemas = ConfigurationManager.AppSettings["UrlSchemas"];
            ServiceUrl = ConfigurationManager.AppSettings["ServiceUrl"];
        }
    }
}
