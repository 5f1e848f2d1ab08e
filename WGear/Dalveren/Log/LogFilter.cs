/*
 * Per-module settings built in DalverenConsole.StartLog; Enabled and the Filter list of field
 * names steer TryApplyFilter.
 */
namespace Dalveren.Log
{
    class LogSetting
    {
        public bool Enabled;
        public LogLevel Level;
        public string[] Filter;
        public int MaxLength;

        internal LogSetting()
        {
            this.Enabled = true;
            this.Level = LogLevel.Debug;
            this.Filter = null;
            this.MaxLength = 0;
        }
    }

    class LogFilter
    {
        public string Name;
        public LogSetting Log;

        internal LogFilter()
        {
            this.Name = string.Empty;
            this.Log = new LogSetting();
        }
    }
}
