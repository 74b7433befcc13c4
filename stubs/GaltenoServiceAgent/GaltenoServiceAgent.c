/*
 * Stand-in for GaltenoServiceAgent.dll, the client library of the privileged service agent (a host
 * program that cannot be had). Built by stubs/Stubs.csproj with gcc into libGaltenoServiceAgent.so,
 * which Mono loads for [DllImport("GaltenoServiceAgent.dll")] from the assembly's folder.
 * It records each request, fills the ZAS info reply, answers the UI state byte and reports success;
 * ZaCmdFunc answers the desktop-input command. TakeLastAgentRequest lets tests read the record.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>

/* The values of ServiceRpcCmd (src/ServiceRpcCmd.cs); 14 is GaltenoAgent's file permission request. */
enum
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
    RPC_CMD_SET_FILE_PERMISSION = 14,
};

#define ZA_CMD_IS_DESKTOP_INPUT_RECEIVED 20001

static const int16_t zas_version[4] = { 1, 2, 3, 4 };
static const char zas_path[] = "C:\\Program Files\\BRIVERIA\\ZAS";

static pthread_mutex_t record_lock = PTHREAD_MUTEX_INITIALIZER;
static int32_t last_cmd = 0;
static int32_t last_len = -1;
static unsigned char last_buf[1024];

void *InitializeFunc(void)
{
    return malloc(1);
}

int64_t CloseRpcFunc(void *client)
{
    free(client);
    return 0;
}

int32_t RpcGaltenoAgentRequest(void *client, int32_t cmd, int32_t len, void *buf, uint32_t *result)
{
    unsigned char *data = (unsigned char *)buf;

    pthread_mutex_lock(&record_lock);
    last_cmd = cmd;
    last_len = len;
    if (data != NULL && len > 0)
    {
        memcpy(last_buf, data, len < (int32_t)sizeof(last_buf) ? len : (int32_t)sizeof(last_buf));
    }
    pthread_mutex_unlock(&record_lock);

    switch (cmd)
    {
    case RPC_CMD_ZAS_INFO:
        /* Four version shorts, then the install path as UTF-16 with a null from byte 8. */
        if (data != NULL && len >= 8 + 2 * (int32_t)sizeof(zas_path))
        {
            memcpy(data, zas_version, sizeof(zas_version));
            for (size_t i = 0; i < sizeof(zas_path); i++)
            {
                uint16_t c = (unsigned char)zas_path[i];
                memcpy(data + 8 + 2 * i, &c, 2);
            }
        }
        break;
    case RPC_CMD_GET_UI_CONNECTED_STATE:
        /* The UI is connected. */
        if (data != NULL && len >= 1)
        {
            data[0] = 1;
        }
        break;
    }

    *result = 0;
    return 1;
}

/* A BSTR as Mono frees it: a uint32 byte length, UTF-16 text with a null; the pointer is to the text. */
static uint16_t *bstr_from_ascii(const char *text)
{
    size_t n = strlen(text);
    unsigned char *block = malloc(4 + 2 * n + 2);
    uint32_t bytes = (uint32_t)(2 * n);
    memcpy(block, &bytes, 4);
    uint16_t *chars = (uint16_t *)(block + 4);
    for (size_t i = 0; i < n; i++)
    {
        chars[i] = (unsigned char)text[i];
    }
    chars[n] = 0;
    return chars;
}

uint16_t *ZaCmdFunc(int32_t cmd, int32_t target, uint16_t *request)
{
    if (cmd == ZA_CMD_IS_DESKTOP_INPUT_RECEIVED)
    {
        return bstr_from_ascii("{\"is_desktop_input_received\":\"1\"}");
    }
    return NULL;
}

/* For tests: the command and payload of the last request since the last call; -1 when there was none. */
int32_t TakeLastAgentRequest(int32_t *cmd, unsigned char *buf, int32_t cap)
{
    pthread_mutex_lock(&record_lock);
    int32_t len = last_len;
    *cmd = last_cmd;
    if (len > 0)
    {
        memcpy(buf, last_buf, len < cap ? len : cap);
    }
    last_cmd = 0;
    last_len = -1;
    pthread_mutex_unlock(&record_lock);
    return len;
}
