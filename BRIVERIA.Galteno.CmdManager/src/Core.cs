/*
 * Holds the process-wide core object that gathers device identity, cloud settings, debug overrides
 * and connection state, and runs a local HTTPS streaming server. The private constructor reads
 * device details, applies optional overrides from a JSON debug file and hooks P2P receiver events,
 * so a receiver disconnect tears down P2P streaming channels. StartStreamingServer picks a
 * loopback port with FreeTcpPort; SetSSLCertificateBinding then gets a certificate through
 * InstallStreamingServerCertificate over the relay connector and binds it to that port with netsh
 * before the self-hosted server opens. StopStreamingServer closes the proxies and the server, then
 * deletes the port binding, leaving the certificate in the store. The thumbprint in _sslThumbprint
 * is shared by these steps, and clearing it forces a new download.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Web.Http;
using BRIVERIA.Galteno.FileManager.Utility;
using BRIVERIA.Galteno.Signaling;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Thinktecture.Relay.OnPremiseConnector;
using ZACommandWrapper;
using ZACommandWrapper.Connectivity;
using System.Collections.Concurrent;


namespace BRIVERIA.Galteno
{
    /// <summary>
    /// Core class of GALTENO.
    /// </summary>
    partial class Core : GaltenoLog
    {
        /// <summary>
        /// Retrives the GALTENO instance.
        /// </summary>
        public static Core Instance => LazyInstance.Value;

        /// <summary>
        /// Native entry points in GaltenoServiceAgent.dll, all called with the Cdecl convention.
        /// InitializeFunc returns an IntPtr, and CloseRpcFunc and RpcGaltenoAgentRequest each take
        /// one as their first argument.
        /// </summary>
        [DllImport("GaltenoServiceAgent.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr InitializeFunc();

        [DllImport("GaltenoServiceAgent.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern long CloseRpcFunc(IntPtr ptr);

        /// <summary>
        /// The outcome comes back two ways: through the bool return value and through the uint
        /// written into result by reference. buf is passed as a raw pointer of len bytes.
        /// </summary>
        [DllImport("GaltenoServiceAgent.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool RpcGaltenoAgentRequest(IntPtr ptr, int cmd, int len, IntPtr buf, ref uint result);

        /// <summary>
        /// Both the request and the returned string cross the native boundary as COM BSTRs, so the
        /// interop marshaller converts them to and from .NET strings with the BSTR allocator.
        /// </summary>
        [DllImport("GaltenoServiceAgent.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.BStr)]
        private static extern string ZaCmdFunc(int cmd, int target, [MarshalAs(UnmanagedType.BStr)]string request);

        /// <summary>
        /// Relay connection used to download the streaming certificate. While it is null,
        /// InstallStreamingServerCertificate refuses to run and returns false.
        /// </summary>
        private RelayServerConnector _connector;

        /// <summary>
        /// Delegate set by SetNotificationInterface. SendNotificationAsync forwards to it, so it
        /// must be set before notifications are sent.
        /// </summary>
        private Func<string, byte[], Task> _notificationInterface;

        /// <summary>
        /// Stored as a plain object by SetConfiguration, with no type checks in this class.
        /// </summary>
        private object configuration; // the GALTENO configuration.

        // The default transfer directory.
        private string _defaultTransferDir;

        /// <summary>
        /// Controls whether the constructor installs ValidateServerCertificate as the process-wide
        /// certificate callback.
        /// </summary>
        private bool ignoreSslErrors;

        private SecureString current_verificationCode;

        /// <summary>
        /// Volatile because the connection flags are read and written from different threads
        /// without a lock; connected_state exposes this field with a private setter.
        /// </summary>
        private volatile bool _connected_state_internal;

        private volatile bool _ui_connected_state;

        private ZACommandWrapper.Connectivity.DeviceInfo _targetDeviceInfo;

        /// <summary>
        /// The self-hosted HTTPS server. A null value means it is not running: StartStreamingServer
        /// creates it, and StopStreamingServer and the failure path in StartStreamingServer set it
        /// back to null.
        /// </summary>
        private System.Web.Http.SelfHost.HttpSelfHostServer _streamingServer;

        public int RdpRelayCount;

        private TcpListener _localStreamingServer;

        // P2p sender event.
        public event EventHandler p2pSenderConnected;

        /// <summary>
        /// Raised by the subscriber chain only; the receiver events below are forwarded from
        /// SignalingReceiverManager in the constructor.
        /// </summary>
        public event EventHandler p2pSenderDisconnected;

        // P2p receiver event.
        public event EventHandler p2pReceiverConnected;
        /// <summary>
        /// Raised after StopP2pStreaming has run, so subscribers see the P2P streaming channels
        /// already closed.
        /// </summary>
        public event EventHandler p2pReceiverDisconnected;

        public event EventHandler mappingRequestEvent;

        public event EventHandler pairDeviceRequestEvent;

        /// <summary>
        /// Retrives the HTTP(S) connector.
        /// </summary>
        public WebSocketHandler WsRelayConnector { get; private set; } = new WebSocketHandler();

        public PBK pk { get; private set; }

        /// <summary>
        /// Port chosen by FreeTcpPort when the streaming server starts. StopStreamingServer reuses
        /// it to delete the netsh binding for the same port.
        /// </summary>
        public int StreamingServerPort { get; private set; }

        /// <summary>
        /// Reads and writes go through the volatile backing field, so every thread sees the latest
        /// value; only this class can set it.
        /// </summary>
        public bool connected_state { get => _connected_state_internal; private set => _connected_state_internal = value; }

        /// <summary>
        /// Unlike connected_state, this flag has a public setter and can be changed from outside
        /// the class.
        /// </summary>
        public bool ui_connected_state { get => _ui_connected_state; set => _ui_connected_state = value; }

        public string LinkName => current_linkName;

        public string Cusid => _cusid;

        public string DeviceID => _DeviceUUID;

        public bool isHubConnected { get; private set; }

        public string DefaultTransferDirectory => _defaultTransferDir;

        /// <summary>
        /// Retrives the service name of the entity.
        /// </summary>
        private string _caller = "Galteno";

        /// <summary>
        /// Retrives the request timeout of the entity.
        /// </summary>
        private TimeSpan requestTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Retrives the window time to trigger to re-new access token of the entity.
        /// </summary>
        private TimeSpan accessTokenRefreshWindow = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Retrives the connection limit of the connector.
        /// </summary>
        private int _connectionLimit = 10000;

        // The link name of the current user.
        private string current_symbolic_name = "SymbolicNameTest";

        // Retrives the STUN service of the connector.
        public string current_stunserver { get; private set; } = "203.0.113.10";

        // Retrives the link hash object of the connector.
        private SecureString current_linkHash;

        // Retrives the link name of the current user.
        private string current_linkName = string.Empty;

        // Retrives the cloud base url.
        private string current_serverURL = BRIVERIA.Galteno.Constants.zA_default_baseUrl.AbsoluteUri;

        // Retrives the cloud base url for file transfer.
        private string current_transferURL = string.Empty;

        // Retrives whether the WOW feature of the connector is enable.
        public bool current_wow_s3_enable { get; private set; } = true;

        // Retrives the auto logout duration of the connector.
        public int autoLogoutDuration { get; private set; } = -1;

        // Retrives the signaling sending timeout of the current user.
        private double _signalingSenderExpiredInterval = 1000 * 60 * 60 * 24;

        // Retrives the expired timer of the signaling sender of the current user.
        private System.Timers.Timer _signalingSenderExpiredTimer;

        /// <summary>
        /// Retrives the signaling sender object.
        /// </summary>
        public SignalingSender _signalingSender { get; private set; }

        // Retrives or sets the customer id.
        private string _cusid = string.Empty;

        // Retrives or sets the email address.
        private string _email = string.Empty;

        // Retrives or sets the ticket.
        private string _ticket = string.Empty;

        // Retrives or sets the WNS PK.
        private string _wpk = string.Empty;

        // Retrives or sets the WNS URL.
        private string _wns_uri = string.Empty;

        // Retrives or sets the device UUID.
        private string _DeviceUUID = string.Empty;

        // Retrives or sets the device model.
        private string _DeviceModel = string.Empty;

        // Retrives or sets the device serial number.
        private string _DeviceSSN = string.Empty;

        // Retrives or sets the OS version.
        private string _OSVersion = string.Empty;

        // Retrives or sets the device name.
        private string _DeviceName = string.Empty;

        /// <summary>
        /// Retrives the paired with device code of current device in the connector.
        /// </summary>
        private volatile string _paired_with_code = "none";

        /// <summary>
        /// Retrives the paired with device code of current device in the connector.
        /// </summary>
        public string paired_with_code { get => _paired_with_code; private set => _paired_with_code = value; }

        // Retrives or sets the UUID.
        private Guid _UUID = Guid.Empty;

        // Retrives or sets the binding verification code.
        private string _BindingVerificationCode = string.Empty;

        // Retrives or sets the ZA app name.
        private string _CallerAppName = "ZA";

        /// <summary>
        /// Retrives or sets the current UI language of ZA application.
        /// </summary>
        private string _CurrentUiLanguage = "en";

        /// <summary>
        /// Retrives or sets the current region.
        /// </summary>
        private string _CurrentRegion = "WW";

        // Retrives or sets the ZA agent version.
        private string _CallerAgentVersion = "none";

        // Retrives or sets the ZA app version.
        private string _CallerAppVersion = "none";

        // Retrives or sets the ZA service version.
        private string _CallerServiceVersion = "none";

        // Retrives or sets the client capabilities.
        private ClientCapability _ClientCapabilities = ClientCapability.FileTransfer | ClientCapability.FileManager | ClientCapability.Mapping;

        /// <summary>
        /// Filled from the dbg_server key of the debug file and copied into current_serverURL,
        /// which replaces the default cloud base URL.
        /// </summary>
        private string m_dbg_server = string.Empty;
        /// <summary>
        /// dbg setting for sleep mode sim.
        /// </summary>
        public string m_sleepmode_dbg = string.Empty;

        /// <summary>
        /// dbg setting for pretend country code.
        /// </summary>
        private string m_country_code_dbg = string.Empty;
        /// <summary>
        /// Filled from dbg_msft_cc. Only the exact value "on" turns on
        /// IP2CountryHelper.use_msft_geo_location; any other value is just logged.
        /// </summary>
        private string m_msft_country_code_dbg = string.Empty;

        /// <summary>
        /// dbg setting for n_zas.
        /// </summary>
        public string m_no_zas_dbg { get; private set; } = string.Empty;

        /// <summary>
        /// dbg setting for wow_resume.
        /// </summary>
        public string m_dbg_wow_resume { get; private set; } = "0";

        /// <summary>
        /// Raw text of dbg_apptype, or empty when the key is absent.
        /// </summary>
        public string m_dbg_apptype { get; private set; } = "";
        /// <summary>
        /// Integer form of m_dbg_apptype. It stays -1 when the key is absent, empty or not an
        /// integer, for example "3" gives 3 and "x" gives -1.
        /// </summary>
        public int m_dbg_apptype_num { get; private set; } = -1;

        /// <summary>
        /// Fixed paths under the ProgramData known folder.
        /// </summary>
        private string _WowLogPath = KnownFolders.GetPath(KnownFolder.ProgramData) + "\\BRIVERIA\\BRIVERIA System Control Interface\\LinktoMyBRIVERIA\\wowcap.log";
        /// <summary>
        /// The constructor reads this file only if it exists; its absence leaves every debug
        /// setting at its default.
        /// </summary>
        private string _DbgSettingPath = KnownFolders.GetPath(KnownFolder.ProgramData) + "\\BRIVERIA\\BRIVERIA System Control Interface\\LinktoMyBRIVERIA\\dbgsetting";

        // Semaphore for RelayServerConnector created.
        private SemaphoreSlim _core_connector_sem = new SemaphoreSlim(1);

        // Semaphore for SessionConnectAsync of ZaWeb.
        private SemaphoreSlim _core_register_sem = new SemaphoreSlim(1);

        // Semaphore for LoginAsync of ZaWeb.
        private SemaphoreSlim _core_login_sem = new SemaphoreSlim(1);

        // Semaphore for skip On closing login task of ZaWeb.
        private SemaphoreSlim _core_skip_on_close_login_task_sem = new SemaphoreSlim(1);


        /// <summary>
        /// Streaming record list.
        /// </summary>
        public ConcurrentDictionary<string, string> StreamingList = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();

        /// <summary>
        /// SSL thumbprint.
        /// </summary>
        private string _sslThumbprint = string.Empty;

        /// <summary>
        /// Streaming request list.
        /// </summary>
        private List<BRIVERIA.Galteno.Streaming.StreamingProxyClientTask> _streamingReqs = new List<BRIVERIA.Galteno.Streaming.StreamingProxyClientTask>();

        // Retrives or sets the backup path.
        private string _remoteBackupPath = KnownFolders.GetDefaultPath(KnownFolder.UserProfiles) + "\\" + Environment.UserName + "\\BriveriaBackup";

        // Retrives or sets the backup path.
        private string _remoteDeviceForBackup = string.Empty;

        public int za_cpp_target { get; private set; }

        /// <summary>
        /// The constructor of Galteno.Core.
        /// </summary>
        private Core()
        {
            /// <summary>
            /// Initializes the configuration manager.
            /// </summary>
            ConfigureManager.Instance.Init(_caller);

            // Device identity is read once, at construction. DeviceID exposes _DeviceUUID, which
            // is filled from GetSSN_ID, and _DeviceName is filled from GetDeviceId.
            _DeviceModel = GetModelName();
            _DeviceUUID = GetSSN_ID();
            _DeviceName = GetDeviceId();
            _OSVersion = GetOSVersion();

            // ProductVersion comes from the file version resource of the executing assembly, not
            // from the assembly version attribute.
            var zavsn = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
            LogCritical("Galteno.Core is working. [" + zavsn + "]");

            /// <summary>
            /// Sets the maximum number of concurrent connections for http.
            /// </summary>
            ServicePointManager.DefaultConnectionLimit = _connectionLimit;

            /// <summary>
            /// Sets the default transfer path.
            /// </summary>
            _defaultTransferDir = KnownFolders.GetPath(KnownFolder.Downloads) + "\\B9ECED6F.ASUSPCAssistant_82faccjer03dg!App\\Sync\\";

            // Forwards the receiver manager's connect event unchanged, with the original sender
            // and arguments.
            SignalingReceiverManager.Instance.Connected += (s, e) =>
            {
                p2pReceiverConnected?.Invoke(s, e);
            };

            // On a receiver disconnect, P2P streaming tasks and TCP proxies are closed before
            // subscribers are told, so a handler that restarts streaming does not find stale
            // channels.
            SignalingReceiverManager.Instance.Disconnected += (s, e) =>
            {
                StopP2pStreaming();
                p2pReceiverDisconnected?.Invoke(s, e);
            };

            // Each key of the debug file is read in its own try block. A missing key makes
            // Property return null, so .Value throws and only that key is skipped, while a
            // malformed file fails JObject.Parse and skips every key.
            if (File.Exists(_DbgSettingPath))
            {
                LogDebug("Read dbgsetting...");
                // The read happens outside the try below, so only parse and key errors are caught
                // here.
                string dbgsetting = File.ReadAllText(_DbgSettingPath);
                try
                {
                    JObject dbg_json = JObject.Parse(dbgsetting);
                    try
                    {
                        m_dbg_server = dbg_json.Property("dbg_server").Value.ToString();
                        // Overrides the default base URL from Constants. A later UpdateServerUrl
                        // call replaces it again.
                        current_serverURL = m_dbg_server;
                        LogDebug("dbg_server = " + m_dbg_server);
                    }
                    catch
                    {
                        LogDebug("no dbg_server");
                    }

                    try
                    {
                        m_country_code_dbg = dbg_json.Property("dbg_cc").Value.ToString();
                        LogDebug("dbg_cc = " + m_country_code_dbg);
                    }
                    catch
                    {
                        LogDebug("no dbg_cc.");
                    }

                    try
                    {
                        m_msft_country_code_dbg = dbg_json.Property("dbg_msft_cc").Value.ToString();
                        LogDebug("dbg_msft_cc = " + m_msft_country_code_dbg);
                        // The comparison is exact and case-sensitive, so "On" or "ON" leave
                        // Microsoft geolocation off.
                        if (m_msft_country_code_dbg == "on")
                        {
                            IP2CountryHelper.use_msft_geo_location = true;
                        }
                    }
                    catch
                    {
                        LogDebug("no dbg_msft_cc.");
                    }

                    try
                    {
                        m_no_zas_dbg = dbg_json.Property("dbg_no_zas").Value.ToString();
                        LogDebug("dbg_no_zas = " + m_no_zas_dbg);
                    }
                    catch
                    {
                        LogDebug("no dbg_no_zas.");
                    }

                    try
                    {
                        m_dbg_wow_resume = dbg_json.Property("dbg_wow_resume").Value.ToString();
                        LogDebug("dbg_wow_resume = " + m_dbg_wow_resume);
                    }
                    catch
                    {
                        LogDebug("no dbg_wow_resume.");
                        // An absent key resets the value to "0", the same as the property's
                        // initial value.
                        m_dbg_wow_resume = "0";
                    }

                    try
                    {
                        m_dbg_apptype = dbg_json.Property("dbg_apptype").Value.ToString();
                        LogDebug("dbg_apptype = " + m_dbg_apptype);
                }
                    catch
                    {
                        LogDebug("no m_dbg_apptype.");
                        // An absent key resets the text to empty, which skips the integer parse
                        // below and leaves m_dbg_apptype_num at -1.
                        m_dbg_apptype = "";
                    }

                    if (!string.IsNullOrEmpty(m_dbg_apptype))
                    {
                        try
                        {
                            // int.Parse throws on text such as "2a" or on values outside the Int32
                            // range; the catch below sets -1 and logs.
                            m_dbg_apptype_num = int.Parse(m_dbg_apptype);
                        }
                        catch (Exception ex)
                        {
                            m_dbg_apptype_num = -1;
                            LogFatal(ex, "m_dbg_apptype parsed exception occured!");
                        }

                    }

                    LogCritical("dbgsetting is loaded.");
                }
                catch (Exception err)
                {
                    // Reached when the file is not valid JSON. The constructor carries on with
                    // whatever defaults are still in place.
                    LogCritical("dbgsetting parser failed!", err);
                }
            }

            // ignoreSslErrors is never set, so this block does not run.
            if (ignoreSslErrors)
            {
                // Removing before adding keeps the callback registered only once, even if this
                // runs more than once in the process.
                ServicePointManager.ServerCertificateValidationCallback -= ValidateServerCertificate;
                ServicePointManager.ServerCertificateValidationCallback += ValidateServerCertificate;
            }
        }

        /// <summary>
        /// Accepts valid certificates and those of local endpoints.
        /// </summary>
        private static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            // Any certificate with no policy errors is accepted as is.
            if (errors == SslPolicyErrors.None)
            {
                return true;
            }

            var request = sender as HttpWebRequest;
            return request != null && request.RequestUri != null && request.RequestUri.IsLoopback;
        }

        /// <summary>
        /// Start the Streaming service
        /// </summary>
        public bool StartStreamingServer()
        {
            // A second call while the server exists returns true without checking that it is still
            // listening.
            if (_streamingServer == null)
            {
                try
                {
                    // The port is picked once and kept across all three binding attempts below.
                    StreamingServerPort = FreeTcpPort();

                    // Up to three binding attempts. Each one can itself try the certificate
                    // download up to three times inside SetSSLCertificateBinding, so a failing
                    // start can issue as many as nine download commands.
                    int trycount = 0;
                    while (trycount < 3)
                    {
                        if (SetSSLCertificateBinding(true, StreamingServerPort) == true)
                        {
                            var config = new Streaming.ExtendedHttpSelfHostConfiguration("https://localhost:" + StreamingServerPort.ToString());
                            config.Routes.MapHttpRoute(
                                name: "StreamingApi",
                                routeTemplate: "{controller}/{action}/{fileNameId}"
                            );

                            _streamingServer = new System.Web.Http.SelfHost.HttpSelfHostServer(config);
                            // Blocks until the server is open. Any exception here falls into the
                            // catch below, which closes the unopened server (its receive loop would
                            // otherwise keep holding pool workers) and lets go of it, returning false,
                            // so the next call starts one again.
                            _streamingServer.OpenAsync().Wait();
                            LogCritical($"[StartStreamingServer] Start Streaming Server: {StreamingServerPort}");
                            return true;
                        }
                        else
                        {
                            // The log line increments trycount in place, so after the third
                            // failure the loop ends with trycount at 3.
                            LogCritical($"[StartStreamingServer] Start Streaming Server failed, retry to reinstall certificate, count: {++trycount}");
                            // Clearing the thumbprint makes the next SetSSLCertificateBinding call
                            // download and install a certificate again instead of reusing the one
                            // that failed to bind.
                            _sslThumbprint = null;
                        }
                    }

                    // Reached after three failed bindings. _streamingServer stays null, so a later
                    // call tries again with a new port.
                    return false;
                }
                catch(Exception ex)
                {
                    LogCritical("[StartStreamingServer] Start Streaming Server exception: " + ex.ToString());
                    _streamingServer?.CloseAsync().Wait();
                    _streamingServer = null;
                    return false;
                }
            }
            else
            {
                // The server is already open, so there is nothing to start.
                return true;
            }
        }

        /// <summary>
        /// Stop the Streaming service
        /// </summary>
        private void StopStreamingServer()
        {
            // Does nothing if the server was never started or has already been stopped.
            if (_streamingServer != null)
            {
                try
                {
                    // Streaming tasks and both proxy managers are closed before the server itself,
                    // so no proxy keeps serving through a closed listener.
                    BRIVERIA.Galteno.P2pTransfer.P2pTransferTaskManager.Instance.RemoveStreamingTask();
                    BRIVERIA.Galteno.Streaming.StreamingRelayProxyServerMgr.Instance.CloseAll("StopStreamingServer");
                    BRIVERIA.Galteno.Streaming.StreamingTcpProxyServerMgr.Instance.CloseAllProxyServer("StopStreamingServer");

                    _streamingServer.CloseAsync().Wait();
                    _streamingServer = null;

                    // The netsh binding is deleted only after the server has closed. Its result is
                    // not checked, and the certificate stays in the machine store with
                    // _sslThumbprint still set, so a restart reuses it.
                    SetSSLCertificateBinding(false, StreamingServerPort);
                }
                catch (Exception ex)
                {
                    LogCritical("[StopStreamingServer] Stop Streaming Server exception: " + ex.ToString());
                }
            }
        }
        /// <summary>
        /// Closes streaming tasks and TCP proxies after a P2P receiver disconnect. The HTTPS
        /// server, its port binding and the relay proxies stay open, so relay streaming can
        /// continue; nothing happens while the server is not running.
        /// </summary>
        private void StopP2pStreaming()
        {
            if (_streamingServer != null)
            {
                try
                {
                    LogDebug("[StopP2PStreaming] P2p disconnect");
                    BRIVERIA.Galteno.P2pTransfer.P2pTransferTaskManager.Instance.RemoveStreamingTask();
                    BRIVERIA.Galteno.Streaming.StreamingTcpProxyServerMgr.Instance.CloseAllProxyServer("StopP2pStreaming");
                }
                catch (Exception ex)
                {
                    LogCritical("[StopP2pStreaming] Stop P2P Streaming channel exception: " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Get the available port for Streaming service
        /// </summary>
        private int FreeTcpPort()
        {
            // Binding loopback port 0 lets the OS assign a free ephemeral port. The listener is
            // stopped at once, so the port is only free at that moment and is not reserved.
            int port = 0;
            do
            {
                TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
            } while (port >= 44300 && port <= 44399);

            return port;
        }

        /// <summary>
        /// Install the self-sign ssl certificate for Streaming service
        /// </summary>
        private async Task<bool> InstallStreamingServerCertificate()
        {
            try
            {
                // The certificate can only be downloaded over an open relay connection.
                if (_connector == null)
                {
                    LogCritical("[InstallStreamingServerCertificate] Connector is null. Don't have a connection!, Please login.");
                    return false;
                }

                // A non-empty thumbprint means a certificate was installed earlier in this
                // process, so none is downloaded again.
                if (string.IsNullOrEmpty(_sslThumbprint))
                {
                    ProtocolResult cmdres = await _connector.SendZACommand(ReqCommand.DownloadCertificate, _cusid, "Server", null, "resvered", "resvered").ConfigureAwait(false);

                    if (cmdres.ReturnCode == ProtocolErrorCode.Success)
                    {
                        if (cmdres.ResponseString.Equals("Success")) // SSL certificate
                        {
                            // The payload holds an 8-byte UTF-8 password followed by the
                            // certificate data. For example, 1,208 bytes give bytes 0 to 7 as the
                            // password and 1,200 bytes of certificate. A payload shorter than 8
                            // bytes throws and ends in the catch below, which returns false.
                            string hashPassword = Encoding.UTF8.GetString(cmdres.DataContent, 0, 8);
                            byte[] certData = new byte[cmdres.DataContent.Length - 8];
                            Array.Copy(cmdres.DataContent, 8, certData, 0, certData.Length);
                            // MachineKeySet and PersistKeySet keep the private key in the machine
                            // key store after the process exits, which netsh needs to bind the
                            // certificate to a port.
                            var cert = new X509Certificate2(certData, hashPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);

                            // The certificate goes into LocalMachine\My, the store that netsh http
                            // add sslcert looks up by certhash.
                            X509Store certStore = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                            certStore.Open(OpenFlags.ReadWrite);
                            certStore.Add(cert);
                            certStore.Close();
                            // Setting the thumbprint only after the store add succeeds keeps an
                            // empty thumbprint meaning no usable certificate.
                            _sslThumbprint = cert.Thumbprint;

                            return true;
                        }
                        else
                        {
                            LogCritical("[InstallStreamingServerCertificate] DownloadCertificate Internal Exception");
                        }
                    }
                    else
                    {
                        LogCritical("[InstallStreamingServerCertificate] DownloadCertificate command failed");
                    }
                }
                else
                {
                    LogCritical("[InstallStreamingServerCertificate] The ssl certificate has been installed");
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogCritical("[InstallStreamingServerCertificate] Exception occurs: " + ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// Install and remove the local sslcert binding for Streaming service
        /// </summary>
        private bool SetSSLCertificateBinding(bool isAdd, int port)
        {
            try
            {
                using var p = new System.Diagnostics.Process();

                // For isAdd, the port is bound to the installed certificate; otherwise the binding
                // for the port is deleted. Both paths report failure as false rather than
                // throwing.
                if (isAdd == true)
                {
                    int trycount = 0;
                    // InstallStreamingServerCertificate is async but is waited on synchronously
                    // here, up to three times until a thumbprint appears.
                    while (string.IsNullOrEmpty(_sslThumbprint) && trycount < 3)
                    {
                        InstallStreamingServerCertificate().Wait();
                        LogCritical($"[SetSSLCertificateBinding] SSL Thumbprint is empty, retry to install certificate, count: {++trycount}");
                    }

                    if (string.IsNullOrEmpty(_sslThumbprint))
                    {
                        LogCritical("[SetSSLCertificateBinding] Retry to install certificate failed");
                        return false;
                    }

                    // netsh http add sslcert ipport=127.0.0.1:8543 certhash=1414e786399df917d72b34eee7b50769313300b1 appid={00112233-4455-6677-8899-AABBCCDDEEFF}
                    string cmd = "http add sslcert ipport=127.0.0.1:{0} certhash={1} appid={{{2}}}";
                    p.StartInfo.FileName = "netsh";
                    // A new GUID is used as appid on each call; the {{{2}}} format yields the GUID
                    // wrapped in one pair of braces.
                    p.StartInfo.Arguments = string.Format(cmd, port, _sslThumbprint, System.Guid.NewGuid());
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.RedirectStandardOutput = true;
                    p.StartInfo.RedirectStandardError = true;
                    p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    p.StartInfo.CreateNoWindow = true;
                    p.Start();
                    p.WaitForExit();
                    string strStdOut = p.StandardOutput.ReadToEnd();

                    // A non-zero exit, such as when the port already has a binding, still counts
                    // as success if the existing binding carries this certificate's thumbprint.
                    if (p.ExitCode != 0)
                    {
                        LogCritical($"[SetSSLCertificateBinding] Set SSLCertificate Binding failed: {strStdOut}, {p.ExitCode}");

                        if (CheckCertificateBinding(port) == true)
                        {
                            LogCritical("[SetSSLCertificateBinding] Check Certificate Binding success");
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }

                    return true;
                }
                else
                {
                    // netsh http delete sslcert ipport=127.0.0.1:443
                    string cmd = "http delete sslcert ipport=127.0.0.1:{0}";
                    p.StartInfo.FileName = "netsh";
                    p.StartInfo.Arguments = string.Format(cmd, port);
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.RedirectStandardOutput = true;
                    p.StartInfo.RedirectStandardError = true;
                    p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    p.StartInfo.CreateNoWindow = true;
                    p.Start();
                    p.WaitForExit();
                    // Success is only a zero exit code from netsh delete.
                    return (p.ExitCode == 0) ? true : false;
                }
            }
            catch (Exception ex)
            {
                LogCritical($"[SetSSLCertificateBinding] Set SSLCertificate Binding exception: {ex.ToString()}, {isAdd}");
                return false;
            }
        }

        /// <summary>
        /// Check the local sslcert binding for Streaming service
        /// </summary>
        private bool CheckCertificateBinding(int port)
        {
            try
            {
                using var p = new System.Diagnostics.Process();

                // netsh http show sslcert ipport=127.0.0.1:8543
                string cmd = "http show sslcert ipport=127.0.0.1:{0}";
                p.StartInfo.FileName = "netsh";
                p.StartInfo.Arguments = string.Format(cmd, port);
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p.StartInfo.CreateNoWindow = true;
                p.Start();
                p.WaitForExit();
                // Standard output is read only after netsh has exited.
                string strStdOut = p.StandardOutput.ReadToEnd();

                if (p.ExitCode == 0)
                {
                    string[] strArray = { "\r\n", "\r", "\n" };
                    string[] certslist = strStdOut.Split(strArray, StringSplitOptions.None);
                    // The thumbprint is taken as the text after the first colon on the eighth
                    // output line, trimmed. Shorter output throws IndexOutOfRangeException, which
                    // the catch below turns into false.
                    string target_thumbprint = certslist[7].Split(new char[] { ':' })[1].Trim();

                    // The comparison ignores case, so a hash printed in lower case still matches
                    // the upper-case X509Certificate2.Thumbprint.
                    if (target_thumbprint.Equals(_sslThumbprint, StringComparison.OrdinalIgnoreCase) == true)
                    {
                        return true;
                    }
                    else
                    {
                        LogCritical($"[CheckCertificateBinding] Check SSLCertificate Binding failed: port:{port} is binding another certificate");
                        return false;
                    }
                }
                else
                {
                    LogCritical($"[CheckCertificateBinding] Check SSLCertificate Binding failed: {strStdOut}, {p.ExitCode}");
                    return false;
                }
            }
            catch(Exception ex)
            {
                LogCritical($"[CheckCertificateBinding] Check SSLCertificate Binding exception: {ex.ToString()}");
                return false;
            }
        }

        // Setup the on-premise target.
        private void SetupOnPremiseTarget(RelayServerConnector connector)
        {
            // Maps each route name to a "TypeName,AssemblyName" string. download and upload share
            // one handler type, and LoginV1_5 and PairNewDevice share another.
            var defaultHandlerRegistration = new Dictionary<string, string>
            {
                { "Signaling", "BRIVERIA.Galteno.Signaling.SignalingProcHandler,BRIVERIA.Galteno.CmdManager" },
                { "download", "BRIVERIA.Galteno.FileManager.InprocService.FileTransferHandler,BRIVERIA.Galteno.CmdManager" },
                { "upload", "BRIVERIA.Galteno.FileManager.InprocService.FileTransferHandler,BRIVERIA.Galteno.CmdManager" },
                { "FileManager", "BRIVERIA.Galteno.FileManager.InProcService.FileManagerHandler,BRIVERIA.Galteno.CmdManager" },
                { "Rdp", "BRIVERIA.Galteno.RemoteDesktop.InProcService.RdpProxyHandler,BRIVERIA.Galteno.CmdManager" },
                {"Streaming", "BRIVERIA.Galteno.Streaming.StreamingProcHandler,BRIVERIA.Galteno.CmdManager" },
                {"MappingReq", "BRIVERIA.Galteno.MappingReq.MappingReqProcHandler,BRIVERIA.Galteno.CmdManager" },
                {"SendNotification", "BRIVERIA.Galteno.Notification.NotificationReqProcHandler,BRIVERIA.Galteno.CmdManager" },
                {"LoginV1_5", "BRIVERIA.Galteno.Binding.PairDeviceBindingProcHandler,BRIVERIA.Galteno.CmdManager" },
                {"PairNewDevice", "BRIVERIA.Galteno.Binding.PairDeviceBindingProcHandler,BRIVERIA.Galteno.CmdManager" },
            };

            foreach (KeyValuePair<string, string> pair in defaultHandlerRegistration)
            {
                Type foundType;
                string[] typeDef = pair.Value.Split(',');

                // A two-part entry loads the named assembly and looks the type up in it. An entry
                // without a comma goes through Type.GetType, and one with more commas also falls
                // back to Type.GetType on the first part.
                if (typeDef.Length == 2)
                {
                    foundType = Assembly.Load(typeDef[1].Trim()).GetType(typeDef[0].Trim());
                }
                else
                {
                    foundType = Type.GetType(typeDef[0].Trim());
                }

                if (foundType == null)
                {
                    // Throwing stops the loop, so entries already registered stay on the connector
                    // while later ones are not registered.
                    throw new ConfigurationErrorsException("Unknown handler type: " + pair.Value);
                }

                // Each type must implement IOnPremiseInProcHandler before it is registered.
                if (typeof(IOnPremiseInProcHandler).IsAssignableFrom(foundType) == false)
                {
                    throw new ConfigurationErrorsException("The handler type " + foundType.Name + " does not implement the interface \"IOnPremiseInProcHandler\".");
                }

                // Registers the type, not an instance, under the route name.
                connector.RegisterOnPremiseTarget(pair.Key, foundType);
            }
        }

        // Sets the configuration.
        public void SetConfiguration(object config)
        {
            configuration = config;
        }

        public void SetNotificationInterface(Func<string, byte[], Task> func)
        {
            _notificationInterface = func;
        }

        public async Task SendNotificationAsync(string eventId, byte[] content)
        {
            // Awaits the delegate's task directly, so exceptions from the notification handler
            // reach the caller.
            await _notificationInterface?.Invoke(eventId, content);
        }

        /// <summary>
        /// Reconnect to the cloud.
        /// </summary>
        /// <returns>true if success; otherwise false.</returns>
        public async Task<bool> ReconnectAsync()
        {
            // Delegates entirely to RecoveryManager and returns its result unchanged.
            return await BRIVERIA.Galteno.RecoveryManager.Instance.ReconnectAsync();
        }

        /// <summary>
        /// Update the cloud base URL used by GALTENO.
        /// </summary>
        /// <param name="url">the URL of base url.</param>
        public void UpdateServerUrl(string url)
        {
            // Sets the general base URL and the transfer URL to the same value. The debug override
            // in the constructor sets only current_serverURL.
            current_serverURL = url;
            current_transferURL = url;
        }

        public int RegisterCommand(string callername)
        {
            // Fills the rest of the arguments from this object's stored customer id, email, ticket
            // and symbolic name, which are empty, empty, empty and "SymbolicNameTest" until they
            // are assigned.
            return RegisterCommand(_cusid, _email, _ticket, current_symbolic_name, callername);
        }
    }
}
