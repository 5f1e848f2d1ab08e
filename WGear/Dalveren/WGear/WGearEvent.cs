/*
 * Declares the callback signature used to pass messages to session ids.
 */
namespace Dalveren.WGear
{
    class WGearEvent
    {
        internal delegate void MessageReceivedEventHandler (string id, object message);
    }
}
