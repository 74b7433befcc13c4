using System;
using System.Net.NetworkInformation;

namespace BRIVERIA.Galteno
{
    /// <summary>
    /// Which wake-on-wireless/LAN tools apply to this machine, from its network adapters' descriptions
    /// (read once): Intel and Qualcomm Wi-Fi, Realtek Ethernet and Realtek Wi-Fi.
    /// </summary>
    class NetworkEventManger : GaltenoLog
    {
        /// <summary>
        /// Lazy runs the adapter scan once, on the first Instance access. By default only one
        /// thread runs the constructor.
        /// </summary>
        private static readonly Lazy<NetworkEventManger> LazyInstance = new Lazy<NetworkEventManger>(() => new NetworkEventManger());

        public static NetworkEventManger Instance => LazyInstance.Value;

        public bool SupportIntelWoW { get; private set; }

        public bool SupportQualcommWoW { get; private set; }

        public bool SupportRtkEthWoW { get; private set; }

        public bool SupportRtkWIFIWoW { get; private set; }

        private NetworkEventManger()
        {
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                // A null description becomes empty, so IndexOf cannot throw.
                string description = adapter.Description ?? string.Empty;
                bool wifi = adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
                bool ethernet = adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet;

                // Each flag is OR-ed across adapters: one matching adapter is enough, and a later
                // adapter never clears it. Matching is a case-insensitive substring test.
                SupportIntelWoW |= wifi && description.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0;
                SupportQualcommWoW |= wifi && description.IndexOf("Qualcomm", StringComparison.OrdinalIgnoreCase) >= 0;
                SupportRtkEthWoW |= ethernet && description.IndexOf("Realtek", StringComparison.OrdinalIgnoreCase) >= 0;
                // The same vendor name sets the Ethernet or the Wi-Fi flag depending only on the
                // adapter type.
                SupportRtkWIFIWoW |= wifi && description.IndexOf("Realtek", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            // The flags are set only in this constructor. Adapters added after the first Instance
            // access are never seen.
            LogCritical($"WoW support: Intel={SupportIntelWoW}, Qualcomm={SupportQualcommWoW}, RtkEth={SupportRtkEthWoW}, RtkWIFI={SupportRtkWIFIWoW}");
        }
    }
}
