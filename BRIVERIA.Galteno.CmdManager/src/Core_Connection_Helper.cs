using System;
using System.Text;
using System.Threading.Tasks;
using BRIVERIA.Galteno.Signaling.Info;
using Newtonsoft.Json.Linq;
using Thinktecture.Relay.OnPremiseConnector;
using ZACommandWrapper;

namespace BRIVERIA.Galteno
{
    internal partial class Core : GaltenoLog
    {
        private static readonly Lazy<Core> LazyInstance = new Lazy<Core>(() => new Core());

        #region Device identity
        /// <summary>
        /// The model name the firmware gives; "none" where the system keeps none.
        /// </summary>
        private string GetModelName()
        {
            try
            {
                Microsoft.Win32.RegistryKey key_bios = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
                string model = key_bios?.GetValue("SystemProductName") as string;
                if (!string.IsNullOrEmpty(model))
                {
                    return model;
                }
            }
            catch (Exception ee)
            {
                LogCritical($"Exception", ee);
            }
            return "none";
        }

        private string GetSSN_ID()
        {
            return GetDeviceUUID();
        }

        private string GetDeviceId()
        {
            return Environment.MachineName;
        }

        private string GetOSVersion()
        {
            return Environment.OSVersion.VersionString;
        }

        /// <summary>
        /// A UUID made here when the system keeps none: the prefix tells which path made it.
        /// </summary>
        private string LocalUUIDGen(string prefix)
        {
            return prefix + Guid.NewGuid().ToString();
        }
        #endregion

        /// <summary>
        /// The cloud base URL in use: the default, the dbg_server setting or the last UpdateServerUrl.
        /// </summary>
        public string ServerUrl => current_serverURL;

        /// <summary>
        /// Stores the account values, creates the relay connector for the server URL, registers the
        /// on-premise targets and connects. Returns 0 on success.
        /// </summary>
        public int RegisterCommand(string cusid, string email, string ticket, string symbolicName, string callername)
        {
            _cusid = cusid;
            _email = email;
            _ticket = ticket;
            current_symbolic_name = symbolicName;
            _CallerAppName = callername;

            _core_connector_sem.Wait();
            try
            {
                // A new registration replaces the connection of an earlier one.
                _connector?.Dispose();
                _connector = new RelayServerConnector(new Uri(current_serverURL), current_symbolic_name, _ticket, requestTimeout);
                SetupOnPremiseTarget(_connector);
                connected_state = _connector.ConnectAsync().Result;
                LogCritical($"RegisterCommand() -> connected to [{current_serverURL}]: {connected_state}");
                return connected_state ? 0 : 1;
            }
            catch (Exception ee)
            {
                LogCritical("RegisterCommand() -> failed.", ee);
                connected_state = false;
                return -1;
            }
            finally
            {
                _core_connector_sem.Release();
            }
        }

        #region Remote desktop
        /// <summary>
        /// Whether this PC accepts remote desktop logins (Terminal Server's fDenyTSConnections is 0).
        /// </summary>
        public bool RdpCheckLoginAllowed()
        {
            try
            {
                Microsoft.Win32.RegistryKey key_ts = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server");
                object deny = key_ts?.GetValue("fDenyTSConnections");
                return deny != null && Convert.ToInt32(deny) == 0;
            }
            catch (Exception ee)
            {
                LogCritical($"Exception", ee);
                return false;
            }
        }

        /// <summary>
        /// Asks the cloud for a websocket ticket; an empty ticket when the cloud refuses.
        /// </summary>
        public async Task<WebSocketTicket> GetWebSocketTicket()
        {
            ProtocolResult cmdres = await _connector.SendZACommand(ReqCommand.GetWebSocketTicket, _cusid, "Server", null, "resvered", "resvered").ConfigureAwait(false);
            if (cmdres.ReturnCode == ProtocolErrorCode.Success && cmdres.ResponseString == "Success")
            {
                JObject ticket = JObject.Parse(Encoding.UTF8.GetString(cmdres.DataContent));
                return new WebSocketTicket((string)ticket["ticket"], (string)ticket["ticketCode"]);
            }
            LogCritical($"GetWebSocketTicket() -> failed: {cmdres.ReturnCode} {cmdres.ResponseString}");
            return new WebSocketTicket(string.Empty, string.Empty);
        }

        /// <summary>
        /// Opens the relay websocket of a remote desktop session: this PC's end, paired by the cloud
        /// with the client that holds targetTicket.
        /// </summary>
        public async Task<WebSocketHandler> CreateRdpRelayConnector(WebSocketTicket wsTicket, string targetTicket, int retryCount)
        {
            WebSocketHandler conn = new WebSocketHandler();
            bool connected = await conn.CreateWebSocketConnectionAsync(current_serverURL.TrimEnd('/'), current_symbolic_name, targetTicket, wsTicket.Ticket, wsTicket.TicketCode).ConfigureAwait(false);
            LogCritical($"CreateRdpRelayConnector() -> [{retryCount}] connected: {connected}");
            return conn;
        }
        #endregion

        /// <summary>
        /// The caller name of the last registration, for RecoveryManager's re-registration.
        /// </summary>
        public string CallerAppName => _CallerAppName;

        #region Host requests
        public void RaiseMappingRequest(EventArgs e)
        {
            mappingRequestEvent?.Invoke(this, e);
        }

        public void RaisePairDeviceRequest(EventArgs e)
        {
            pairDeviceRequestEvent?.Invoke(this, e);
        }
        #endregion
    }
}
