/*
 * Declares the callback signatures that WGearWebSocketBehavior raises for a connection's open,
 * text and binary messages, errors, close and handshake validation. The class has no members
 * besides these delegates and an empty constructor.
 */
using WebSocketSharp.Net;

namespace Dalveren.WGear
{
    internal class WebsocketEvent
    {
        # region Event Property
        internal delegate void OpenEventHandler(string id, int userEndPort, int userSessionId, string processName);
        internal delegate void StringMessageEventHandler(string id, int userEndPort, int userSessionId, string msg);
        internal delegate void BinaryMessageEventHandler(string id, int userEndPort, int userSessionId, byte[] msg);
        internal delegate void ErrorEventHandler(string id, int userSessionId, string msg);
        internal delegate void CloseEventHandler(string id, int userSessionId, string reason);
        internal delegate bool ConnectionValidator(string host, CookieCollection requestCookies, CookieCollection responseCookies);
        # endregion

        public WebsocketEvent() { }
    }
}
