namespace BRIVERIA.Galteno
{
    /// <summary>
    /// The commands of RpcGaltenoAgentRequest that the service agent accepts (the native stand-in,
    /// stubs/GaltenoServiceAgent, uses the same values).
    /// </summary>
    public enum ServiceRpcCmd
    {
        RPC_CMD_ZAS_INFO = 1,
        RPC_CMD_UPDATE_UWP_POWER_SETTING = 2,
        RPC_CMD_RESET_UWP_POWER_SETTING = 3,
        RPC_CMD_ENABLE_NIC_WAKEUP_CONFIG = 4,
        RPC_CMD_DISABLE_NIC_WAKEUP_CONFIG = 5,
        RPC_CMD_NOTIFY_BRIVERIA_NEAR_UI_STATE = 6,
        RPC_CMD_GET_UI_CONNECTED_STATE = 7,
        RPC_CMD_SET_RECOVERY_DATA_TO_SERVICE = 8,
        RPC_CMD_STOP_SERVICE_AGENT_WATCH_DOG = 9,
        RPC_CMD_SENT_DEVICE_WAKE_UP_EVENT = 10,
        RPC_CMD_LAUNCH_REALTEK_ETHERNET_SERVICE = 11,
        RPC_CMD_LAUNCH_REALTEK_SERVICE_WITH_ARG = 12,
    }
}
