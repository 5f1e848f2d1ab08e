/*
 * Holds the allowed domain and process lists, enabled by default.
 */
using Config;

namespace Dalveren.Config
{
    public class WhiteDomainSetting
    {
        public bool Enabled;
        public string[] Domain;
        public string[] Process;
        public WhiteDomainSetting()
        {
            this.Enabled = true;
            // The one default domain is decoded from an encoded literal at construction. Process
            // starts as an empty array, not null.
            this.Domain = new string[] { StringDecryptor.Decrypt("irS2LCIWLyot") };
            this.Process = new string[0];
        }
    }
}
