/*
 * Holds download and destination directories plus a timeout. The internal constructor leaves both
 * directories null and sets TimeOut to 30 * 1000 = 30000.
 */
namespace Dalveren.Config
{
    public class DistributionSetting
    {
        public string DownloadDir;
        public int TimeOut;
        public string DestBaseDir;
        internal DistributionSetting()
        {
            this.DownloadDir = null;
            this.TimeOut = 30 * 1000;
            this.DestBaseDir = null;
        }
    }
}
