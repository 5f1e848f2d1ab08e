/*
 * Keeps one SingleSessionInfo per session id, plus server entries created by the constructors, and
 * routes commands among them. Command first adds an unknown id. It then answers the common
 * module's methods itself, sends statically configured external modules to the WebSocket server
 * entry, and passes anything else to the caller's own entry. Adding or removing an ordinary
 * session sends one notice per static module through the WebSocket server entry. Send delivers a
 * payload to sessions by UID through MessageReceived.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using static Dalveren.WGear.StringTable;
using Config;

namespace Dalveren.WGear
{
    class SingleSessionMgr : IDisposable
    {
        Dictionary<string, SingleSessionInfo> mSessionInfoList;
        bool disposedValue;

        /// <summary>
        /// Each SingleSessionInfo receives the delegate value as it is when Add creates it, so
        /// handlers subscribed later are not seen by sessions that already exist.
        /// </summary>
        event WGearEvent.MessageReceivedEventHandler MessageReceived;

        /// <summary>
        /// With httpOnly true no WebSocket server entry is made, which also turns off the connect
        /// and close notices in UpdateSessionInfo. MessageReceived is still empty here, so these
        /// sessions get no handler.
        /// </summary>
        internal SingleSessionMgr (bool httpOnly)
        {
            mSessionInfoList = new Dictionary<string, SingleSessionInfo> ();

            if (!httpOnly) {
                Add (E["MSG_ID_NW_NODE_WS_SERVER"]);
            }

            Add (E["MSG_ID_NW_NODE_HTTP_SERVER"]);
        }

        /// <summary>
        /// The handler is attached before the server entries are added, so they and every later
        /// session are given it.
        /// </summary>
        internal SingleSessionMgr (WGearEvent.MessageReceivedEventHandler received)
        {
            mSessionInfoList = new Dictionary<string, SingleSessionInfo> ();
            MessageReceived += received;

            Add (E["MSG_ID_NW_NODE_WS_SERVER"]);
            Add (E["MSG_ID_NW_NODE_HTTP_SERVER"]);
        }

        /// <summary>
        /// Returns the result of Create on every call, including for an id already present. Only a
        /// new id triggers the producerRegistered notice.
        /// </summary>
        internal string[] Add (string id, ConfigData configData = null)
        {
            if (!mSessionInfoList.ContainsKey (id)) {
                mSessionInfoList.Add (id, new SingleSessionInfo (id, configData, MessageReceived));
                UpdateSessionInfo (id, Common.MsgType.producerRegistered);
            }

            return mSessionInfoList [id].Create ();
        }

        internal void Remove (string id)
        {
            if (mSessionInfoList.ContainsKey (id)) {
                // The close notice goes out while the entry still exists, before Destroy and
                // removal.
                UpdateSessionInfo (id, Common.MsgType.closeConnection);
                mSessionInfoList [id].Destroy ();
                mSessionInfoList.Remove (id);
            }
        }

        void UpdateSessionInfo (string id, Common.MsgType type)
        {
            // Notices are sent only for ordinary sessions, and only when a WebSocket server entry
            // exists to carry them.
            if (E["MSG_ID_NW_NODE_WS_SERVER"].Equals (id) ||
                E["MSG_ID_NW_NODE_HTTP_SERVER"].Equals (id) ||
                !mSessionInfoList.ContainsKey (E["MSG_ID_NW_NODE_WS_SERVER"])) {
                return;
            }

            string subMethod = null;
            switch (type) {
                case Common.MsgType.producerRegistered:
                    subMethod = E["CMD_CHECK_CONNECTION"];
                    break;
                case Common.MsgType.closeConnection:
                    subMethod = E["CMD_CLOSE_CONNECTION"];
                    break;
                default:
                    return;
            }

            // Sends one message per configured static module, each carrying the session id as its
            // single argument. With no modules, nothing is sent.
            foreach (string module in Config.ExternModules.StaticModules.Keys) {
                GearMessage msg = new GearMessage (E["MSG_ID_DALVEREN_SDK"], module, subMethod, new object[] { id });
                mSessionInfoList[E["MSG_ID_NW_NODE_WS_SERVER"]].UpdateSessionInfo (id, msg);
            }
        }

        internal async Task<object> Command (string id, GearMessage gearMsg)
        {
            if (!mSessionInfoList.ContainsKey (id)) {
                Add (id);
            }

            // Methods of the common module are matched by their C# method names, so renaming one
            // of the methods below changes the command name it answers to. An unrecognised name
            // throws MissingMethodException.
            if (gearMsg.module == E["MSG_ID_IWD_COMMON"]) {
                switch (gearMsg.method) {
                    case nameof (GetUID):
                        return GetUID (id, gearMsg);
                    case nameof (SetUID):
                        SetUID (id, gearMsg);
                        return null;
                    case nameof (GetConnectedList):
                        return GetConnectedList (id, gearMsg);
                    case nameof (GetUIDList):
                        return GetUIDList (id, gearMsg);
                    case nameof (Send):
                        return Send (id, gearMsg);
                    default:
                        throw new MissingMethodException (GetType ().FullName, gearMsg.method);
                }
            }
            
            // Static module requests are served by the WebSocket server entry, not by the caller's
            // entry, though the caller's id is passed along.
            if (Config.ExternModules.StaticModules.ContainsKey (gearMsg.module)) {
                return await mSessionInfoList[E["MSG_ID_NW_NODE_WS_SERVER"]].Command (id, gearMsg);
            }

            return await mSessionInfoList [id].Command (id, gearMsg);
        }

        string GetUID (string id, GearMessage gearMsg)
        {
            // Yields an empty string, not null, for an unknown id.
            return mSessionInfoList.ContainsKey (id)
                ? mSessionInfoList [id].UID
                : string.Empty;
        }

        void SetUID (string id, GearMessage gearMsg)
        {
            // args[0] must be a string, or the cast throws InvalidCastException. An unknown id is
            // ignored.
            if (mSessionInfoList.ContainsKey (id))
                mSessionInfoList [id].UID = (string)gearMsg.args [0];
        }

        object GetConnectedList (string id, GearMessage gearMsg)
        {
            var list = new Dictionary<string, object> ();
            // The two server entries are left out, so the result is keyed by ordinary session ids
            // only.
            foreach (var item in mSessionInfoList) {
                if (!E["MSG_ID_NW_NODE_WS_SERVER"].Equals (item.Key)
                        && !E["MSG_ID_NW_NODE_HTTP_SERVER"].Equals (item.Key)) {
                    list.Add (item.Key, item.Value.GetSessionInfo ());
                }
            }

            return list;
        }

        object GetUIDList (string id, GearMessage gearMsg)
        {
            var list = new Dictionary<string, object> ();
            foreach (var item in mSessionInfoList) {
                if (!string.IsNullOrEmpty (item.Value.UID)
                        && !E["MSG_ID_NW_NODE_WS_SERVER"].Equals (item.Key)
                        && !E["MSG_ID_NW_NODE_HTTP_SERVER"].Equals (item.Key)) {
                    // Keyed by UID, so when two sessions share a UID only one of them remains in
                    // the result. Sessions without a UID are skipped.
                    list [item.Value.UID] = item.Value.GetSessionInfo ();
                }
            }

            return list;
        }

        string[] Send (string id, GearMessage gearMsg)
        {
            var sessionType = (string)gearMsg.args [0];
            // Expects args[1] to be a JSON array of target UIDs and args[2] to be the payload.
            var arr = ((Newtonsoft.Json.Linq.JArray)gearMsg.args [1]).ToObject<string[]> ();
            var uidList = new List<string> (arr);
            var msgObject = gearMsg.args [2];
            var sentUidList = new List<string> ();

            // The payload is wrapped once as a receive event and serialised to JSON, and the same
            // string goes to every matching session.
            var json = Newtonsoft.Json.Linq.JObject.FromObject (new GearMessage (E["MSG_ID_IWD_COMMON"], M["MODULE_EVENTFX"], E["CMD_RECEIVE"], null, null, msgObject, null)).ToString ();
            foreach (var item in mSessionInfoList) {           
                // Every session whose UID is in the list gets the message, so a UID held by two
                // sessions is delivered twice and appears twice in the returned array.
                if (uidList.Contains (item.Value.UID)) {
                    Console.WriteLine (E["MSG_SEND_MSG_TO"], item.Key, item.Value.UID);
                    MessageReceived?.Invoke (item.Key, json);
                    sentUidList.Add (item.Value.UID);
                }
            }

            return sentUidList.ToArray ();
        }

        internal bool CheckAllowedProcess (string id)
        {
            try {
                if (mSessionInfoList.ContainsKey (id)) {
                    if (Config.WhiteDomain?.Process != null) {
                        foreach (string allowedProcess in Config.WhiteDomain.Process) {
                            Console.WriteLine (E["MSG_CHECK_PROCESS"] + allowedProcess + E["MSG_CHECK_PROCESS2"]);

                            // For example, an allowed entry App.EXE matches a session process
                            // named app or app.exe. Both sides are lower-cased, and the form
                            // without the extension is also tried.
                            string allowedProcessWithoutExtension = System.IO.Path.GetFileNameWithoutExtension (allowedProcess.ToLower ());
                            if (mSessionInfoList [id].ProcessName.ToLower ().Equals (allowedProcess.ToLower ())
                                || mSessionInfoList [id].ProcessName.ToLower ().Equals (allowedProcessWithoutExtension.ToLower ())) {
                                return true;
                            }
                        }
                    }
                }
            } catch (Exception ex) {
                // Any failure, such as a null ProcessName, is logged, and the check falls through
                // to false, as it does for an unknown id or a missing whitelist.
                Console.Error.WriteLine (string.Format (E["ERR_CHECK_PROCESS"], id, ex.Message));
                Console.Error.WriteLine (ex.StackTrace);
            }

            return false;
        }

        protected virtual void Dispose (bool disposing)
        {
            if (!disposedValue) {
                if (mSessionInfoList != null) {
                    // Each session is disposed before the table is cleared and dropped. A second
                    // Dispose does nothing.
                    foreach (var item in mSessionInfoList) {
                        item.Value.Dispose ();
                    }
                    mSessionInfoList.Clear ();
                    mSessionInfoList = null;
                }

                disposedValue = true;
            }
        }

        public void Dispose ()
        {
            Dispose (true);
        }
    }
}
