/*
 * Groups a socket with a file name, process name and process id.
 */
using System.Net.Sockets;

namespace Dalveren.IPC {
    internal class SocketClientInfo {

        internal Socket Socket;
        internal string FileName;
        internal string ProcessName;
        internal int ProcessId;
    }
}
