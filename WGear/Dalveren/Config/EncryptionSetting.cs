/*
 * Groups encryption options: an on/off flag, key values, a key-file path and whether to create
 * that file. By default encryption is off, ConfigKey is empty and the other strings are null.
 */
namespace Dalveren.Config
{
    public class EncryptionSetting
    {
        public bool Enabled;
        public string Key;
        public string KeyFilePath;
        public string FileKey;
        public bool CreateKeyFile;
        public string ConfigKey;
        public EncryptionSetting()
        {
            this.Enabled = false;
            this.Key = null;
            this.KeyFilePath = null;
            this.FileKey = null;
            this.CreateKeyFile = false;
            this.ConfigKey = string.Empty;
        }
    }
}
