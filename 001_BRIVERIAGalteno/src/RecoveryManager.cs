using System;
using System.Threading.Tasks;

namespace BRIVERIA.Galteno
{
    class RecoveryManager : GaltenoLog
    {
        private static readonly Lazy<RecoveryManager> LazyInstance = new Lazy<RecoveryManager>(() => new RecoveryManager());

        public static RecoveryManager Instance => LazyInstance.Value;

        public volatile bool _ui_connected_state;

        public volatile bool bRecovery_finished;

        public Task<bool> ReconnectAsync()
        {
            throw new NotImplementedException();
        }

        public void ReadSettingJson(string json, int target)
        {
            throw new NotImplementedException();
        }
    }
}
