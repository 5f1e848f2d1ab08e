/*
 * Keeps a list of session ids that asked to hear about other sessions' status changes, and fans
 * each change out to them. TrySessionStatusCommand adds the calling session to that list or drops
 * it. OnStatusChanged drops a closing session from the list and then raises StatusChanged with the
 * remaining recipients and a JSON event string built by GetStatusChangedMessage. Both paths read
 * and write the same plain List.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Dalveren.WGear
{
    /// <summary>
    /// 세션 상태 모니터
    /// </summary>
    internal class SessionStatusMonitor
    {
        internal const string SESSION_OPEN = "open";
        internal const string SESSION_CLOSE = "closed";

        internal delegate void StatusChangedEventHandler(string[] ids, string statusMsg);
        internal event StatusChangedEventHandler StatusChanged;

        /// <summary>
        /// Registered recipient ids. The Contains check before each Add keeps the list free of
        /// duplicates.
        /// </summary>
        private List<string> mStatusChangedReceiveList;

        internal SessionStatusMonitor()
        {
            mStatusChangedReceiveList = new List<string>();
        }

        /// <summary>
        /// 방송 처리 명령어
        /// </summary>
        /// <param name="session_id"></param>
        /// <param name="gearMsg"></param>
        /// <returns></returns>
        internal bool TrySessionStatusCommand(string session_id, GearMessage gearMsg)
        {
            var result = false;
            // Any message with this method returns true, even when its type is neither register
            // nor unregister. Messages with any other method return false.
            if (gearMsg.method == "setStatusChanged")
            {
                if (gearMsg.type == "register")
                {
                    if (!mStatusChangedReceiveList.Contains(session_id))
                    {
                        mStatusChangedReceiveList.Add(session_id);
                    }
                }
                else if (gearMsg.type == "unregister")
                {
                    if (mStatusChangedReceiveList.Contains(session_id))
                    {
                        mStatusChangedReceiveList.Remove(session_id);
                    }
                }
                result = true;
            }
            return result;
        }

        /// <summary>
        /// 상태가 변경 됨
        /// </summary>
        /// <param name="session_id"></param>
        /// <param name="uid"></param>
        /// <param name="status"></param>
        internal void OnStatusChanged(string session_id, string uid, string status)
        {
            // A closing session is removed before anyone is notified, so it is not sent its own
            // close event and stays off the list afterwards.
            if (status == SessionStatusMonitor.SESSION_CLOSE)
            {
                if (mStatusChangedReceiveList.Contains(session_id))
                {
                    mStatusChangedReceiveList.Remove(session_id);
                }
            }
            // The session that changed is never among the recipients. For example, with the list
            // [A, B], A closing removes A and sends to [B], while B opening sends to [A].
            List<string> filteredList = mStatusChangedReceiveList.Where((string id) => session_id != id).ToList();
            StatusChanged?.Invoke(filteredList.ToArray(), GetStatusChangedMessage(session_id, uid, status));
        }

        private string GetStatusChangedMessage(string id, string uid, string status)
        {
            object data = new { id, uid, status };
            // The event is wrapped as method onStatusChanged, type event, with an anonymous object
            // holding the id, uid and status as its result.
            return JObject.FromObject(new GearMessage(_method: "onStatusChanged", _type: "event", _result: data)).ToString();
        }
    }
}
