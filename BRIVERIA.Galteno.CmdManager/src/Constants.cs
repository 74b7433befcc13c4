using System;

namespace BRIVERIA.Galteno
{
    public static class Constants
    {
        /// <summary>
        /// The cloud base URL until UpdateServerUrl or the dbg_server setting replaces it.
        /// </summary>
        public static readonly Uri zA_default_baseUrl = new Uri("http://127.0.0.1:5080/");
    }

    public static class IP2CountryHelper
    {
        /// <summary>
        /// Whether the country is looked up through the MSFT geo location (dbg_msft_cc "on").
        /// </summary>
        public static bool use_msft_geo_location = false;
    }
}
