using System;
using System.Collections.Generic;

namespace BRIVERIA.Galteno
{
    /// <summary>
    /// What a relayed mapping or pairing request carries to the host: its URL (target first),
    /// headers and body text.
    /// </summary>
    public class HostRequestEventArgs : EventArgs
    {
        public string Url { get; set; }

        public IReadOnlyDictionary<string, string> Headers { get; set; }

        public string Body { get; set; }
    }
}
