/*
 * Holds retry options with a count and an interval. By default retrying is off, and both numbers
 * are zero.
 */
namespace Dalveren.Config
{
    public class RetrySetting
    {
        public bool Enabled;
        public bool ShowMessageBox;
        public int Count;
        public int IntervalTime;
        public RetrySetting()
        {
            this.Enabled = false;
            this.ShowMessageBox = false;
            this.Count = 0;
            this.IntervalTime = 0;
        }
    }
}
