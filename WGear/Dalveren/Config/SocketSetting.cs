/*
 * Holds socket connection settings: address, port, TLS use and protocols, and retry and
 * health-check values. The defaults enable the socket and health checks, leave IP and
 * RetryInterval null, and set every number to zero.
 */
using Config;

namespace Dalveren.Config
{
    public class SocketSetting
    {
        public bool Enabled;
        public string IP;
        public int Port;
        public bool Secure;
        public string[] SslProtocols;
        public string Service;
        public int RetryCount;
        public int[] RetryInterval;
        public bool HealthCheckEnabled;
        public int HealthCheckInterval;
        public int HealthCheckTimeout;
        public int HealthCheckTimeoutCount;
        public SocketSetting()
        {
            this.Enabled = true;
            this.IP = null;
            this.Port = 0;
            this.Secure = false;
            // Each default protocol name is stored encoded and passed through
            // StringDecryptor.Decrypt whenever an instance is built, which yields a three-entry
            // array.
            this.SslProtocols = new string[] {StringDecryptor.Decrypt("WzR5WD8YGCxaN0MkWC4XITw="), StringDecryptor.Decrypt("WzpxXQUBBDhaN0MkWC4XITw="), StringDecryptor.Decrypt("WzpxXQUBBDlaN0MkWC4XITw=")};
            this.Service = string.Empty;
            this.RetryCount = 0;
            this.RetryInterval = null;
            this.HealthCheckEnabled = true;
            this.HealthCheckInterval = 0;
            this.HealthCheckTimeout = 0;
            this.HealthCheckTimeoutCount = 0;
        }
    }
}
