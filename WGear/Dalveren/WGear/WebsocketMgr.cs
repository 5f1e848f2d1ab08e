/*
 * Connects a WebSocket server to a SessionManager in both directions. Start registers the server
 * callbacks, which record connections, log traffic and pass incoming text to
 * SessionManager.Command as send-type PipeMessages. Binary frames go straight to
 * SessionManager.Send as raw data. Messages the manager raises through ProcMessage are turned back
 * into server sends or closes according to their type, and status changes are pushed to each
 * listed connection. Stop halts the server and disposes the manager.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using static Dalveren.WGear.StringTable;

namespace Dalveren.WGear
{
    class WebsocketMgr
    {
        WGearWebsocketServer mServer;
        SessionManager mSessionMgr;
        Form mParent;


        internal WebsocketMgr (Object parent)
        {
            // Becomes null when parent is not a Form.
            mParent = parent as Form;
            mServer = new WGearWebsocketServer ();
            mSessionMgr = new SessionManager ();
            // Both subscriptions exist before Start, so replies and status changes raised once the
            // server runs already have a handler.
            mSessionMgr.ProcMessage += OnProcSessionMgrMessage;
            mSessionMgr.SessionStatusMonitor.StatusChanged += OnSessionStatusChanged;
        }

        /// <summary>
        /// Returns false and logs an error if the server instance is missing or its start fails.
        /// </summary>
        internal bool Start ()
        {
            if (mServer == null) {
                Console.Error.WriteLine (E["ERR_CREATE_SERVER_INSTANCE_FAILED"]);
                return false;
            }

            if (mServer.Start (OnOpen, OnStringMessage, OnBinaryMessage, OnError, OnClose)) {
                return true;
            }

            Console.Error.WriteLine (E["ERR_SERVER_START_FAILED"]);
            return false;
        }

        internal void Stop ()
        {
            if (mServer != null) {
                mServer.Stop ();
            }

            if (mSessionMgr != null) {
                mSessionMgr.Dispose ();
            }
        }

        internal void AddSessionInfoFactory (int userSessionId)
        {
            if (mSessionMgr != null) {
                // Static session info is added before the factory, and removal below follows the
                // same order.
                mSessionMgr.AddStaticSessionInfo (userSessionId);
                mSessionMgr.AddSessionInfoFactory (userSessionId);
            }
        }

        internal void RemoveSessionInfoFactory (int userSessionId)
        {
            if (mSessionMgr != null) {
                mSessionMgr.RemoveStaticSessionInfo (userSessionId);
                mSessionMgr.RemoveSessionInfoFactory (userSessionId);
            }
        }

        void OnSessionStatusChanged (string[] ids, string statusMsg) {
            // The same status text is sent to every listed connection.
            foreach (var id in ids) {
                mServer.Send (id, statusMsg);
            }
        }


        // Websocket EventHandler
        void OnOpen (string id, int userEndPort, int userSessionId, string processName)
        {
            Console.WriteLine (E["MSG_WEBSOCKET_OPEN"], id, userSessionId, processName, userEndPort);
            // The process lookup only adds a log line. Any failure is swallowed, so the connection
            // still gets registered.
            try {
                Process proc = Util.GetProcessByPort (userEndPort);
                if (proc != null) {
                    Console.WriteLine (string.Format (E["MSG_OPEN_PROCESS_INFO"], proc.ProcessName, proc.Id));
                }
            } catch { }

            // The null-conditional calls skip registration when there is no manager.
            mSessionMgr?.AddSessionId (id);
            mSessionMgr?.AddStaticSessionInfo (userSessionId);
        }

        void OnStringMessage (string id, int userEndPort, int userSessionId, string msg) {
            Console.WriteLine (E["MSG_WEBSOCKET_RECEIVE_MESSAGE"], id, userSessionId, msg.Replace(Environment.NewLine, string.Empty));

            if (mSessionMgr != null) {
                // Session info is updated from the raw text before the command is issued. The
                // PipeMessage carries the connection id, the text and the user session id, and
                // Command also receives the port and the server.
                mSessionMgr.AddSessionInfo (id, userSessionId, msg, null, false);

                var pipeMsg = new Common.PipeMessage (id, Common.MsgType.send.ToString (), msg, null) {
                    UserSessionId = userSessionId
                };
                mSessionMgr.Command (pipeMsg, id, userEndPort, mServer);
            }
        }

        void OnBinaryMessage (string id, int userEndPort, int userSessionId, byte[] msg) {
            // msg?.Length logs an empty value instead of throwing when the frame is null.
            Console.WriteLine (E["MSG_WEBSOCKET_RECEIVE_MESSAGE"], id, userSessionId, msg?.Length);

            if (mSessionMgr != null) {
                // Binary frames record session info without text and bypass Command. They are
                // wrapped as raw, non-text send_binary messages and forwarded with Send.
                mSessionMgr.AddSessionInfo (id, userSessionId, null, null, false);

                var pipeMsg = new Common.PipeMessage (null, null, null, null) {
                    Id = id,
                    Type = Common.MsgType.send_binary.ToString (),
                    IsText = false,
                    IsRaw = true,
                    RawData = msg
                };
                mSessionMgr.Send (pipeMsg);
            }
        }

        void OnError (string id, int userSessionId, string msg) {
            Console.Error.WriteLine (E["MSG_WEBSOCKET_ERROR_MESSAGE"], id, userSessionId, msg.Replace (Environment.NewLine, string.Empty));
        }

        void OnClose (string id, int userSessionId, string reason) {
            Console.WriteLine (E["MSG_WEBSOCKET_CLOSE"], id, userSessionId, reason.Replace (Environment.NewLine, string.Empty));

            if (mSessionMgr != null) {
                // The connection id is removed before its session info.
                mSessionMgr.RemoveSessionId (id);
                mSessionMgr.RemoveSessionInfo (id, userSessionId);
            }
        }

        void OnProcSessionMgrMessage (Common.PipeMessage pipeMsg)
        {
            if (mServer != null) {
                // Messages without an Id, or whose Type does not parse as MsgType, are dropped.
                if (!string.IsNullOrEmpty (pipeMsg.Id)) {
                    Common.MsgType type = Common.MsgType.NONE;
                    if (Enum.TryParse (pipeMsg.Type, out type)) {
                        switch (type) {
                            // producerRegistered and register need no server action. send and
                            // send_binary forward Data or RawData to the connection, and
                            // closeConnection closes it, passing Data along.
                            case Common.MsgType.producerRegistered:
                                break;

                            case Common.MsgType.send:
                                mServer.Send (pipeMsg.Id, pipeMsg.Data);
                                break;

                            case Common.MsgType.send_binary:
                                mServer.Send (pipeMsg.Id, pipeMsg.RawData);
                                break;

                            case Common.MsgType.closeConnection:
                                mServer.CloseSession (pipeMsg.Id, pipeMsg.Data);
                                break;
                            case Common.MsgType.register:
                            default:
                                break;
                        }
                    }
                }
            }
        }
    }
}
