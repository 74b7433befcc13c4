namespace BRIVERIA.Galteno.Streaming
{
    /// <summary>
    /// A streaming request of a proxy client. Core only names the type (its _streamingReqs list,
    /// which nothing fills), so it has no members.
    /// </summary>
    class StreamingProxyClientTask
    {
    }
}
