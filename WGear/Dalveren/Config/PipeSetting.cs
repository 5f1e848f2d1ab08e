/*
 * Holds pipe options: enable and service flags, source and destination names and a server type.
 * Every flag starts false and every string starts empty.
 */
namespace Dalveren.Config
{
    public class PipeSetting
    {
        public bool Enabled;
        public bool IsService;
        public string SrcName;
        public string DestName;
        public string ServerType;
        public PipeSetting()
        {
            this.Enabled = false;
            this.IsService = false;
            this.SrcName = string.Empty;
            this.DestName = string.Empty;
            this.ServerType = string.Empty;
        }
    }
}
