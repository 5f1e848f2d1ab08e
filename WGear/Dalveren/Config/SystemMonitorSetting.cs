/*
 * Holds CPU and disk monitoring thresholds and intervals, enabled by default. The CPU threshold is
 * 80, with an interval of 10, a threshold count of 10 and a log count of 3. The disk threshold is
 * 10, with an interval of 300 and a log count of 3.
 */
namespace Dalveren.Config
{
    public class SystemMonitorSetting
    {
        public bool Enabled;
        public int CpuThreshold;
        public int CpuCheckInterval;
        public int CpuThresholdCount;
        public int CpuLogCount;
        public int DiskThreshold;
        public int DiskCheckInterval;
        public int DiskLogCount;
        public SystemMonitorSetting()
        {
            this.Enabled = true;
            this.CpuThreshold = 80;
            this.CpuCheckInterval = 10;
            this.CpuThresholdCount = 10;
            this.CpuLogCount = 3;
            this.DiskThreshold = 10;
            this.DiskCheckInterval = 300;
            this.DiskLogCount = 3;
        }
    }
}
