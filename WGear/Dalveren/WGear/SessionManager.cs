/*
 * Keeps a registry of sessions keyed by string id, and routes messages between connected clients
 * and per-user static sessions. Each Windows user session gets one SessionInfoFactory that builds
 * its SessionInfo objects. Messages enter through Command. They are handled in one of three
 * places: by the console, by local base commands and the status monitor, or by the target
 * SessionInfo. Replies go back through the ProcMessage event. mConnectedList records live
 * connection ids, and non-static sessions are kept only when their id is already in it. Adding or
 * removing a session notifies the static sessions of that user session with AddTarget or
 * RemoveTarget.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Dalveren.Common;
using Newtonsoft.Json.Linq;
using Dalveren.Config;

namespace Dalveren.WGear
{
    internal class SessionManager : IDisposable
    {
        /// <summary>
        /// Signature of the outbound channel: the factory callback, session exit, base-command
        /// results and error replies all leave this class through ProcMessage.
        /// </summary>
        internal delegate void ProcMessageHandler(PipeMessage pipeMsg);
        internal event ProcMessageHandler? ProcMessage;
        /// <summary>
        /// Live sessions keyed by session id; static ids are stored after formatting with the user
        /// session id.
        /// </summary>
        private ConcurrentDictionary<string, SessionInfo>? mSessionInfoList;
        /// <summary>
        /// One factory per Windows user session id; created lazily where needed and disposed when
        /// removed.
        /// </summary>
        private ConcurrentDictionary<int, SessionInfoFactory>? mSessionInfoFactoryList;

        internal SessionStatusMonitor SessionStatusMonitor;

        /// <summary>
        /// Used as a set of connection ids; every value stored is null, and only key membership is
        /// checked.
        /// </summary>
        private ConcurrentDictionary<string, Object?> mConnectedList;

        internal SessionManager()
        {
            // All collections are created before Initialize, because Initialize reaches
            // AddSessionInfo, which reads the factory and connected lists.
            this.mSessionInfoList = new ConcurrentDictionary<string, SessionInfo>();

            this.SessionStatusMonitor = new SessionStatusMonitor();

            this.mSessionInfoFactoryList = new ConcurrentDictionary<int, SessionInfoFactory>();

            this.mConnectedList = new ConcurrentDictionary<string, object?>();

            Initialize();
        }

        private void Initialize()
        {

            // Outside the service, only the current process's Windows session is served, so
            // exactly one factory is created and the static sessions are registered for it.
            if (Config.ProcessType != ProcessType.Service)
            {
                int sessionId = Process.GetCurrentProcess().SessionId;
                AddSessionInfoFactory(sessionId);


                // Each static id is a format string filled with the user session id; an id such as
                // "hub{0}" in session 2 would become "hub2". isStatic is true, so these sessions
                // are kept without being in mConnectedList.
                foreach (var id in Config.ExternModules.StaticIds)
                {
                    ConfigData config = new ConfigData(Config.ExternModules.GetPlatformTypeByStaticId(id));
                    AddSessionInfo(string.Format(id, sessionId), sessionId, null, config, true);
                }
            }
            else
            {
                // In the service, every Windows session is enumerated through the WTS API, and
                // static sessions are set up only for sessions in the Active state.
                IntPtr ppSessionInfo = IntPtr.Zero;
                int sessionCount = 0;
                uint count = 0;

                //serviceproces에서만 사용됨
                if (CWin32.WTSEnumerateSessions(IntPtr.Zero, 0, 1, ref ppSessionInfo, ref count))
                {
                    for (sessionCount = 0; sessionCount < count; sessionCount++)
                    {
                        // The API returns a contiguous array of structures; element i is read at
                        // the base pointer plus i times the marshalled structure size.
                        CWin32.WTS_SESSION_INFO info = (CWin32.WTS_SESSION_INFO)Marshal.PtrToStructure(
                            ppSessionInfo + sessionCount * Marshal.SizeOf(typeof(CWin32.WTS_SESSION_INFO)),
                            typeof(CWin32.WTS_SESSION_INFO));

                        // info.State : {0 : Active, 1 : Connected, ... 7 : Idle}
                        if (info.State == CWin32.WTS_CONNECTSTATE_CLASS.WTSActive)
                        {
                            AddStaticSessionInfo(info.SessionID);
                            // Pauses half a second after each active session is registered, before
                            // looking at the next one.
                            Thread.Sleep(500);
                        }
                    }
                }

            }
        }
            
        internal void AddSessionId(string id)
        {
            // The count logged is the count before this id is added.
            Console.WriteLine("Add Connection {0} {1}", id, mConnectedList.Count);
            // TryAdd ignores a duplicate id, so adding the same connection twice leaves one entry.
            mConnectedList.TryAdd(id, null);
        }

        internal void RemoveSessionId(string id)
        {
            Console.WriteLine("Remove Connection {0} {1}", id, mConnectedList.Count);
            
            Object? removedValue = null;
            // Removing an id that is not present does nothing.
            mConnectedList.TryRemove(id, out removedValue);
        }

        internal void AddStaticSessionInfo(int userSessionId)
        {
            Console.WriteLine("AddStaticSessionInfo : [userSessionId -> {0}]", userSessionId);
            foreach (var id in Config.ExternModules.StaticIds)
            {
                Console.WriteLine("for each static iD : [userSessionId -> {0} / id -> {1}]", userSessionId, id);
                // Unlike the non-service path in Initialize, the ConfigData here is also given the
                // user session id.
                ConfigData config = new ConfigData(Config.ExternModules.GetPlatformTypeByStaticId(id), userSessionId);
                AddSessionInfo(string.Format(id, userSessionId), userSessionId, null, config, true);
            }
        }

        internal void AddSessionInfoFactory(int userSessionId)
        {
            if (this.mSessionInfoFactoryList == null)
                this.mSessionInfoFactoryList = new ConcurrentDictionary<int, SessionInfoFactory>();

            // Creates the factory only when none exists for this user session; it is given
            // OnPipeMessageReceived as its message callback and the configured
            // PrecreatedSessionInfo setting.
            if (!this.mSessionInfoFactoryList.ContainsKey(userSessionId))
                this.mSessionInfoFactoryList.TryAdd(userSessionId, new SessionInfoFactory(userSessionId, OnPipeMessageReceived, Config.PrecreatedSessionInfo));
        }

        internal void RemoveStaticSessionInfo(int userSessionId)
        {
            foreach (var id in Config.ExternModules.StaticIds)
            {
                // Builds the same formatted ids that AddStaticSessionInfo registered, so each
                // static session of that user session is removed through the normal removal path.
                RemoveSessionInfo(string.Format(id, userSessionId), userSessionId);
            }
        }

        internal void RemoveSessionInfoFactory(int userSessionId)
        {
            if (this.mSessionInfoFactoryList != null)
            {
                SessionInfoFactory? value = null;
                //SessionInfoFactory 정보삭제
                if (this.mSessionInfoFactoryList.TryRemove(userSessionId, out value))
                    value?.Dispose();
            }
        }

        private SessionInfoFactory GetSessionInfoFactory(int userSessionId)
        {
            if (this.mSessionInfoFactoryList == null)
                this.mSessionInfoFactoryList = new ConcurrentDictionary<int, SessionInfoFactory>();

            // Creates the factory on demand, so callers in service mode never receive a missing
            // entry.
            if (!this.mSessionInfoFactoryList.ContainsKey(userSessionId))/*세션정보가 없으면 생성*/
                AddSessionInfoFactory(userSessionId);

            return this.mSessionInfoFactoryList[userSessionId];
        }

        // 세션 정보 등록
        internal void AddSessionInfo(String id, int userSessionId, String? msg, ConfigData? config, bool isStatic) //새로 정보가 들어오면 추가
        {
            // Does nothing when the id is already registered, so a repeated add keeps the first
            // SessionInfo.
            Console.WriteLine("AddSessionInfo : [id -> {0}/ userSessionId -> {1}]", id, userSessionId);
            if (this.mSessionInfoList == null)
                this.mSessionInfoList = new ConcurrentDictionary<string, SessionInfo>();

            if (!this.mSessionInfoList.ContainsKey(id))
            {
                SessionInfoFactory? sessionInfoFactory = null;

                // In service mode the factory comes from the user session id; otherwise the single
                // factory created in Initialize is used, so it must already exist.
                if (Config.ProcessType == ProcessType.Service)
                {
                    sessionInfoFactory = GetSessionInfoFactory(userSessionId);
                }
                else
                {
                    sessionInfoFactory = this.mSessionInfoFactoryList.First().Value;
                }

                SessionInfo? sessionInfo = null;
                // When a raw message is given, the config parameter is ignored; a config is read
                // from args[0] only when the message method is AddSessionInfo, and every other
                // message or an empty args array yields a null config.
                if (!string.IsNullOrEmpty(msg))
                {
                    GearMessage gearMsg = GearMessage.Convert(msg);
                    object[]? args = gearMsg.args;
                    if (gearMsg.method == "AddSessionInfo")
                    {
                        if (args != null && args.Length >= 1)
                        {
                            JObject jo = JObject.FromObject(args[0]);
                            sessionInfo = sessionInfoFactory.GetSessionInfo(id, jo.ToObject<ConfigData>());
                        }
                        else
                        {
                            sessionInfo = sessionInfoFactory.GetSessionInfo(id, null);
                        }
                    }
                    else
                    {
                        sessionInfo = sessionInfoFactory.GetSessionInfo(id, null);
                    }
                }
                else
                {
                    sessionInfo = sessionInfoFactory.GetSessionInfo(id, config);
                }

                // Subscribed before the keep-or-discard decision, and unsubscribed again in the
                // discard branch before disposal.
                sessionInfo.Exited += OnSessionExited;

                // Static sessions are always kept; any other session is kept only if its id was
                // first recorded through AddSessionId. Otherwise the new SessionInfo is disposed
                // at once.
                if (isStatic || this.mConnectedList.ContainsKey(id))
                    this.mSessionInfoList.TryAdd(id, sessionInfo);
                else
                {
                    Console.Error.WriteLine("Message handler has gone away. : {0}", id);
                    sessionInfo.Exited -= OnSessionExited;
                    sessionInfo.Dispose();
                }
                
                //static sessions are sent a status message
                if(userSessionId > 0 && !Config.ExternModules.GetStaticIds(userSessionId).Contains(id))
                {
                    PipeMessage addSessionMsg = new PipeMessage(id, MsgType.AddSession.ToString(), null, null);
                    foreach (String key in Config.ExternModules.GetStaticIds(userSessionId))
                    {
                        this.mSessionInfoList[key].Send(addSessionMsg);
                    }
                }
            }
        }

        // 세션 정보 삭제
        internal void RemoveSessionInfo(String id, int userSessionId)
        {
            // Unknown ids are ignored; the static sessions are told RemoveTarget before the entry
            // is removed.
            Console.WriteLine("RemoveSessionInfo : [id -> {0} / userSessionId -> {1}]", id, userSessionId);
            if (this.mSessionInfoList != null && this.mSessionInfoList.ContainsKey(id))
            {
                UpdateSessionInfo(id, userSessionId, false); //targets를 클라이언트에 전송


                SessionInfo? removedSessionInfo = null;
                //Dictionary에서 object 삭제
                if (this.mSessionInfoList.TryRemove(id, out removedSessionInfo))
                {
                    // The UID is read before Dispose because it is still needed for the status
                    // change reported afterwards.
                    string uid = removedSessionInfo.UID;
                    removedSessionInfo.Dispose();



                    Console.WriteLine("TryRemove Success : [id -> {0} / userSessionId -> {1} / ProcessType -> {2}] ", id, userSessionId, Config.ProcessType);
                    // Termination notices and the SESSION_CLOSE status are produced only outside
                    // service mode.
                    if (Config.ProcessType != ProcessType.Service)
                    {
                        // Removing a static session itself sends no termination notice to the
                        // others.
                        if (!Config.ExternModules.StaticIds.Contains(id))
                        {
                            PipeMessage terminatedMsg = new PipeMessage(id, MsgType.SessionTeminated.ToString(), null, null);
                            foreach (string key in Config.ExternModules.StaticIds)
                            {
                                try
                                {
                                    SessionInfo? staticInfo = null;
                                    // Static sessions already removed are skipped through
                                    // TryGetValue, so a static session that ended earlier does not
                                    // raise a missing-key error.
                                    if (this.mSessionInfoList.TryGetValue(string.Format(key, userSessionId), out staticInfo))   // 이미 종료된 static 세션은 건너뜀
                                        staticInfo.Send(terminatedMsg);
                                }
                                catch(Exception ex)
                                {
                                    Console.Error.WriteLine("Exception in removing session [id -> {0} / userSessionId -> {1}]", key, userSessionId);
                                    Console.Error.WriteLine(ex.Message);
                                    Console.Error.WriteLine(ex.StackTrace);
                                    // The exception is rethrown after logging. The remaining
                                    // static sessions are then not notified, and
                                    // SessionStatusMonitor is not told about the close.
                                    throw;
                                }
                            }
                        }

                        this.SessionStatusMonitor.OnStatusChanged(id, uid, SessionStatusMonitor.SESSION_CLOSE);
                    }

                }
            }
        }

        internal void Command(PipeMessage pipeMsg, String id, int userEndPort, WGearWebsocketServer server)
        {
            // Messages whose sender id is not registered are dropped with only a log line.
            if (this.mSessionInfoList != null && this.mSessionInfoList.ContainsKey(pipeMsg.Id))
            {
                GearMessage gearMsg = GearMessage.Convert(pipeMsg.Data);

                switch (gearMsg.type)
                {
                    // Console messages go to GearConsole and are not forwarded to any session.
                    case "Console":
                        GearConsole.ConsoleCommand(pipeMsg.Id, gearMsg.method, gearMsg.args);
                        break;

                    case "BaseCommand":

                        // BaseCommand requires args[0] to hold the client's ConfigData; when it
                        // has no uid, the pipe message id is used as the uid.
                        ConfigData config = JObject.FromObject(gearMsg.args[0]).ToObject<ConfigData>();
                        if (string.IsNullOrEmpty(config.uid))
                        {
                            config.uid = pipeMsg.Id;
                        }

                        try
                        {
                            // Finds the process that owns the client's end port and records its
                            // name in the config; any failure here is swallowed, and the config
                            // keeps its earlier process value.
                            Process procItem = Util.GetProcessByPort(userEndPort);
                            if (procItem != null)
                            {
                                Console.WriteLine($"legacy browser {procItem.ProcessName} ({procItem.Id})");
                                config.process = procItem.ProcessName;
                            }
                        }
                        catch
                        {
                            //no throw
                        }

                        // The config is stored before the message is forwarded; then the static
                        // sessions are told AddTarget for this id.
                        this.mSessionInfoList[pipeMsg.Id].SetConfigData(config);
                        this.mSessionInfoList[pipeMsg.Id].Send(pipeMsg);
                        UpdateSessionInfo(pipeMsg.Id, pipeMsg.UserSessionId, true);
                        break;

                    default:
                        // A message with no module is answered with a generic "service error"
                        // instead of being routed.
                        if (!string.IsNullOrEmpty(gearMsg.module))

                        {
                            // Access is granted when no whitelist is configured, when it is
                            // disabled, when the server allows the connection id, or when
                            // CheckAllowedProcess matches; the last two checks use the id
                            // parameter, not pipeMsg.Id.
                            if (Config.WhiteDomain == null || Config.WhiteDomain?.Enabled == false || server.CheckAllowedSession(id) || CheckAllowedProcess(id))
                            {
                                // Base-module requests are answered locally, and the rewritten
                                // message returns to the caller through ProcMessage instead of
                                // going to any session.
                                if (TryBaseCommand(ref gearMsg, ref pipeMsg)) { this.ProcMessage?.Invoke(pipeMsg); break; }

                                string? staticId = null;

                                // A sender on a local IP address whose module maps to a static id
                                // is routed to that user session's static session; all other
                                // messages go to the sender's own session.
                                if (this.mSessionInfoList[pipeMsg.Id].IsLocalIPAddress && Config.ExternModules.TryGetStaticId(gearMsg.module, out staticId))
                                {
                                    staticId = string.Format(staticId, pipeMsg.UserSessionId);
                                    this.mSessionInfoList[staticId].Send(pipeMsg);
                                }
                                else
                                {
                                    this.mSessionInfoList[pipeMsg.Id].Send(pipeMsg);
                                }
                            }
                            else
                            {
                                Console.WriteLine("ReportError [unallowed domain]");
                                // The denial reply reuses the incoming message, with an error
                                // built from module and method and the arguments cleared, so it
                                // goes back to the same pipe id.
                                gearMsg.error = string.Format(WGearResource.ERROR_BASE_COMMAND_01, gearMsg.module, gearMsg.method);
                                gearMsg.args = null;

                                JObject jo = JObject.FromObject(gearMsg);
                                pipeMsg.Data = jo.ToString();
                                this.ProcMessage?.Invoke(pipeMsg);
                            }
                        }
                        else
                        {
                            Console.Error.WriteLine("ReportError");
                            gearMsg.error = "service error";
                            gearMsg.args = null;

                            JObject jo = JObject.FromObject(gearMsg);
                            pipeMsg.Data = jo.ToString();
                            this.ProcMessage?.Invoke(pipeMsg);
                        }
                        break;
                }
            }
            else
            {
                Console.Error.WriteLine("Message handler has gone away. : {0}", pipeMsg.Id);
            }
        }

        internal void UpdateSessionInfo(string id, int userSessionId, bool add)
        {
            Console.WriteLine("UpdateSessionInfo : [id -> {0} / userSessionId -> {1} / add -> {2}]", id, userSessionId, add);
            // notify started|stopped session info
            string method = string.Empty;
            // add selects AddTarget and otherwise RemoveTarget; the affected session id is the
            // only argument.
            if (add)
                method = "AddTarget";
            else
                method = "RemoveTarget";

            foreach (String staticId in Config.ExternModules.GetStaticIds(userSessionId))
            {
                // One notice is built for every static module under every static id of the user
                // session, addressed to that module by name.
                foreach (ExternModule staticModule in Config.ExternModules.GetStaticModules(staticId, userSessionId).Values)
                {
                    GearMessage msg = new GearMessage("HubPageCtrl", staticModule.Name, method, new object[] {id }, null, null, null);
                    PipeMessage pipeMsg = new PipeMessage(id, MsgType.FromCSharp.ToString(), JObject.FromObject(msg).ToString(), null);
                    
                    pipeMsg.UserSessionId = userSessionId;
                    // needToReturn is cleared on these notices.
                    pipeMsg.needToReturn = false;
                    Console.WriteLine("Send session status info {0} >>>> [{1}] ", string.Format(staticId, userSessionId), pipeMsg.Data.Replace(Environment.NewLine, ""));
                
                    SessionInfo targetInfo = null;
                    // A missing static session is only logged, so notices still reach the static
                    // sessions that do exist.
                    if(this.mSessionInfoList.TryGetValue(string.Format(staticId, userSessionId), out targetInfo))
                    {
                        targetInfo.Send(pipeMsg);
                    }
                    else
                    {
                        Console.Error.WriteLine("Session [{0}/{1}] not found in sessionInfoList", staticId, userSessionId);
                    }
                }
            }
        }

        internal void Send(PipeMessage pipeMsg)
        {
            SessionInfo? sessionInfo = null;
            // Messages for unknown ids, or sent after disposal, are silently dropped.
            if (this.mSessionInfoList != null && this.mSessionInfoList.TryGetValue(pipeMsg.Id, out sessionInfo))
                sessionInfo.Send(pipeMsg);
        }

        private bool TryBaseCommand(ref GearMessage gearMsg, ref PipeMessage pipeMsg)
        {
            bool ret = false;

            // Only the wGearBaseCommandModule module is handled here. Its result is stored in
            // gearMsg.result and serialized back into pipeMsg.Data, so the caller's message
            // becomes the reply.
            if (gearMsg.module == "wGearBaseCommandModule")
            {
                gearMsg.result = BaseCommand(pipeMsg.Id, gearMsg);

                JObject jo = JObject.FromObject(gearMsg);
                pipeMsg.Data = jo.ToString();
                ret = true;
            }

            return ret;
        }

        private void OnPipeMessageReceived(PipeMessage pipeMsg)
        {
            // Factory traffic goes out only when the message asks for a return; all other messages
            // stop here.
            if (pipeMsg.needToReturn)
                this.ProcMessage?.Invoke(pipeMsg);
        }

        private void OnSessionExited(PipeMessage pipeMsg)
        {
            Console.WriteLine("WGearSessionMgr.OnSessionExited - {0} - {1}", pipeMsg.UserSessionId, pipeMsg.Id);
            // The session is removed first, so listeners of ProcMessage see the exit after cleanup
            // and notifications are finished.
            RemoveSessionInfo(pipeMsg.Id, pipeMsg.UserSessionId);
            this.ProcMessage?.Invoke(pipeMsg);
        }

        private object? BaseCommand(string id, GearMessage gearMsg)
        {
            object? ret = null;

            try
            {

                // The status monitor gets first claim on the command; when it handles it, the
                // result is null.
                if (this.SessionStatusMonitor.TrySessionStatusCommand(id, gearMsg))
                {
                    return ret;
                }

                switch (gearMsg.method)
                {
                    // Cases use nameof, so the method string sent by clients must equal these
                    // private method names exactly.
                    case nameof(GetUID):
                        ret = GetUID(id, gearMsg);
                        break;
                    case nameof(SetUID):
                        SetUID(id, gearMsg);
                        break;
                    case nameof(GetConnectedList):
                        ret = GetConnectedList(id, gearMsg);
                        break;
                    case nameof(GetUIDList):
                        ret = GetUIDList(id, gearMsg);
                        break;
                    case nameof(Send):
                        ret = Send(id, gearMsg);
                        break;
                    default:
                        // Unknown methods throw here. The catch below logs the exception and
                        // replaces it with a generic Exception naming the method.
                        throw new MissingMethodException("wGearBaseCommandModule", gearMsg.method);
                }
            }
            catch(Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
                throw new Exception("occur fault on wGearBaseCommandModule.[module-command : wGearBaseCommandModule-" + gearMsg.method);
            }

            return ret;
        }

        private string GetUID(string id, GearMessage gearMsg)
        {
            SessionInfo? sessionInfo = null;

            if (this.mSessionInfoList.TryGetValue(id, out sessionInfo))
                return sessionInfo.UID;

            // An unknown id yields an empty string rather than null.
            return string.Empty;
        }

        private void SetUID(string id, GearMessage gearMsg)
        {
            if (this.mSessionInfoList.ContainsKey(id))
            {
                // args[0] must be a string. After it is stored, SESSION_OPEN is reported with the
                // new UID; unknown ids are ignored.
                this.mSessionInfoList[id].UID = (string)gearMsg.args[0];

                this.SessionStatusMonitor.OnStatusChanged(id, this.mSessionInfoList[id].UID, SessionStatusMonitor.SESSION_OPEN);
            }
        }

        private object GetConnectedList(string id, GearMessage gearMsg)
        {
            var ret = new System.Collections.Generic.Dictionary<string, object>();
            // Only sessions whose key is also a recorded connection are listed, so static sessions
            // appear only if their id was added through AddSessionId.
            foreach (var pair in this.mSessionInfoList)
            {
                if (this.mConnectedList.ContainsKey(pair.Key))
                    ret.Add(pair.Key, pair.Value.GetSessionInfo());
            }
            return ret;
        }

        private object GetUIDList(string id, GearMessage gearMsg)
        {
            var ret = new System.Collections.Generic.Dictionary<string, object>();
            object? sessionInfo = null;

            // Keys are UIDs. If two connected sessions share a UID, the one enumerated later
            // overwrites the other. For example, sessions A and B both with "u1" give one entry,
            // logged as duplicated. Sessions with an empty UID are left out.
            foreach (var pair in this.mSessionInfoList)
            {
                if (this.mConnectedList.ContainsKey(pair.Key) && !string.IsNullOrEmpty(pair.Value.UID))
                {
                    sessionInfo = pair.Value.GetSessionInfo();

                    if (ret.ContainsKey(pair.Value.UID))
                    {
                        Console.WriteLine("wGear[uid-duplicated] - before : [ uid -> " + ret[pair.Value.UID]?.ToString() + " / after : " + (sessionInfo != null ? sessionInfo.ToString() : null));
                        ret[pair.Value.UID] = sessionInfo;
                    }
                    else
                        ret.Add(pair.Value.UID, sessionInfo);
                }
            }

            return ret;
        }

        private string[] Send(string id, GearMessage gearMsg)
        {
            string? message = (string?)gearMsg.args[0];
            // args[1] must be a JSON array of target UIDs, and args[2] is placed into the
            // RecvMessage GearMessage sent to each match.
            var targets = new System.Collections.Generic.List<string>(((JArray)gearMsg.args[1]).ToObject<string[]>());
            object? retValue = gearMsg.args[2];
            var retIdList = new System.Collections.Generic.List<string>();

            var jo = JObject.FromObject(
                new GearMessage("HubPageCtrl", "pageApi", "RecvMessage", null, null, retValue, null)
                );

            var msg = new PipeMessage(null, MsgType.FromCSharp.ToString(), jo.ToString(), null);
            
            // One PipeMessage instance is reused; its Id is rewritten to each matching session key
            // before ProcMessage is raised.
            foreach (var session in this.mSessionInfoList)
            {
                if (targets.Contains(session.Value.UID))
                {
                    msg.Id = session.Key;
                    this.ProcMessage?.Invoke(msg);
                    // Returns matched UIDs in enumeration order; a UID shared by two sessions
                    // appears twice.
                    retIdList.Add(session.Value.UID);
                }
            }

            return retIdList.ToArray();
        }

        internal bool CheckAllowedProcess(string id)
        {
            try
            {
                if (this.mSessionInfoList.ContainsKey(id))
                {
                    if (Config.WhiteDomain?.Process != null)
                    {
                        foreach (string exeName in Config.WhiteDomain.Process)
                        {
                            Console.WriteLine("컨피그에 지정된 process [" + exeName + "]");
                            // Names compare without regard to case, and the configured name also
                            // matches without its extension; a configured "app.exe" matches a
                            // process named "app" or "APP.exe".
                            string exeNameWithoutExtension = System.IO.Path.GetFileNameWithoutExtension(exeName.ToLower());
                            if (this.mSessionInfoList[id].ProcessName.ToLower().Equals(exeName.ToLower()) || this.mSessionInfoList[id].ProcessName.ToLower().Equals(exeNameWithoutExtension.ToLower()))
                            {
                                return true;
                            }
                        }
                    }

                }
            }
            catch(Exception ex)
            {
                // Any exception, such as a session with a null ProcessName, is logged and treated
                // as not allowed.
                Console.Error.WriteLine($"CheckAllowedProcess error - {id} - {ex.Message}");
                Console.Error.WriteLine(ex.StackTrace);
            }
            return false;
        }

        #region IDisposable Support

        /// <summary>
        /// Set once disposal has run, so repeated Dispose calls do nothing.
        /// </summary>
        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (this.mSessionInfoList != null)
                {
                    SessionInfo? removedSessionInfo = null;

                    // Drains the session registry one entry at a time, disposing each removed
                    // SessionInfo, until it is empty.
                    while (!this.mSessionInfoList.IsEmpty)
                    {
                        KeyValuePair<string, SessionInfo> pair = this.mSessionInfoList.Last();
                        this.mSessionInfoList.TryRemove(pair.Key, out removedSessionInfo);
                        removedSessionInfo.Dispose();
                    }

                    this.mSessionInfoList = null;
                }

                // Factories are disposed only after all sessions built from them have been
                // disposed.
                if (this.mSessionInfoFactoryList != null)
                {
                    foreach (SessionInfoFactory factory in this.mSessionInfoFactoryList.Values)
                        factory.Dispose();

                    this.mSessionInfoFactoryList.Clear();
                    // With the dictionaries set to null, the lazy creation in AddSessionInfo and
                    // the factory helpers would build fresh ones if they were called again.
                    this.mSessionInfoFactoryList = null;
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion
    }
}
