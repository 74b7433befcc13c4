using System;
using Microsoft.Win32;

namespace BRIVERIA.Galteno
{
    /// <summary>
    /// Sets powermgr_resume_state when the system resumes from suspend (from the first use of
    /// Instance on).
    /// </summary>
    class PowerEventHandler : GaltenoLog
    {
        private static readonly Lazy<PowerEventHandler> LazyInstance = new Lazy<PowerEventHandler>(() => new PowerEventHandler());

        public static PowerEventHandler Instance => LazyInstance.Value;

        public volatile bool powermgr_resume_state;

        private PowerEventHandler()
        {
            SystemEvents.PowerModeChanged += (s, e) =>
            {
                if (e.Mode == PowerModes.Resume)
                {
                    LogCritical("Power resume.");
                    powermgr_resume_state = true;
                }
            };
        }
    }
}
