namespace BRIVERIA.Galteno.RemoteDesktop.Utility
{
    /// <summary>
    /// Ready is 0, the default value of an unset field of this type.
    /// </summary>
    public enum RdpSettingState
    {
        Ready = 0,
        NotAllowed,
        ChannelFailed,
    }
}
