/*
 * Describes one managed process: its name, type, path, arguments, ports and restart or stop flags.
 * A new entry is enabled, has type NotDefined and has every string empty.
 */
using System.Collections.Generic;

namespace Dalveren.Config
{
    public class ProcessInfo
    {
        public bool Enabled;
        public string Name;
        public ProcessType ProcessType;
        public bool AutoRestart;
        public bool AutoStop;
        public string Path;
        public string Arguments;
        public List<int> Ports;
        public ProcessInfo()
        {
            this.Enabled = true;
            this.Name = string.Empty;
            this.ProcessType = ProcessType.NotDefined;
            this.AutoRestart = false;
            this.AutoStop = false;
            this.Path = string.Empty;
            this.Arguments = string.Empty;
            // Ports starts as null, not as an empty list.
            this.Ports = null;
        }
    }
}
