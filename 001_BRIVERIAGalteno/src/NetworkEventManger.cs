using System;

namespace BRIVERIA.Galteno
{
    class NetworkEventManger : GaltenoLog
    {
        private static readonly Lazy<NetworkEventManger> LazyInstance = new Lazy<NetworkEventManger>(() => new NetworkEventManger());

        public static NetworkEventManger Instance => LazyInstance.Value;

        public bool SupportIntelWoW { get; private set; }

        public bool SupportQualcommWoW { get; private set; }

        public bool SupportRtkEthWoW { get; private set; }

        public bool SupportRtkWIFIWoW { get; private set; }
    }

    class PowerEventHandler : GaltenoLog
    {
        private static readonly Lazy<PowerEventHandler> LazyInstance = new Lazy<PowerEventHandler>(() => new PowerEventHandler());

        public static PowerEventHandler Instance => LazyInstance.Value;

        public volatile bool powermgr_resume_state;
    }
}
