/*
 * Core's external API helpers send commands to two back ends and turn the replies into plain
 * values. Relay commands go through _connector as JSON text, and their error_code and
 * response_value fields are parsed into counts or flags. Agent requests open a fresh RPC client
 * with InitializeFunc, pin a byte buffer, call RpcGaltenoAgentRequest with a ServiceRpcCmd code
 * and close the client in a finally block. Three of these RPC methods first read
 * RecoveryManager.Instance._ui_connected_state and can return without contacting the service. The
 * rest store version, language and region strings, resolve and persist a device UUID through
 * ConfigureManager and the registry, and run the vendor WoW disable steps on parallel tasks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using System.Runtime.InteropServices;

namespace BRIVERIA.Galteno
{
    internal partial class Core : GaltenoLog
    {
        /// <summary>
        /// Sends one command through _connector and returns the integer found in response_value.
        /// For example, the reply {"error_code":"0","response_value":"7"} gives 7. A value of "7.5"
        /// or "abc" fails TryParse, which also resets count to 0, so the method returns 0 and logs
        /// the parse failure.
        /// </summary>
        public int GetRelayFileTaskCount()
        {
            // Returns 0 when there is no connector, when the reply reports an error, when the
            // value is not an integer, or on any exception.
            int count = 0;
            // JObject.Parse throws on text that is not a JSON object, so an unexpected reply
            // format also ends in the catch below rather than reaching the caller.
            try
            {
                if (_connector != null)
                {
                    // The command is sent as a JSON text naming the command. The reply is expected
                    // to carry error_code and response_value.
                    string callerMessage = string.Format(@"{{""cmd"":""{0}"", }}", "get_file_task_count");
                    // The call is synchronous: the method blocks until
                    // RelayServerConnectionCommander hands back its reply text.
                    Newtonsoft.Json.Linq.JObject reply = Newtonsoft.Json.Linq.JObject.Parse(_connector.RelayServerConnectionCommander(callerMessage));

                    // error_code "0" means success. A reply lacking either property throws and
                    // ends in the catch, returning the default.
                    string error_code = reply.Property("error_code").Value.ToString();
                    // error_code is compared as text, so both a JSON number 0 and a JSON string
                    // "0" render as "0" and count as success.
                    if (error_code == "0")
                    {
                        // ToString on the JSON value gives the same text for the number 7 and the
                        // string "7", so either form parses below.
                        string response_value = reply.Property("response_value").Value.ToString();
                        if (Int32.TryParse(response_value, out count))
                        {
                            LogInfo($"GetRelayFileTaskCount response_value = {response_value}, count = {count}");
                        }
                        else
                        {
                            LogInfo($"GetRelayFileTaskCount response_value = {response_value}, int.TryParse fail");
                        }
                    }
                    else
                    {
                        LogInfo($"GetRelayFileTaskCount error_code = {error_code}");
                    }
                }
            }
            catch (Exception ee)
            {
                // Exceptions are logged at info level here, while SetSkipOnCloseLoginTask logs the
                // same case as critical.
                LogInfo($"Exception", ee);
            }
            return count;
        }
        /// <summary>
        /// Sends a single command and reports success only when the reply's integer is zero.
        /// Examples: response_value "0" gives true; "2" parses but gives false; "" fails TryParse
        /// and gives false, with the parse failure logged.
        /// </summary>
        public bool StopRelayFileTask()
        {
            // false unless the reply has error_code "0" and a response_value equal to 0.
            bool result = false;
            int ret = 0;
            try
            {
                if (_connector != null)
                {
                    string callerMessage = string.Format(@"{{""cmd"":""{0}"", }}", "stop_file_task_count");
                    Newtonsoft.Json.Linq.JObject reply = Newtonsoft.Json.Linq.JObject.Parse(_connector.RelayServerConnectionCommander(callerMessage));

                    string error_code = reply.Property("error_code").Value.ToString();
                    if (error_code == "0")
                    {
                        string response_value = reply.Property("response_value").Value.ToString();
                        var ret_result = Int32.TryParse(response_value, out ret);
                        // ret_result is checked together with ret because a failed TryParse also
                        // sets ret to 0. Without that check, an unparsable reply would look like a
                        // zero reply and return true.
                        result = (ret_result && ret == 0) ? true : false;
                        if (ret_result)
                        {
                            LogInfo($"StopRelayFileTask response_value = {response_value}, result = {result}");
                        }
                        else
                        {
                            LogInfo($"StopRelayFileTask response_value = {response_value}, int.TryParse fail");
                        }
                    }
                    else
                    {
                        LogInfo($"StopRelayFileTask error_code = {error_code}");
                    }
                }
            }
            catch (Exception ee)
            {
                LogInfo($"Exception", ee);
            }
            return result;
        }

        /// <summary>
        /// Picks one of two command names from enable and returns the boolean carried in the reply,
        /// not a plain success flag. A disable request answered with "False" therefore returns
        /// false, exactly as an error or exception would.
        /// </summary>
        public bool SetSkipOnCloseLoginTask(bool enable)
        {
            bool result = false;
            // Serialises enable and disable requests so two commands are never in flight at once.
            // It is released in finally, even on exception.
            _core_skip_on_close_login_task_sem.Wait();
            // Wait is called before the try, so the finally only releases a count this call
            // actually took.
            try
            {
                if (_connector != null)
                {
                    string cmd_string = @"{{""cmd"":""{0}"", }}";
                    // Example: enable=true sends the text
                    // {"cmd":"enable_skip_on_close_login_task", } and enable=false sends the
                    // disable name in the same template.
                    string callerMessage = (enable) ? string.Format(cmd_string, "enable_skip_on_close_login_task") : string.Format(cmd_string, "disable_skip_on_close_login_task");
                    Newtonsoft.Json.Linq.JObject reply = Newtonsoft.Json.Linq.JObject.Parse(_connector.RelayServerConnectionCommander(callerMessage));

                    string error_code = reply.Property("error_code").Value.ToString();
                    if (error_code == "0")
                    {
                        // A JSON boolean renders as "True" or "False" through ToString, so it
                        // parses the same way as the string forms.
                        string response_value = reply.Property("response_value").Value.ToString();
                        // result stays false when the reply is not "True" or "False"
                        // (case-insensitive), as well as on error or exception.
                        bool response = (Boolean.TryParse(response_value, out result));
                        LogInfo($"SetSkipOnCloseLoginTask response_value = {response_value}, bool.TryParse = {response}");
                    }
                    else
                    {
                        LogInfo($"SetSkipOnCloseLoginTask error_code = {error_code}");
                    }
                }
            }
            catch (Exception ee)
            {
                // Failures are logged as critical here. The semaphore is still released by the
                // finally that follows, so later callers are not blocked.
                LogCritical($"Exception", ee);
            }
            finally
            {
                _core_skip_on_close_login_task_sem.Release();
            }

            return result;
        }
        public void GetZasInfo(out string ver, out string path)
        {
            // The defaults stay in place if the client cannot be opened, the call fails or
            // anything throws. Callers always get non-null out values.
            IntPtr rpcClient = IntPtr.Zero;
            //default value
            ver = "0.0.0.0";
            path = "none";
            try
            {
                // A new client is opened on each call and closed in the outer finally; none is
                // kept between calls. The outer try has no catch, so an exception thrown by
                // InitializeFunc leaves the method after that finally runs, with the defaults
                // already assigned.
                rpcClient = InitializeFunc();
                // 528 bytes is the reply buffer the service fills for the info command. The
                // version and path offsets below depend on this layout.
                byte[] buf = new byte[528];
                // With no RPC client, the request is skipped and only logged.
                if (rpcClient != IntPtr.Zero)
                {
                    if (buf != null)
                    {
                        // Pinning keeps the garbage collector from moving buf while native code
                        // writes through the raw address. The pin must therefore last until
                        // RpcGaltenoAgentRequest has returned.
                        var pinnedBuf = GCHandle.Alloc(buf, GCHandleType.Pinned);
                        var pinnedBufAddr = IntPtr.Zero;
                        try
                        {
                            pinnedBufAddr = pinnedBuf.AddrOfPinnedObject();

                            UInt32 rpc_result = 0;
                            // Only ret decides whether the buffer is decoded. rpc_result is not
                            // consulted here, unlike in GetCallGetUiConnectedState.
                            var ret = RpcGaltenoAgentRequest(rpcClient, (int)ServiceRpcCmd.RPC_CMD_ZAS_INFO, buf.Length, pinnedBufAddr, ref rpc_result);

                            // The decoded path covers bytes 8 through 267. Bytes from 268 to the
                            // end of the 528-byte buffer are not read by this method.
                            if (ret)
                            {
                                // Int16 is signed, so a component above 32767 would print as a
                                // negative number.
                                ver = $"{ BitConverter.ToInt16(buf, 0)}.{ BitConverter.ToInt16(buf, 2)}.{ BitConverter.ToInt16(buf, 4)}.{ BitConverter.ToInt16(buf, 6)}";
                                // The path is UTF-16 text from byte 8. Only 260 bytes are decoded,
                                // which is at most 130 characters. Trailing NULs of the fixed-size
                                // field are trimmed.
                                path = Encoding.Unicode.GetString(buf, 8, 260).TrimEnd('\0');
                            }
                        }
                        catch(Exception ee)
                        {
                            // This catch only covers the RPC call and the decoding. Exceptions
                            // raised before it, while opening the client or pinning, are not
                            // caught in this method.
                            LogCritical($"Exception", ee);
                        }
                        finally
                        {
                            // The handle is freed only once its address was obtained. This pairs
                            // Alloc with exactly one Free per call.
                            if (pinnedBufAddr != IntPtr.Zero)
                            {
                                pinnedBuf.Free();
                                pinnedBufAddr = IntPtr.Zero;
                            }
                        }
                    }
                }
                else
                {
                    LogInfo("RpcClient == IntPtr.Zero");
                }
            }
            finally
            {
                // The RPC client is closed on every path, including exceptions, once it was
                // opened.
                if (rpcClient != IntPtr.Zero)
                {
                    CloseRpcFunc(rpcClient);
                    rpcClient = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Sends a payload-free command through the same open, pin, request, unpin and close
        /// sequence as GetZasInfo. Callers get no outcome: the delivery status only reaches the
        /// log, and nothing is retried.
        /// </summary>
        public void UpdateUwpPowerSetting()
        {
            IntPtr rpcClient = IntPtr.Zero;
            try
            {
                // An exception from InitializeFunc is not caught in this method, because the outer
                // try has only a finally.
                rpcClient = InitializeFunc();
                // Single-byte buffer. These commands carry no payload, but the service still
                // receives a valid pinned address and length.
                byte[] buf = new byte[1];
                if (rpcClient != IntPtr.Zero)
                {
                    if (buf != null)
                    {
                        var pinnedBuf = GCHandle.Alloc(buf, GCHandleType.Pinned);
                        var pinnedBufAddr = IntPtr.Zero;
                        try
                        {
                            pinnedBufAddr = pinnedBuf.AddrOfPinnedObject();

                            UInt32 rpc_result = 0;
                            var ret = RpcGaltenoAgentRequest(rpcClient, (int)ServiceRpcCmd.RPC_CMD_UPDATE_UWP_POWER_SETTING, buf.Length, pinnedBufAddr, ref rpc_result);
                            // The delivery status is logged at critical level whether it is true
                            // or false.
                            LogCritical($"UpdateUwpPowerSetting={ret}");
                        }
                        catch(Exception ee)
                        {
                            LogCritical($"Exception", ee);
                        }
                        finally
                        {
                            if (pinnedBufAddr != IntPtr.Zero)
                            {
                                pinnedBuf.Free();
                                pinnedBufAddr = IntPtr.Zero;
                            }
                        }
                    }
                }
                else
                {
                    LogInfo("RpcClient == IntPtr.Zero");
                }
            }
            finally
            {
                if (rpcClient != IntPtr.Zero)
                {
                    CloseRpcFunc(rpcClient);
                    rpcClient = IntPtr.Zero;
                }
            }
        }
        /// <summary>
        /// Same sequence as UpdateUwpPowerSetting, but with the reset command code. The two methods
        /// differ only in the ServiceRpcCmd value and the log text.
        /// </summary>
        public void ResetUwpPowerSetting()
        {
            IntPtr rpcClient = IntPtr.Zero;
            try
            {
                rpcClient = InitializeFunc();
                byte[] buf = new byte[1];
                if (rpcClient != IntPtr.Zero)
                {
                    if (buf != null)
                    {
                        var pinnedBuf = GCHandle.Alloc(buf, GCHandleType.Pinned);
                        var pinnedBufAddr = IntPtr.Zero;
                        try
                        {
                            pinnedBufAddr = pinnedBuf.AddrOfPinnedObject();

                            UInt32 rpc_result = 0;
                            var ret = RpcGaltenoAgentRequest(rpcClient, (int)ServiceRpcCmd.RPC_CMD_RESET_UWP_POWER_SETTING, buf.Length, pinnedBufAddr, ref rpc_result);
                            LogCritical($"ResetUwpPowerSetting={ret}");
                        }
                        catch(Exception ee)
                        {
                            LogCritical($"Exception", ee);
                        }
                        finally
                        {
                            if (pinnedBufAddr != IntPtr.Zero)
                            {
                                pinnedBuf.Free();
                                pinnedBufAddr = IntPtr.Zero;
                            }
                        }
                    }
                }
                else
                {
                    LogInfo("RpcClient == IntPtr.Zero");
                }
            }
            finally
            {
                if (rpcClient != IntPtr.Zero)
                {
                    CloseRpcFunc(rpcClient);
                    rpcClient = IntPtr.Zero;
                }
            }
        }
        /// <summary>
        /// Same open, pin, request and close sequence, with the enable command code. It returns
        /// nothing, so a failed RPC shows only in the log.
        /// </summary>
        public void EnableNICWakeupConfig()
        {
            IntPtr rpcClient = IntPtr.Zero;
            try
            {
                rpcClient = InitializeFunc();
                byte[] buf = new byte[1];
                if (rpcClient != IntPtr.Zero)
                {
                    if (buf != null)
                    {
                        var pinnedBuf = GCHandle.Alloc(buf, GCHandleType.Pinned);
                        var pinnedBufAddr = IntPtr.Zero;
                        try
                        {
                            pinnedBufAddr = pinnedBuf.AddrOfPinnedObject();

                            UInt32 rpc_result = 0;
                            var ret = RpcGaltenoAgentRequest(rpcClient, (int)ServiceRpcCmd.RPC_CMD_ENABLE_NIC_WAKEUP_CONFIG, buf.Length, pinnedBufAddr, ref rpc_result);
                            LogCritical($"EnableNICWakeupConfig={ret}");
                        }
                        catch(Exception ee)
                        {
                            LogCritical($"Exception", ee);
                        }
                        finally
                        {
                            if (pinnedBufAddr != IntPtr.Zero)
                            {
                                pinnedBuf.Free();
                                pinnedBufAddr = IntPtr.Zero;
                            }
                        }
                    }
                }
                else
                {
                    LogInfo("RpcClient == IntPtr.Zero");
                }
            }
            finally
            {
                if (rpcClient != IntPtr.Zero)
                {
                    CloseRpcFunc(rpcClient);
                    rpcClient = IntPtr.Zero;
                }
            }
        }
        /// <summary>
        /// Counterpart of EnableNICWakeupConfig that uses the disable command code. No state is
        /// tracked here, so calling it twice simply sends two requests.
        /// </summary>
        public void DisableNICWakeupConfig()
        {
            IntPtr rpcClient = IntPtr.Zero;
            try
            {
                rpcClient = InitializeFunc();
                byte[] buf = new byte[1];
                if (rpcClient != IntPtr.Zero)
                {
                    if (buf != null)
                    {
                        var pinnedBuf = GCHandle.Alloc(buf, GCHandleType.Pinned);
                        var pinnedBufAddr = IntPtr.Zero;
                        try
                        {
                            pinnedBufAddr = pinnedBuf.AddrOfPinnedObject();

                            UInt32 rpc_result = 0;
                            var ret = RpcGaltenoAgentRequest(rpcClient, (int)ServiceRpcCmd.RPC_CMD_DISABLE_NIC_WAKEUP_CONFIG, buf.Length, pinnedBufAddr, ref rpc_result);
                            LogCritical($"DisableNICWakeupConfig={ret}");
                        }
                        catch(Exception ee)
                        {
                            LogCritical($"Exception", ee);
                        }
                        finally
                        {
                            if (pinnedBufAddr != IntPtr.Zero)
                            {
                                pinnedBuf.Free();
                                pinnedBufAddr = IntPtr.Zero;
                            }
                        }
                    }
                }
                else
                {
                    LogInfo("RpcClient == IntPtr.Zero");
                }
            }
            finally
            {
                if (rpcClient != IntPtr.Zero)
                {
                    CloseRpcFunc(rpcClient);
                    rpcClient = IntPtr.Zero;
                }
            }
        }
        /// <summary>
        /// Pushes the UI connected flag to the service as a single byte. Unlike in the payload-free
        /// commands, buf carries data here, so buf[0] must be set before the buffer is pinned and
        /// sent.
        /// </summary>
        public void NotifyBriveriaNearUiState()
        {
            // The flag is logged before the check, so calls that end up sending nothing still
            // appear in the log.
            LogCritical($"Call NotifyBriveriaNearUiState RecoveryManager _ui_connected_state={RecoveryManager.Instance._ui_connected_state}");
            // Nothing is sent while the UI is reported as disconnected.
            if(!RecoveryManager.Instance._ui_connected_state)
            {
                return;
            }

            IntPtr rpcClient = IntPtr.Zero;
            try
            {
                rpcClient = InitializeFunc();
                byte[] buf = new byte[1];
                // Always 1 here, because the method already returned when the state was false.
                buf[0] = (RecoveryManager.Instance._ui_connected_state ? (byte)1 : (byte)0);
                if (rpcClient != IntPtr.Zero)
                {
                    if (buf != null)
                    {
                        var pinnedBuf = GCHandle.Alloc(buf, GCHandleType.Pinned);
                        var pinnedBufAddr = IntPtr.Zero;
                        try
                        {
                            pinnedBufAddr = pinnedBuf.AddrOfPinnedObject();

                            UInt32 rpc_result = 0;
                            var ret = RpcGaltenoAgentRequest(rpcClient, (int)ServiceRpcCmd.RPC_CMD_NOTIFY_BRIVERIA_NEAR_UI_STATE, buf.Length, pinnedBufAddr, ref rpc_result);
                            LogInfo($"NotifyBriveriaNearUiState={ret}");
                            // ret is the delivery status. The service's own result is logged only
                            // when the call got through.
                            if(ret)
                            {
                                LogCritical($"NotifyBriveriaNearUiState result={rpc_result}");
                            }
                        }
                        catch(Exception ee)
                        {
                            LogCritical($"Exception", ee);
                        }
                        finally
                        {
                            if (pinnedBufAddr != IntPtr.Zero)
                            {
                                pinnedBuf.Free();
                                pinnedBufAddr = IntPtr.Zero;
                            }
                        }
                    }
                }
                else
                {
                    LogInfo("RpcClient == IntPtr.Zero");
                }
            }
            finally
            {
                if (rpcClient != IntPtr.Zero)
                {
                    CloseRpcFunc(rpcClient);
                    rpcClient = IntPtr.Zero;
                }
            }
        }
        /// <summary>
        /// Returns whether a state was obtained and puts that state in value. The UI flag being
        /// false gives result=true and value=true with no RPC. A delivered call with rpc_result 0
        /// and buf[0]=1 gives true/true, and with buf[0]=0 gives true/false. A failed delivery, a
        /// non-zero rpc_result or a caught exception gives false/false.
        /// </summary>
        public bool GetCallGetUiConnectedState(out bool value)
        {
            bool result = false;

            LogInfo("Call GetCallGetUiConnectedState In");

            // value is assigned before any branch, so the out parameter is set on every path,
            // including the exception paths.
            value = false;
            
            // With no UI connected, the service is not asked. The method reports success with
            // value=true.
            if(!RecoveryManager.Instance._ui_connected_state)
            {
                value = true;
                result = true;
            }
            else
            {
                IntPtr rpcClient = IntPtr.Zero;
                try
                {
                    rpcClient = InitializeFunc();
                    // buf starts as a single zero byte, so if the service writes nothing, value
                    // stays false even when result becomes true.
                    byte[] buf = new byte[1];
                    if (rpcClient != IntPtr.Zero)
                    {
                        if (buf != null)
                        {
                            var pinnedBuf = GCHandle.Alloc(buf, GCHandleType.Pinned);
                            var pinnedBufAddr = IntPtr.Zero;
                            try
                            {
                                pinnedBufAddr = pinnedBuf.AddrOfPinnedObject();

                                UInt32 rpc_result = 0;
                                var rpc_status = RpcGaltenoAgentRequest(rpcClient, (int)ServiceRpcCmd.RPC_CMD_GET_UI_CONNECTED_STATE, buf.Length, pinnedBufAddr, ref rpc_result);
                                LogInfo($"GetCallGetUiConnectedState={rpc_status}");
                                if(rpc_status)
                                {
                                    LogInfo($"GetCallGetUiConnectedState result={rpc_result}");
                                    // A status of 0 from the service means success. Only then is
                                    // the buffer byte read.
                                    if(rpc_result == 0)
                                    {
                                        result = true;
                                        LogInfo($"GetCallGetUiConnectedState buf[0]={buf[0]}");
                                        // Only byte value 1 counts as connected. Any other value
                                        // leaves value false while result is still true.
                                        if(buf[0]==1)
                                        {
                                            value = true;
                                        }
                                    }
                                }
                            }
                            catch(Exception ee)
                            {
                                // A caught exception leaves result false, and it is logged at info
                                // level. The client is still closed by the outer finally.
                                LogInfo("Exception", ee);
                            }
                            finally
                            {
                                if (pinnedBufAddr != IntPtr.Zero)
                                {
                                    pinnedBuf.Free();
                                    pinnedBufAddr = IntPtr.Zero;
                                }
                            }
                        }
                    }
                    else
                    {
                        LogInfo("RpcClient == IntPtr.Zero");
                    }
                }
                finally
                {
                    if (rpcClient != IntPtr.Zero)
                    {
                        CloseRpcFunc(rpcClient);
                        rpcClient = IntPtr.Zero;
                    }
                }
            }
            // This final log pairs the returned result with the cached UI flag, which is not the
            // same thing as value.
            LogInfo($"GetCallGetUiConnectedState={result}, _ui_connected_state={RecoveryManager.Instance._ui_connected_state}");
            return result;
        }
        /// <summary>
        /// With the UI flag true, sends the set-recovery-data command and returns true only when
        /// the call is delivered and the service result is 0. With the flag false, it returns true
        /// without any RPC.
        /// </summary>
        public bool SetRecoveryDataToService(string request)
        {
            bool result = false;

            LogInfo("Call SetRecoveryDataToService In");
            
            // With no UI connected, nothing is sent and the call counts as success.
            if(!RecoveryManager.Instance._ui_connected_state)
            {
                result = true;
            }
            else
            {
                IntPtr rpcClient = IntPtr.Zero;
                try
                {
                    rpcClient = InitializeFunc();
                    byte[] buf = new byte[1];
                    if (rpcClient != IntPtr.Zero)
                    {
                        if (buf != null)
                        {
                            var pinnedBuf = GCHandle.Alloc(buf, GCHandleType.Pinned);
                            var pinnedBufAddr = IntPtr.Zero;
                            try
                            {
                                pinnedBufAddr = pinnedBuf.AddrOfPinnedObject();

                                UInt32 rpc_result = 0;
                                var rpc_status = RpcGaltenoAgentRequest(rpcClient, (int)ServiceRpcCmd.RPC_CMD_SET_RECOVERY_DATA_TO_SERVICE, buf.Length, pinnedBufAddr, ref rpc_result);
                                LogInfo($"SetRecoveryDataToService={rpc_status}");
                                if(rpc_status)
                                {
                                    LogInfo($"SetRecoveryDataToService result={rpc_result}");
                                    // Success needs both a delivered RPC and a service result of
                                    // 0.
                                    if(rpc_result == 0)
                                    {
                                        result = true;
                                    }
                                }
                            }
                            catch(Exception ee)
                            {
                                // A caught exception leaves result false. The outer finally still
                                // closes the client.
                                LogInfo("Exception", ee);
                            }
                            finally
                            {
                                if (pinnedBufAddr != IntPtr.Zero)
                                {
                                    pinnedBuf.Free();
                                    pinnedBufAddr = IntPtr.Zero;
                                }
                            }
                        }
                    }
                    else
                    {
                        LogInfo("RpcClient == IntPtr.Zero");
                    }
                }
                finally
                {
                    if (rpcClient != IntPtr.Zero)
                    {
                        CloseRpcFunc(rpcClient);
                        rpcClient = IntPtr.Zero;
                    }
                }
            }
            LogInfo($"SetRecoveryDataToService={result}, _ui_connected_state={RecoveryManager.Instance._ui_connected_state}");
            return result;
        }
        /// <summary>
        /// Unlike the recovery-data and UI-state requests, this one is sent whatever
        /// _ui_connected_state holds. Examples: delivered with rpc_result 5 returns false;
        /// delivered with 0 returns true; a null client returns false after logging.
        /// </summary>
        public bool StopServiceAgentWatchDog(string request)
        {
            bool result = false;

            LogCritical("Call StopServiceAgentWatchDog In");

            IntPtr rpcClient = IntPtr.Zero;
            try
            {
                rpcClient = InitializeFunc();
                byte[] buf = new byte[1];
                if (rpcClient != IntPtr.Zero)
                {
                    if (buf != null)
                    {
                        var pinnedBuf = GCHandle.Alloc(buf, GCHandleType.Pinned);
                        var pinnedBufAddr = IntPtr.Zero;
                        try
                        {
                            pinnedBufAddr = pinnedBuf.AddrOfPinnedObject();

                            UInt32 rpc_result = 0;
                            var rpc_status = RpcGaltenoAgentRequest(rpcClient, (int)ServiceRpcCmd.RPC_CMD_STOP_SERVICE_AGENT_WATCH_DOG, buf.Length, pinnedBufAddr, ref rpc_result);
                            LogCritical($"StopServiceAgentWatchDog={rpc_status}");
                            if(rpc_status)
                            {
                                LogCritical($"StopServiceAgentWatchDog result={rpc_result}");
                                // As with the other requests, true only when the RPC went through
                                // and the service returned 0.
                                if(rpc_result == 0)
                                {
                                    result = true;
                                }
                            }
                        }
                        catch(Exception ee)
                        {
                            LogCritical($"Exception", ee);
                        }
                        finally
                        {
                            if (pinnedBufAddr != IntPtr.Zero)
                            {
                                pinnedBuf.Free();
                                pinnedBufAddr = IntPtr.Zero;
                            }
                        }
                    }
                }
                else
                {
                    LogInfo("RpcClient == IntPtr.Zero");
                }
            }
            finally
            {
                if (rpcClient != IntPtr.Zero)
                {
                    CloseRpcFunc(rpcClient);
                    rpcClient = IntPtr.Zero;
                }
            }
            // bRecovery_finished is only read for this log line; the method does not change it.
            LogCritical($"StopServiceAgentWatchDog={result}, bRecovery_finished={RecoveryManager.Instance.bRecovery_finished}");

            return result;
        }
        /// <summary>
        /// Reports the wake-up event to the agent. The delivery status and the service's result are
        /// logged but not returned, so callers cannot tell whether the event arrived.
        /// </summary>
        public void SendWakeUpEvent()
        {
            LogInfo($"Call SendWakeUpEvent");

            IntPtr rpcClient = IntPtr.Zero;
            try
            {
                rpcClient = InitializeFunc();
                byte[] buf = new byte[1];
                if (rpcClient != IntPtr.Zero)
                {
                    if (buf != null)
                    {
                        var pinnedBuf = GCHandle.Alloc(buf, GCHandleType.Pinned);
                        var pinnedBufAddr = IntPtr.Zero;
                        try
                        {
                            pinnedBufAddr = pinnedBuf.AddrOfPinnedObject();

                            UInt32 rpc_result = 0;
                            var rpc_status = RpcGaltenoAgentRequest(rpcClient, (int)ServiceRpcCmd.RPC_CMD_SENT_DEVICE_WAKE_UP_EVENT, buf.Length, pinnedBufAddr, ref rpc_result);
                            LogInfo($"SendWakeUpEvent={rpc_status}");
                            if(rpc_status)
                            {
                                LogCritical($"SendWakeUpEvent result={rpc_result}");
                            }
                        }
                        catch(Exception ee)
                        {
                            LogCritical($"Exception", ee);
                        }
                        finally
                        {
                            if (pinnedBufAddr != IntPtr.Zero)
                            {
                                pinnedBuf.Free();
                                pinnedBufAddr = IntPtr.Zero;
                            }
                        }
                    }
                }
                else
                {
                    LogInfo("RpcClient == IntPtr.Zero");
                }
            }
            finally
            {
                if (rpcClient != IntPtr.Zero)
                {
                    CloseRpcFunc(rpcClient);
                    rpcClient = IntPtr.Zero;
                }
            }
        }
        /// <summary>
        /// Queries ZaCmdFunc with za_cpp_target and an empty argument string, then reads
        /// is_desktop_input_received from the JSON reply. Example: {"is_desktop_input_received":1}
        /// and {"is_desktop_input_received":"1"} both give true, because ToString renders both as
        /// "1". A value of "0" or true gives false.
        /// </summary>
        public bool IsDesktopInputReceived()
        {
            bool result = false;
            LogDebug($"Use ZA_CMD_CPP");
            try
            {
                String rep = ZaCmdFunc(20001, za_cpp_target, "");
                LogDebug($"ZaIsDesktopInputReceived response = {rep}");
                // A null reply is treated like an empty one, and the method returns false.
                if (rep == null)
                {
                    rep = string.Empty;
                }
                if (rep != string.Empty)
                {
                    // Text that is not a JSON object, such as an array or plain text, makes Parse
                    // throw. The catch logs it and the method returns false.
                    var obj = Newtonsoft.Json.Linq.JObject.Parse(rep);
                    var value = obj.Property("is_desktop_input_received")?.Value?.ToString();
                    // Only the exact string "1" counts as input received. A missing property gives
                    // null and false.
                    if (!string.IsNullOrEmpty(value) && value == "1")
                    {
                        result = true;
                    }
                }
                else
                {
                    LogDebug($"za response is empty!");
                }
            }
            catch (Exception ee)
            {
                LogCritical($"Exception", ee);
            }
            return result;
        }
        /// <summary>
        /// Stores the five values in their fields for other Core code to read. Example: ("", "2.1",
        /// "", "", "JP") stores "none", "2.1", "none", "en" and "JP". Omitted trailing arguments
        /// take the parameter defaults "en" and "WW".
        /// </summary>
        public void SetVersionInformation(string callerVersion ,string callerServiceVersion ,string AgentVersion ,string UIlang = "en", string currentRegion = "WW")
        {
            // Only empty strings are replaced with the defaults. A null argument is stored as
            // null.
            _CallerAppVersion = (callerVersion != string.Empty) ? callerVersion : "none";
            _CallerServiceVersion = (callerServiceVersion != string.Empty) ? callerServiceVersion : "none";
            _CallerAgentVersion = (AgentVersion != string.Empty) ? AgentVersion : "none";
            _CurrentUiLanguage = (UIlang != string.Empty) ? UIlang : "en";
            _CurrentRegion = (currentRegion != string.Empty) ? currentRegion : "WW";
            
            // The log is written after assignment, so it shows the substituted defaults rather
            // than the raw arguments.
            LogDebug($"VerInfo: _CallerAppVersion={_CallerAppVersion}, _CallerServiceVersion={_CallerServiceVersion}, _CallerAgentVersion={_CallerAgentVersion}, _CurrentUiLanguage={_CurrentUiLanguage}, _CurrentRegion={_CurrentRegion}");
        }
        /// <summary>
        /// Changes only _CurrentUiLanguage. The other fields set by SetVersionInformation stay as
        /// they are.
        /// </summary>
        public void SetLanguage(string UIlang = "en")
        {
            // An empty language falls back to "en". Null is stored unchanged.
            _CurrentUiLanguage = (UIlang != string.Empty) ? UIlang : "en";
            LogCritical($"UILanguage: _CurrentUiLanguage={_CurrentUiLanguage}");
        }
        /// <summary>
        /// Changes only _CurrentRegion and leaves the version and language fields as they are.
        /// </summary>
        public void SetCurrentRegion(string currentRegion = "WW")
        {
            // An empty region falls back to "WW". Null is stored unchanged.
            _CurrentRegion = (currentRegion != string.Empty) ? currentRegion : "WW";
            
            LogCritical($"currentRegion: _CurrentRegion={_CurrentRegion}");
        }
        /// <summary>
        /// Order of sources: config store, then the 64-bit registry value, then the 32-bit registry
        /// value, then a locally generated one.
        /// </summary>
        public string GetDeviceUUID()
        {
            // uuid starts empty, so if the first GetConfig throws, the outer catch is reached with
            // an empty value and the "S" fallback at the end supplies the result.
            string uuid=string.Empty;
            try
            {
                // A stored value ends the lookup: when the config store already holds a UUID, the
                // registry is not read and nothing is written back.
                uuid = ConfigureManager.Instance.GetConfig("CommonInformation", "DeviceUUID");
                // A null from the config store is treated like an empty one, which triggers the
                // lookup chain.
                if(uuid == null)
                {
                    uuid = string.Empty;
                }
                if(uuid == string.Empty)
                {
                    try
                    {
                        // The 64-bit registry view is forced, so a 32-bit process still reads the
                        // native hive rather than being redirected.
                        using Microsoft.Win32.RegistryKey key_localmachine = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                        if(key_localmachine != null)
                        {
                            using Microsoft.Win32.RegistryKey key_BRIVERIA_Config = key_localmachine.OpenSubKey(@"SOFTWARE\BRIVERIA\Config");
                            // A missing key leaves uuid empty without throwing, and the next
                            // source is tried.
                            if(key_BRIVERIA_Config != null)
                            {
                                // A missing value yields null, which becomes empty; a value that is
                                // not a string throws, and the catch below leaves uuid empty. Either
                                // way the next source is tried.
                                uuid = (String)key_BRIVERIA_Config.GetValue("RandomUUID") ?? string.Empty;
                            }
                        }
                    }
                    catch(Exception ee)
                    {
                        uuid = string.Empty;
                        LogCritical($"Exception", ee);
                    }

                    if(uuid != string.Empty)
                    {
                        LogDebug($"Use UUID type 1(System Analysis)!");
                    }
                    else
                    {
                        // This second lookup runs only when the first produced an empty value,
                        // which includes the case where the first one threw.
                        try
                        {
                            using Microsoft.Win32.RegistryKey key_localmachine = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                            if(key_localmachine != null)
                            {
                                // Second source: the 32-bit registry location, opened explicitly
                                // through the 64-bit view.
                                using Microsoft.Win32.RegistryKey key_BRIVERIA_Config = key_localmachine.OpenSubKey(@"SOFTWARE\WOW6432Node\BRIVERIA\Config");
                                if(key_BRIVERIA_Config != null)
                                {
                                    uuid = (String)key_BRIVERIA_Config.GetValue("RandomUUID") ?? string.Empty;
                                }
                            }
                        }
                        catch(Exception ee)
                        {
                            uuid = string.Empty;
                            LogCritical($"Exception", ee);
                        }
                        if(uuid != string.Empty)
                        {
                            LogDebug($"Use UUID type 2(Device Activation)!");
                        }
                    }
                    
                    //use galteno gen
                    if(uuid == string.Empty)
                    {
                        // Generated only when neither registry source gave a value. This result is
                        // then stored, so later calls reuse it.
                        uuid = LocalUUIDGen("Q");
                    }

                    // The resolved UUID is persisted and then read back. The returned value is
                    // therefore what the config store actually holds.
                    ConfigureManager.Instance.SetConfig("CommonInformation", "DeviceUUID", uuid);
                    uuid = ConfigureManager.Instance.GetConfig("CommonInformation", "DeviceUUID");
                }
            }
            catch(Exception ee)
            {
                // If SetConfig or the read-back throws, uuid still holds the registry or "Q"
                // value, which is then returned without having been stored.
                LogCritical($"Exception", ee);
            }
            // Reached when the config store threw or still returned empty. The value generated
            // here is not persisted, so each such call may return a new one.
            if(uuid == string.Empty)
            {
                // Example: the config store throws on the first read, so uuid is still empty and
                // an "S" value is returned. The "Q" variant is only used on the path that stores
                // its value.
                uuid = LocalUUIDGen("S");
            }
            
            return uuid;
        }
        /// <summary>
        /// Runs the vendor WoW disable steps that NetworkEventManger reports as supported, in
        /// parallel, and waits for all of them. The Intel and Qualcomm steps launch tools; the
        /// Realtek Ethernet and WiFi steps send a length-prefixed UTF-16 argument over one RPC
        /// client that both tasks share. Example: with only SupportIntelWoW and SupportRtkEthWoW
        /// set, the client is opened, two tasks start, WaitAll waits on both, the client is closed
        /// and _wpk is cleared.
        /// </summary>
        public bool WowDisable()
        {
            try
            {
                IntPtr rpcClient = IntPtr.Zero;
                try
                {
                    // The two Realtek names appear only in log lines; those steps go through RPC
                    // instead of starting a process.
                    string rtkWifiPme = "BriveriaRealtekWiFiConf.exe";
                    string intelWifiWow = "BriveriaIntelWiFiConf.exe";
                    string qualcommWifiWow = "BriveriaQualcommWiFiConf.exe";
                    string rtkEthernetPme = "BriveriaRealtekEthConf.exe";
                    if(NetworkEventManger.Instance.SupportRtkEthWoW || NetworkEventManger.Instance.SupportRtkWIFIWoW)
                    {
                        // The RPC client is opened only when a Realtek path needs it. The Intel
                        // and Qualcomm paths run external tools and never use rpcClient.
                        rpcClient = InitializeFunc();
                    }

                    // Disable Intel WOW.
                    System.Threading.Tasks.Task intelWowTask = null;
                    // Each vendor step is chosen on its own flag, so any combination of the four
                    // can run, including none. With none set, WaitAll gets an empty array and
                    // returns at once.
                    if (NetworkEventManger.Instance.SupportIntelWoW == true)
                    {
                        LogInfo($"SupportIntelWoW");
                        // This string is built only for logging. The process itself is started
                        // from FileName and Arguments below.
                        string intelDisableCommand = System.AppDomain.CurrentDomain.BaseDirectory + intelWifiWow + " disable";
                        LogInfo($"{intelDisableCommand}");
                        // The tool starts from the application base directory with no window. Its
                        // exit code is logged but does not change the return value.
                        intelWowTask = System.Threading.Tasks.Task.Run(() =>
                        {
                            System.Diagnostics.ProcessStartInfo intelWiFiProc = new System.Diagnostics.ProcessStartInfo()
                            {
                                CreateNoWindow = true,
                                WorkingDirectory = System.AppDomain.CurrentDomain.BaseDirectory,
                                UseShellExecute = false,
                                FileName = intelWifiWow,
                                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                                Arguments = "disable"
                            };

                            using System.Diagnostics.Process process = System.Diagnostics.Process.Start(intelWiFiProc);
                            // WaitForExit blocks this thread-pool task, not the caller. The caller
                            // blocks later, in WaitAll.
                            process.WaitForExit();
                            // The exit code is logged as 8 hex digits, so -1 appears as
                            // 0xFFFFFFFF.
                            LogInfo($"{intelWifiWow} = 0x{process.ExitCode.ToString("X8")}");
                        });
                    }

                    // Disable Qualcomm WOW.
                    System.Threading.Tasks.Task qualcommWifiTask = null;
                    if (NetworkEventManger.Instance.SupportQualcommWoW == true)
                    {
                        LogInfo($"SupportQualcommWoW");
                        string qualcommDisableCommand = System.AppDomain.CurrentDomain.BaseDirectory + qualcommWifiWow + " disable";
                        LogInfo($"{qualcommDisableCommand}");
                        // Same launch pattern as the Intel step, with the Qualcomm tool. Both
                        // processes can run at the same time.
                        qualcommWifiTask = System.Threading.Tasks.Task.Run(() =>
                        {
                            System.Diagnostics.ProcessStartInfo qualcommWiFiProc = new System.Diagnostics.ProcessStartInfo()
                            {
                                CreateNoWindow = true,
                                WorkingDirectory = System.AppDomain.CurrentDomain.BaseDirectory,
                                UseShellExecute = false,
                                FileName = qualcommWifiWow,
                                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                                Arguments = "disable"
                            };

                            using System.Diagnostics.Process process = System.Diagnostics.Process.Start(qualcommWiFiProc);
                            process.WaitForExit();
                            LogInfo($"{qualcommWifiWow} = 0x{process.ExitCode.ToString("X8")}");
                        });
                    }

                    // Disable RTK EthernetWOL.
                    System.Threading.Tasks.Task rtkEthernetWolTask = null;
                    if (NetworkEventManger.Instance.SupportRtkEthWoW == true)
                    {
                        LogInfo($"SupportRtkEthWoW");
                        string rtkEthernetDisableCommand = System.AppDomain.CurrentDomain.BaseDirectory + rtkEthernetPme + " disable";
                        LogInfo($"{rtkEthernetDisableCommand}");
                        // Only this string is captured; it is turned into bytes inside the task.
                        string RtkToolArg = "disable";
                        // The lambda captures rpcClient. The handle must stay open until this task
                        // finishes, which the waits below ensure.
                        rtkEthernetWolTask = System.Threading.Tasks.Task.Run(() =>
                        {
                            var btInput = Encoding.Unicode.GetBytes(RtkToolArg);
                            
                            if (rpcClient != IntPtr.Zero)
                            {
                                if (btInput != null)
                                {
                                    // Builds a 4-byte length prefix followed by the UTF-16
                                    // argument. For "disable", that is 7 chars, so 14 bytes, and
                                    // msgBytes is 18 bytes with a prefix of 14.
                                    var msgBytes = new byte[btInput.Length + 4];
                                    if (msgBytes != null)
                                    {
                                        // The prefix holds the byte count of the text, not the
                                        // character count.
                                        BitConverter.GetBytes(btInput.Length).CopyTo(msgBytes, 0);
                                        btInput.CopyTo(msgBytes, 4);

                                        var msgPinned = GCHandle.Alloc(msgBytes, GCHandleType.Pinned);
                                        var msgAddr = msgPinned.AddrOfPinnedObject();

                                        UInt32 rpc_result = 0;
                                        // The outcome of this request reaches neither WowDisable's
                                        // return value nor the log.
                                        RpcGaltenoAgentRequest(rpcClient, (int)ServiceRpcCmd.RPC_CMD_LAUNCH_REALTEK_ETHERNET_SERVICE, msgBytes.Length, msgAddr, ref rpc_result);

                                        // The pin is held only across the RPC call and is dropped
                                        // as soon as that call returns.
                                        msgPinned.Free();
                                        msgAddr = IntPtr.Zero;
                                    }
                                }
                            }
                            else
                            {
                                LogInfo("RpcClient == IntPtr.Zero");
                            }
                        });
                    }

                    // Disable RTK PME.
                    System.Threading.Tasks.Task rtkWifiTask = null;
                    if (NetworkEventManger.Instance.SupportRtkWIFIWoW == true)
                    {
                        LogInfo($"SupportRtkWoW");
                        string rtkDisableCommand = System.AppDomain.CurrentDomain.BaseDirectory + rtkWifiPme + " disable";
                        LogInfo($"{rtkDisableCommand}");
                        string RtkToolArg = "disable";
                        // Runs at the same time as the Ethernet task, so both Realtek requests may
                        // use the same rpcClient concurrently.
                        rtkWifiTask = System.Threading.Tasks.Task.Run(() =>
                        {
                            var btInput = Encoding.Unicode.GetBytes(RtkToolArg);

                            // Same framing as the Ethernet request, but sent with the WiFi launch
                            // command.
                            if (rpcClient != IntPtr.Zero && btInput != null)
                            {
                                var msgBytes = new byte[btInput.Length + 4];
                                if (msgBytes != null)
                                {
                                    BitConverter.GetBytes(btInput.Length).CopyTo(msgBytes, 0);
                                    btInput.CopyTo(msgBytes, 4);

                                    var msgPinned = GCHandle.Alloc(msgBytes, GCHandleType.Pinned);
                                    var msgAddr = msgPinned.AddrOfPinnedObject();

                                    UInt32 rpc_result = 0;
                                    RpcGaltenoAgentRequest(rpcClient, (int)ServiceRpcCmd.RPC_CMD_LAUNCH_REALTEK_SERVICE_WITH_ARG, msgBytes.Length, msgAddr, ref rpc_result);

                                    msgPinned.Free();
                                    msgAddr = IntPtr.Zero;
                                }
                            }

                        });
                    }

                    // All started tasks are waited on before the finally block closes rpcClient.
                    // Closing earlier would leave the Realtek tasks using a closed handle. WaitAll
                    // waits for every task, also when one fails; the failures then surface as one
                    // AggregateException, logged by the catch below.
                    System.Threading.Tasks.Task.WaitAll(new[] { intelWowTask, qualcommWifiTask, rtkEthernetWolTask, rtkWifiTask }.Where(t => t != null).ToArray());
                }
                catch (Exception ee)
                {
                    // Logging here does not end the method. Execution continues through the
                    // finally, clears _wpk and returns true.
                    LogFatalCritical(ee, $"Fatal exception occured");
                }
                finally
                {
                    // If neither Realtek flag was set, rpcClient is still IntPtr.Zero and nothing
                    // is closed.
                    if (rpcClient != IntPtr.Zero)
                    {
                        CloseRpcFunc(rpcClient);
                        rpcClient = IntPtr.Zero;
                    }
                }
                // _wpk is cleared whenever the inner block completes, even if a task failed and
                // was logged.
                _wpk = string.Empty;
                // Returns true whenever no exception escapes the inner handler. Failures of
                // individual vendor steps are only logged.
                return true;
            }
            catch (Exception ee)
            {
                // Only failures from outside the inner catch arrive here, such as CloseRpcFunc
                // throwing inside the finally.
                LogFatalCritical(ee, $"WowDisable: Fatal exception occured");
                // Rethrows, so callers see exceptions from outside the inner try-catch.
                throw;
            }
        }
        public bool GetResumePowerStateFlag()
        {
            // Returns the flag kept by the power event handler without changing it.
            return PowerEventHandler.Instance.powermgr_resume_state;
        }
        public void ReadRecoverySettingJson(string jsonRequest)
        {
            // Passes the setting JSON to the recovery manager along with the command target used
            // for ZaCmdFunc.
            RecoveryManager.Instance.ReadSettingJson(jsonRequest, za_cpp_target);
        }
    }
}
