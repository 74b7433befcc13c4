namespace BRIVERIA.Galteno.Signaling
{
    /// <summary>
    /// The client side of a signaling channel. Core only names the type; this provider side has no use for it.
    /// </summary>
    class SignalingSender
    {
    }
}
