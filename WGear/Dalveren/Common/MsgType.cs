/*
 * Names message kinds as integers, counting up from NONE at zero.
 */
namespace Dalveren.Common {
    public enum MsgType : int {
        NONE = 0, OPEN, STRING_MESSAGE, BINARY_MESSAGE, CLOSE, ERROR, 
        AddSession, SessionTeminated, FromCSharp, REQ, P2P_MSG, START, STOP, producerRegistered, closeConnection, register, send, send_binary,
    }
}
