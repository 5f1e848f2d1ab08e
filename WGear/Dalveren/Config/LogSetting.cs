/*
 * Holds logging options. The defaults enable logging at LogLevel.All, keep logs for 30 days
 * grouped by date, and set no directory, filter or encryption.
 */
using Dalveren.Log;

namespace Dalveren.Config
{
    public class LogSetting
    {
        public bool Enabled;
        public LogLevel Level;
        public string Dir;
        public int DaysOfDeletion;
        public bool GroupByDate;
        public string[] Filter;
        public int MaxLength;
        public bool EnableLogSettingMenu;
        public bool Encrypt;
        public LogSetting()
        {
            this.Enabled = true;
            this.Level = LogLevel.All;
            this.Dir = null;
            this.DaysOfDeletion = 30;
            this.GroupByDate = true;
            // Filter starts as null rather than an empty array, so code that reads it must handle
            // null.
            this.Filter = null;
            this.MaxLength = 0;
            this.EnableLogSettingMenu = false;
            this.Encrypt = false;
        }
    }
}
