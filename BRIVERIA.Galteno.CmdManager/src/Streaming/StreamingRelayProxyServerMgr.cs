using System;

namespace BRIVERIA.Galteno.Streaming
{
    /// <summary>
    /// The relay proxies of streaming. Nothing in this version opens one (no line of the code starts
    /// a streaming relay proxy), so there is never one to close; Core closes them all when the
    /// streaming server stops.
    /// </summary>
    class StreamingRelayProxyServerMgr : GaltenoLog
    {
        private static readonly Lazy<StreamingRelayProxyServerMgr> LazyInstance = new Lazy<StreamingRelayProxyServerMgr>(() => new StreamingRelayProxyServerMgr());
        public static StreamingRelayProxyServerMgr Instance => LazyInstance.Value;

        public void CloseAll(string reason)
        {
            LogDebug($"StreamingRelayProxyServerMgr.CloseAll() -> [{reason}] no relay proxy is open.");
        }
    }
}
