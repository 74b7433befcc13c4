using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace BRIVERIA.Galteno
{
    /// <summary>
    /// Recovery state: whether the UI is connected (from the host's recovery settings; the service
    /// agent calls go out only then) and whether the last reconnection to the cloud finished.
    /// </summary>
    class RecoveryManager : GaltenoLog
    {
        private static readonly Lazy<RecoveryManager> LazyInstance = new Lazy<RecoveryManager>(() => new RecoveryManager());

        public static RecoveryManager Instance => LazyInstance.Value;

        public volatile bool _ui_connected_state;

        public volatile bool bRecovery_finished;

        /// <summary>
        /// Registers again with the values of the last registration; true once connected.
        /// </summary>
        public async Task<bool> ReconnectAsync()
        {
            bRecovery_finished = false;
            int result = await Task.Run(() => Core.Instance.RegisterCommand(Core.Instance.CallerAppName));
            bRecovery_finished = (result == 0);
            LogCritical($"ReconnectAsync() -> {result}");
            return bRecovery_finished;
        }

        /// <summary>
        /// Reads the host's recovery settings: "ui_connected_state" (true or false) tells whether the
        /// UI is connected; without it the UI counts as not connected. target is Core's ZaCmdFunc
        /// target, only logged.
        /// </summary>
        public void ReadSettingJson(string json, int target)
        {
            try
            {
                JObject setting = JObject.Parse(json);
                _ui_connected_state = (bool?)setting.Property("ui_connected_state")?.Value ?? false;
                LogCritical($"ReadSettingJson({target}) -> _ui_connected_state={_ui_connected_state}");
            }
            catch (Exception ee)
            {
                LogCritical("ReadSettingJson() -> failed.", ee);
            }
        }
    }
}
