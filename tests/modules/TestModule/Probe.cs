using System;
using System.Collections.Generic;
using System.Threading;

namespace WGear.TestModule
{
    /// <summary>
    /// Extern module loaded by WGear in CoreInfoTests: one property, one event, and the SetConfig it is handed when opened.
    /// </summary>
    public class Probe
    {
        private Dictionary<string, object> mConfig = new Dictionary<string, object>();

        public string Mode { get; set; } = "idle";

        public event Action<string> Changed;

        public void SetConfig(Dictionary<string, object> config)
        {
            mConfig = config;
        }

        public string GetConfig(string key)
        {
            return mConfig.ContainsKey(key) ? Convert.ToString(mConfig[key]) : null;
        }

        /// <summary>
        /// The thread that runs the module's calls (WGear's module form thread): it ends when the module is closed.
        /// </summary>
        public Thread Host()
        {
            return Thread.CurrentThread;
        }

        public string Raise(string value)
        {
            Changed?.Invoke(value);
            return value;
        }
    }
}
