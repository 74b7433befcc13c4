using System;

namespace BRIVERIA.Galteno.Streaming
{
    /// <summary>
    /// The TCP proxies of streaming (P2P streaming). Nothing in this version opens one (no line of
    /// the code starts a streaming TCP proxy), so there is never one to close; Core closes them all
    /// when the streaming server stops or the P2P channel goes.
    /// </summary>
    class StreamingTcpProxyServerMgr : GaltenoLog
    {
        private static readonly Lazy<StreamingTcpProxyServerMgr> LazyInstance = new Lazy<StreamingTcpProxyServerMgr>(() => new StreamingTcpProxyServerMgr());
        public static StreamingTcpProxyServerMgr Instance => LazyInstance.Value;

        public void CloseAllProxyServer(string reason)
        {
            LogDebug($"StreamingTcpProxyServerMgr.CloseAllProxyServer() -> [{reason}] no TCP proxy is open.");
        }
    }
}
