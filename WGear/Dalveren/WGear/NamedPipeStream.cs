/*
 * Runs a two-way message channel to a peer process over a pair of one-way named pipes: an inbound
 * server pipe that the peer writes to and an outbound client pipe that this side writes to.
 * Incoming messages are read on one thread and put into per-Id queues, and a second thread takes
 * them out and raises PipeMessageReceived. Outgoing messages queued by callers are taken out and
 * written by a third thread. The threads share one stop flag and two ManualResetEvents: an enqueue
 * or a connect sets an event, and a waiting loop blocks on it until there is work or shutdown.
 * Every message is sent as an Int32 length followed by that many BinaryFormatter bytes.
 */
using Dalveren.Common;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.AccessControl;
using System.Threading;
using WGearMain;

//2023.06.07 프로세스 통신 P2P 방식으로 재작성(Server, Client 나누기)
// 참고 url : https://stackoverflow.com/questions/59007081/unexpected-bad-named-pipe-exception

namespace Dalveren.WGear
{
    /// <summary>
    /// Owns the pipes, both queue maps and the three worker threads; call RunThreads after
    /// construction, and Dispose to stop the loops and release the inbound pipe.
    /// </summary>
    internal class NamedPipeStream: IDisposable
    {

        /// <summary>
        /// The Console.WriteLine trace calls run only when this is true; errors go to Console.Error
        /// whatever its value.
        /// </summary>
        private bool Logging = false;

        
        internal const int PipeTimeout = 120000; // 2분, 프로세스 Connect 타임아웃 (HTTP 요청의 응답 대기에도 사용)
        /// <summary>
        /// With one allowed instance, a second server stream created with the same name while this
        /// one exists fails with an IOException, so only one peer can be connected at a time.
        /// </summary>
        private const int MaxNumberOfServerInstances = 1;

        /// <summary>
        /// Stop flag shared by all three loops; any thread that sees a broken pipe or a fatal error
        /// sets it, which also ends the other loops the next time they check it.
        /// </summary>
        private bool bStop = false;

        private Thread mProcessingThread = null;
        private Thread mPipeServerThread = null;
        private Thread mPipeClientThread = null;

        private string SessionId = string.Empty;

        /// <summary>
        /// Maps a message Id to a FIFO queue of messages with that Id, so a STOP for one Id can
        /// discard only that Id's pending messages; the server map holds received messages and the
        /// client map holds messages waiting to be sent.
        /// </summary>
        private ConcurrentDictionary<string, ConcurrentQueue<PipeMessage>> mServerQueueList = null;
        private ConcurrentDictionary<string, ConcurrentQueue<PipeMessage>> mClientQueueList = null;

        //서버 쪽 파이프
        private NamedPipeServerStream mPipeServer;
        //클라이언트 쪽 파이프
        private NamedPipeClientStream mPipeClient;

        private string mClientName = string.Empty;
        private string mServerName = string.Empty;
        private string mBaseName = string.Empty;
        /// <summary>
        /// Both events are manual-reset, so each waiting loop calls Reset itself after WaitOne
        /// returns.
        /// </summary>
        private ManualResetEvent mServerResetEvent;
        private ManualResetEvent mClientResetEvent;

        /// <summary>
        /// Process id of the peer; the client thread kills that process when the outbound pipe
        /// fails or closes in manager modes, and zero or a negative value turns that off.
        /// </summary>
        internal int ClientPId;

        //Message Receive Event Definition
        internal event PipeMessage.PipeMessageReceivedEventHandler PipeMessageReceived;

        /// <summary>
        /// Only stores settings and creates the queue maps and events; no pipe is opened and no
        /// thread starts until RunThreads.
        /// </summary>
        internal NamedPipeStream(string id, string baseName, string ClientName, string ServerName, int clientPId)
        {
            SessionId = id;
            ClientPId = clientPId;
            mBaseName = baseName;
            // Both pipe names get the same prefix from StringDecryptor.D, so the peer has to use
            // the same prefix when it opens its side.
            mClientName = StringDecryptor.D("aiaz") + ClientName;
            mServerName = StringDecryptor.D("aiaz") + ServerName;

            mServerQueueList = new ConcurrentDictionary<string, ConcurrentQueue<PipeMessage>>();
            mClientQueueList = new ConcurrentDictionary<string, ConcurrentQueue<PipeMessage>>();

            mServerResetEvent = new ManualResetEvent(false);
            mClientResetEvent = new ManualResetEvent(false);
        }

        /// <summary>
        /// Starts the dispatch loop first, then the outbound client, then the inbound server; the
        /// dispatch and client loops block on their events until the server has accepted a
        /// connection and set them.
        /// </summary>
        internal void RunThreads()
        {
            //서버가 항상 실행되어야 하므로, 서버를 하나의 스래드로 무한 루프로 돌리고..
            mProcessingThread = new Thread(DoProcessServerQueue);
            mProcessingThread.SetApartmentState(ApartmentState.STA);
            // Background threads do not keep the process alive, so the process can exit while the
            // server is still blocked in WaitForConnection or a read.
            mProcessingThread.IsBackground = true;
            mProcessingThread.Start();

            //PipeClientStream 프로세스 통신용 스래드 시작
            mPipeClientThread = new Thread(RunPipeClientStream);
            mPipeClientThread.SetApartmentState(ApartmentState.STA);
            mPipeClientThread.IsBackground = true;
            mPipeClientThread.Start(mClientName);

            mPipeServerThread = new Thread(RunPipeServerStream);
            mPipeServerThread.SetApartmentState(ApartmentState.STA);
            mPipeServerThread.IsBackground = true;
            mPipeServerThread.Start(mServerName);
        }

        /// <summary>
        /// In the code shown, SessionId is only written into trace and error lines, so changing it
        /// does not affect routing.
        /// </summary>
        internal void SetSessionId(string id)
        {
            SessionId = id;
        }

        /// <summary>
        /// Dispatch loop for received messages: it raises PipeMessageReceived on this thread, so a
        /// slow handler holds back every later message, and an exception from a handler is logged
        /// and the loop goes on.
        /// </summary>
        private void DoProcessServerQueue()
        {
            if (Logging) Console.WriteLine(string.Format(StringDecryptor.D("aYaeO_VPLBaa"), ArgsInfo.ExecMode, mBaseName));
            while (bStop == false)
            {
                try
                {
                    // An empty map and a map whose queues are all empty both lead to a wait,
                    // because a queue whose messages were all taken out stays in the map.
                    if (mServerQueueList.IsEmpty == false)
                    {
                        bool bEmpty = true;
                        foreach (var queue in mServerQueueList.Values)
                        {
                            if (queue.IsEmpty == false)
                            {
                                bEmpty = false;
                                break;
                            }
                        }

                        if (bEmpty == false)
                        {
                            // Each pass takes at most one message from each Id's queue, so Ids
                            // take turns; for example, with Id A holding 3 messages and Id B
                            // holding 1, the first pass raises A1 and B1 and the next two raise A2
                            // and A3.
                            foreach (ConcurrentQueue<PipeMessage> queue in mServerQueueList.Values)
                            {
                                if (queue.IsEmpty == true) continue;

                                PipeMessage pipeMsg = null;
                                if (queue.TryDequeue(out pipeMsg) == true)
                                {
                                    if (Logging) Console.WriteLine(string.Format(StringDecryptor.D("aNaa"), ArgsInfo.ExecMode, mBaseName, JObject.FromObject(pipeMsg).ToString(Newtonsoft.Json.Formatting.None)));
                                    PipeMessageReceived?.Invoke(pipeMsg);
                                }
                            }
                        }
                        else
                        {
                            if (Logging) Console.WriteLine(string.Format(StringDecryptor.D("aYaeO_QBWBEHaa"), ArgsInfo.ExecMode, mBaseName));
                            // The server thread sets this event after connecting, after each
                            // enqueue and when it ends, and Dispose sets it too, so the loop wakes
                            // and checks bStop again.
                            mServerResetEvent.WaitOne();
                            mServerResetEvent.Reset();
                            if (Logging) Console.WriteLine(string.Format(StringDecryptor.D("aYaeO_VaEaMBUGaa"), ArgsInfo.ExecMode, mBaseName));

                        }
                    }
                    else
                    {
                        if (Logging) Console.WriteLine(string.Format(StringDecryptor.D("aYaeO_bJQaaa"), ArgsInfo.ExecMode, mBaseName));
                        mServerResetEvent.WaitOne();
                        mServerResetEvent.Reset();
                        if (Logging) Console.WriteLine(string.Format(StringDecryptor.D("aYaeO_cQaaVNaa"), ArgsInfo.ExecMode, mBaseName));

                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                    Console.Error.WriteLine(ex.StackTrace);
                }
            }
            if (Logging) Console.WriteLine(string.Format(StringDecryptor.D("aYaeO_OaQaMBLBWQCaa"), ArgsInfo.ExecMode, mBaseName));
        }

        /// <summary>
        /// Accepts a single peer connection on the inbound pipe, reads length-prefixed messages
        /// until the pipe breaks or bStop is set, and then closes the pipe and empties the
        /// received-message queues.
        /// </summary>
        private void RunPipeServerStream(object o)
        {
            string pipeName = o as string;
            // 서버는 파이프로... 클라이언트 연결을 기다린다..

            BinaryFormatter bf = new BinaryFormatter();
            // The binder limits deserialization to types from the assembly that defines
            // PipeMessage; a payload that names any other type throws and is logged as a bad
            // frame.
            bf.Binder = new PipeMessageBinder();
            MsgType msgType = MsgType.P2P_MSG;

            try
            {
                if (Logging) Console.WriteLine(string.Format(StringDecryptor.D("aYaeOaLKmaVNOBcCbDaa"), new object[] { ArgsInfo.ExecMode, mBaseName, ArgsInfo.ExecMode, SessionId, pipeName }));

                //BUGID:136503 단순 SERVICE만 등록됐을 때만 필요함(서비스 서버 상관없이 현재 WGear.exe만 프로세스 보유_nodeact 등록 파일, wgear.exe)
                if(ArgsInfo.ExecMode == ExecMode.ServiceServerMgr)
                {
                    // 파이프 서버는 파이프로... 클라이언트 연결을 기다린다.. 보안설정
                    PipeSecurity pipeSecurity = new PipeSecurity();
                    // In ServiceServerMgr mode the pipe gets an explicit access list: one identity
                    // gets read, write, attribute, create-instance and read-permission rights, and
                    // two others get full control.
                    pipeSecurity.AddAccessRule(new PipeAccessRule(StringDecryptor.D("OOaaaaaaaaOOaaaaaaab"),
                          PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes |
                          PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes |
                          PipeAccessRights.CreateNewInstance | PipeAccessRights.ReadPermissions,
                          AccessControlType.Allow));
                    pipeSecurity.AddAccessRule(new PipeAccessRule(StringDecryptor.D("OOaaaaaaaaOOaaaabaab"), PipeAccessRights.FullControl, AccessControlType.Allow));
                    pipeSecurity.AddAccessRule(new PipeAccessRule(StringDecryptor.D("Oaaab"), PipeAccessRights.FullControl, AccessControlType.Allow));
                    // This pipe uses message transmission mode, write-through and int.MaxValue
                    // buffer sizes; the framing does not depend on message mode, because each
                    // message carries its own length prefix.
                    mPipeServer = new NamedPipeServerStream(pipeName, PipeDirection.In, MaxNumberOfServerInstances, PipeTransmissionMode.Message, PipeOptions.WriteThrough,
                        int.MaxValue, int.MaxValue, pipeSecurity);
                }
                else
                {
                    // Other modes use the default security and byte mode, with only the direction
                    // and instance count set.
                    mPipeServer = new NamedPipeServerStream(pipeName, PipeDirection.In, MaxNumberOfServerInstances);
                }

                // Blocks until the peer connects; Dispose releases this wait by opening a
                // throwaway connection, and without that the thread stays here for good.
                mPipeServer.WaitForConnection();
                if (Logging) Console.WriteLine(string.Format(StringDecryptor.D("aYaeOaLKmaVNOBaLaaMBUGaaOZcCbDaa"), new object[] { ArgsInfo.ExecMode, mBaseName, ArgsInfo.ExecMode, SessionId, pipeName }));
                if (Logging) Console.WriteLine(string.Format(StringDecryptor.D("aYaeO_HGbEJKPaaa"), ArgsInfo.ExecMode, mBaseName));
                // The client thread only starts its loop after this point, because its first wait
                // holds it until the inbound side is connected.
                mClientResetEvent.Set();

                // C# 프로세스 처럼 connection.On 하는 형태로 동작
                mServerResetEvent.Set();

                using (var streamReader = new BinaryReader(mPipeServer))
                {
                    while ((bStop == false) && (mPipeServer.IsConnected == true))
                    {
                        try
                        {
                            // The 4-byte little-endian length comes first, then the payload; when
                            // the peer closes, ReadInt32 throws EndOfStreamException, which is an
                            // IOException, so the catch below sets bStop and ends the read loop.
                            var size = streamReader.ReadInt32();
                            var bytes = streamReader.ReadBytes(size);
                            using (var ms = new MemoryStream())
                            {
                                try
                                {
                                    ms.Write(bytes, 0, bytes.Length);
                                    ms.Seek(0, SeekOrigin.Begin);
                                    // If ReadBytes returned fewer than size bytes at end of
                                    // stream, deserialization fails here and the inner catch logs
                                    // the frame size and keeps reading.
                                    PipeMessage pipeMsg = (PipeMessage)bf.Deserialize(ms);

                                    // A message whose Type is not a MsgType name is dropped
                                    // without being queued or raised.
                                    if (Enum.TryParse(pipeMsg.Type, out msgType) == true)
                                    {
                                        switch (msgType)
                                        {
                                            case MsgType.STOP:

                                                // A STOP first discards every pending received and
                                                // outgoing message with its Id, and then the STOP
                                                // itself is queued below, so handlers still see it.
                                                MakeServerQueueEmpty(pipeMsg.Id);
                                                MakeClientQueueEmpty(pipeMsg.Id);

                                                break;

                                            case MsgType.OPEN:
                                                break;

                                            case MsgType.START:
                                                break;

                                            case MsgType.CLOSE:
                                                break;

                                            case MsgType.P2P_MSG:
                                                break;
                                        }

                                        if (Logging) Console.WriteLine(string.Format(StringDecryptor.D("aYaeO_cCbDaa"), ArgsInfo.ExecMode, mBaseName, JObject.FromObject(pipeMsg).ToString(Newtonsoft.Json.Formatting.None)));
                                        // Every parsed type, STOP included, reaches the dispatch
                                        // thread through the server queue.
                                        EnqueueServerQueue(pipeMsg);
                                    }
                                }
                                catch (Exception ex2)
                                {
                                    // A payload that fails to deserialize only skips that frame;
                                    // the connection stays open and the next length prefix is
                                    // read.
                                    Console.Error.WriteLine(StringDecryptor.D("aGOabaaBZJWQZGaPaMBUiMFaEaIBaCVNacIJaaaLaa"), size);
                                    Console.Error.WriteLine(ex2.Message);
                                    Console.Error.WriteLine(ex2.StackTrace);
                                }
                            }
                        }
                        catch (IOException)
                        {
                            //서버 스트림 read 하고 있었는데 연결이 끊겼을 때 한 번 오류 발생하고 EOF로 데이터 잘들어옴.
                            //이 오류는 무시해버리자... 아무튼 여기까지 들어왔을 때는 연결이 끊긴 것으로 판단하고 끊어버리자.
                            bStop = true;
                        }
                        catch (Exception ex)
                        {
                            // Any exception other than an IOException also ends the read loop,
                            // after its message and stack trace are written to the error stream.
                            Console.Error.WriteLine(pipeName + StringDecryptor.D("aYaeO_OWBWBWaaQBWQHQPaa") + ex.Message);
                            Console.Error.WriteLine(ex.StackTrace);
                            bStop = true;
                        }
                    }
                    if (Logging) Console.WriteLine(string.Format(StringDecryptor.D("aYaeOaLKmaVNOBQaKaMBLBWQCabEaOKIaBaaLaa"), new object[] { ArgsInfo.ExecMode, mBaseName, bStop, mPipeServer.IsConnected }));
                }

                // Disconnect is called only while the pipe reports a connection, and the stream is
                // then set to null so Dispose does not use it again.
                if (mPipeServer.IsConnected) mPipeServer.Disconnect();
                mPipeServer.Dispose();
                mPipeServer = null;

                if (Logging) Console.WriteLine(string.Format(StringDecryptor.D("aYaeOaIJbKaIJYbIEagcOeOfM_VPLBaa"), ArgsInfo.ExecMode, mBaseName));
                mServerResetEvent.Set();
                mClientResetEvent.Set();    // 연결이 끊겼으니 클라이언트 스래드도 깨워서 종료시킨다
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(pipeName + StringDecryptor.D("aYaeO_OWBWBWaaQBWQHQPaa") + ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
                bStop = true;
            }


            //남은 메시지는 정리(마지막 남은 메시지가 처리가 안될 수 있음..)
            foreach (var queue in mServerQueueList.Values)
            {
                // The peer is gone by now, so messages not yet raised are dropped and the map is
                // cleared; a later EnqueueServerQueue adds a fresh queue again.
                PipeMessage pipeMsg = null;
                while (queue.IsEmpty == false)
                {
                    queue.TryDequeue(out pipeMsg);
                }
            }
            mServerQueueList.Clear();

        }

        /// <summary>
        /// Connects the outbound pipe, sends queued messages in turn, and when the loop ends kills
        /// a process depending on the mode: this process in ClientSession mode, or the peer in the
        /// manager modes.
        /// </summary>
        private void RunPipeClientStream(object o)
        {
            string pipeName = o as string;

            // 클라이언트는 파이프로... 메시지전송..
            BinaryFormatter bf = new BinaryFormatter();

            try
            {
                if (Logging) Console.WriteLine(string.Format(StringDecryptor.D("aYaeOaHKMKWIaaIKPaKMaaLaaRKCVIaGVNEMKabaaab"), new object[] { ArgsInfo.ExecMode, mBaseName, ArgsInfo.ExecMode, SessionId, pipeName }));

                // Connect waits up to PipeTimeout (120000 ms) for the peer's server pipe, and a
                // timeout lands in the outer catch, which kills the peer process.
                using (mPipeClient = new NamedPipeClientStream(StringDecryptor.D("aiaz"), pipeName, PipeDirection.Out))
                {
                    //서버가 ready 될 때까지 최대 PipeTimeout 만큼 기다린다..
                    mPipeClient.Connect(PipeTimeout);
                    if (Logging) Console.WriteLine(string.Format(StringDecryptor.D("aYaeOaHKMKWIaaIKPaKMaaLaaRKCVIaGVNEMKabaaac"), new object[] { ArgsInfo.ExecMode, mBaseName, ArgsInfo.ExecMode, SessionId, pipeName }));

                    using (var streamWriter = new BinaryWriter(mPipeClient))
                    {
                        //cli와 service 파이프 통신 시 필요한 형태에 맞게... 일단 하드코딩해 놓고...
                        if (ArgsInfo.ExecMode == ExecMode.ClientSession)
                        {
                            // In ClientSession mode the first message written is a START that
                            // carries this process's id as Data, before any queued message is
                            // sent.
                            PipeMessage pipeMsg = new PipeMessage(null, null, null, null);
                            // The Id is the current tick count as text, which gives this START
                            // message its own queue key apart from other Ids.
                            pipeMsg.Id = DateTime.Now.Ticks.ToString();
                            pipeMsg.Type = MsgType.START.ToString();
                            pipeMsg.Data = Process.GetCurrentProcess().Id.ToString();
                            using (MemoryStream memoryStream = new MemoryStream())
                            {
                                bf.Serialize(memoryStream, pipeMsg);
                                byte[] byteData = memoryStream.ToArray();
                                // Same framing the server reads: for a 300-byte serialized
                                // message, the Int32 300 is written first and then the 300 bytes.
                                streamWriter.Write(byteData.Length);
                                streamWriter.Write(byteData);
                                streamWriter.Flush();
                            }
                            mPipeClient.Flush();
                        }


                        // This loop ends when bStop is set or the pipe stops reporting a
                        // connection; a wait inside it is released by EnqueueClientQueue, by the
                        // server thread or by Dispose.
                        while ((bStop == false) && (mPipeClient.IsConnected == true))
                        {
                            try
                            {
                                if (mClientQueueList.IsEmpty == false)
                                {
                                    bool bEmpty = true;
                                    foreach (var queue in mClientQueueList.Values)
                                    {
                                        if (queue.IsEmpty == false)
                                        {
                                            bEmpty = false;
                                            break;
                                        }
                                    }

                                    if (bEmpty == false)
                                    {
                                        // Like the dispatch loop, each pass sends at most one
                                        // message per Id, so one busy Id cannot keep other Ids
                                        // from being sent.
                                        foreach (ConcurrentQueue<PipeMessage> queue in mClientQueueList.Values)
                                        {
                                            if (queue.IsEmpty == true) continue;

                                            PipeMessage pipeMsg = null;
                                            if (queue.TryDequeue(out pipeMsg) == true)
                                            {
                                                if (Logging) Console.WriteLine(string.Format(StringDecryptor.D("aYaeO_cCbDaa"), ArgsInfo.ExecMode, mBaseName, JObject.FromObject(pipeMsg).ToString(Newtonsoft.Json.Formatting.None)));

                                                MsgType msgType = MsgType.P2P_MSG;
                                                if (Enum.TryParse(pipeMsg.Type, out msgType) == true)
                                                {
                                                    // The STOP has already been taken out of its queue,
                                                    // so clearing that Id's queues here removes only the
                                                    // messages behind it, and the STOP itself is still
                                                    // sent.
                                                    if (msgType == MsgType.STOP)
                                                    {
                                                        MakeServerQueueEmpty(pipeMsg.Id);
                                                        MakeClientQueueEmpty(pipeMsg.Id);
                                                    }
                                                    // A message whose Type does not parse skips this
                                                    // block and is dropped without being sent.
                                                    using (MemoryStream memoryStream = new MemoryStream())
                                                    {
                                                        bf.Serialize(memoryStream, pipeMsg);
                                                        byte[] byteData = memoryStream.ToArray();
                                                        streamWriter.Write(byteData.Length);
                                                        streamWriter.Write(byteData);
                                                        streamWriter.Flush();
                                                    }
                                                }
                                                // Flush runs after every dequeued message, whether
                                                // or not anything was written for it.
                                                mPipeClient.Flush();
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (Logging) Console.WriteLine(string.Format(StringDecryptor.D("aYaeO_QBWBEHaa"), ArgsInfo.ExecMode, mBaseName));
                                        mClientResetEvent.WaitOne();
                                        mClientResetEvent.Reset();
                                        if (Logging) Console.WriteLine(string.Format(StringDecryptor.D("aYaeO_VaEaMBUGaa"), ArgsInfo.ExecMode, mBaseName));
                                    }
                                }
                                else
                                {
                                    if (Logging) Console.WriteLine(string.Format(StringDecryptor.D("aYaeO_bJQaaa"), ArgsInfo.ExecMode, mBaseName));
                                    mClientResetEvent.WaitOne();
                                    mClientResetEvent.Reset();
                                    if (Logging) Console.WriteLine(string.Format(StringDecryptor.D("aYaeO_cQaaVNaa"), ArgsInfo.ExecMode, mBaseName));
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.Error.WriteLine(ex.Message);
                                Console.Error.WriteLine(ex.StackTrace);
                                bStop = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when Connect times out or construction fails; the peer is killed and
                // bStop is set, so the other loops end as well.
                Process proc = Process.GetCurrentProcess();
                Console.Error.WriteLine(pipeName + StringDecryptor.D("aYaeO_OWBWBWaaQBWQHQPaa") + ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
                Console.Error.WriteLine(StringDecryptor.D("aGOPaRGCabaaSbABITFaLKaJPRPRaMaEbaLKaGPRPRaVIaXOEKQaaLaa"), ArgsInfo.ExecMode, SessionId, proc.Id, ClientPId);

                try
                {
                    Console.Error.WriteLine(StringDecryptor.D("aGOFaYaKaUaKaHbJLhaGgIJK_IJYbIEagcOeOfM_NICCBPLaaLaa"), ArgsInfo.ExecMode, mBaseName, ClientPId);
                    // Process.GetProcessById throws when no process has that id, and the catch
                    // below logs that case instead of letting it escape.
                    if (ClientPId > 0)
                    {
                        Process clientProcess = Process.GetProcessById(ClientPId);
                        clientProcess.Kill();
                    }
                }
                catch(Exception e)
                {
                    Console.Error.WriteLine(StringDecryptor.D("aGOFaYaKaUaKaHbJLhaGgIJK_IJYbIEagcOeOfM_NICCBPLaaLaa"), ArgsInfo.ExecMode, mBaseName, ClientPId);
                    Console.Error.WriteLine(e.Message);
                    Console.Error.WriteLine(e.StackTrace);
                }
                
                // The short sleep comes before setting the shared stop flag; the cleanup and mode
                // switch below then run on this path too.
                Thread.Sleep(200);
                bStop = true;
            }

            if (Logging) Console.WriteLine(string.Format(StringDecryptor.D("aaKSWFCaIaPaaNaaLaa"), ArgsInfo.ExecMode, mBaseName));

            //남은 메시지는 정리(마지막 남은 메시지가 처리가 안될 수 있음..)
            foreach (var queue in mClientQueueList.Values)
            {
                // Pending outgoing messages are dropped, because nothing is left to send them.
                PipeMessage pipeMsg = null;
                while (queue.IsEmpty == false)
                {
                    queue.TryDequeue(out pipeMsg);
                }
            }
            mClientQueueList.Clear();

            // The action after the channel closes depends on the mode; the single and monitor
            // modes leave both processes running.
            switch (ArgsInfo.ExecMode)
            {
                case ExecMode.ClientSession:
                    // Ending the outbound pipe ends the whole ClientSession process, so nothing
                    // after this call runs in that mode.
                    Process.GetCurrentProcess().Kill();
                    break;

                case ExecMode.WebSocketMgr:
                case ExecMode.HttpMgr:
                case ExecMode.ServiceServerMgr:
                    // On the timeout path the peer may already have been killed above; then
                    // GetProcessById throws and only the log line below is written.
                    if (ClientPId > 0)
                    {
                        try
                        {
                            Process clientProcess = Process.GetProcessById(ClientPId);
                            clientProcess.Kill();
                        }
                        catch (System.Exception)
                        {
                            Console.WriteLine(string.Format(StringDecryptor.D("aYaeO_cCbDahEJeoaiIGgIJKaaOJWXIJYbIEagcOeOfM_RWDTBNaaLaa"), ArgsInfo.ExecMode, mBaseName, ClientPId));
                        }

                    }
                    break;

                case ExecMode.SingleWGearMain:
                case ExecMode.SingleServerMgr:
                case ExecMode.ServiceMonitor:
                    break;
            }
        }

        /// <summary>
        /// Queues a received message under its Id and wakes the dispatch thread; the server read
        /// loop calls it, and other code may call it to raise a message here.
        /// </summary>
        internal void EnqueueServerQueue(PipeMessage pipeMsg)
        {
            if (mServerQueueList == null)
            {
                mServerQueueList = new ConcurrentDictionary<string, ConcurrentQueue<PipeMessage>>();
            }

            // The map is created in the constructor, so the null check matters only if the field
            // is set to null elsewhere.
            if (mServerQueueList.ContainsKey(pipeMsg.Id) == false)
            {
                mServerQueueList.TryAdd(pipeMsg.Id, new ConcurrentQueue<PipeMessage>());
            }

            // GetOrAdd returns the queue for the Id whether it already existed or another thread
            // has just added it, so the message is never put into a queue that is not in the map.
            mServerQueueList.GetOrAdd(pipeMsg.Id, _ => new ConcurrentQueue<PipeMessage>()).Enqueue(pipeMsg);
            if (Logging) Console.WriteLine(string.Format(StringDecryptor.D("aYaeO_bJQOKMGPUGRGOaaLaa"), ArgsInfo.ExecMode, mBaseName));

            // Setting the event after the enqueue means the dispatch loop finds the message when
            // it wakes.
            mServerResetEvent.Set();
        }

        /// <summary>
        /// Discards every pending received message with the given Id by taking its whole queue out
        /// of the map; a message that the dispatch loop has already dequeued is still raised.
        /// </summary>
        internal void MakeServerQueueEmpty(string id)
        {
            if (mServerQueueList == null)
            {
                Console.Error.WriteLine(StringDecryptor.D("aGOFaUaOVKaJPRPRVNbJQaaoaRRdIROJaaKHPGaEICbaaVNXaaaOZcCbDaa"));
                return;
            }

            // An Id with no queue is a quiet no-op, which is the case for a STOP sent before any
            // other message with that Id.
            if (mServerQueueList.ContainsKey(id) == false)
            {
                return;
            }

            ConcurrentQueue<PipeMessage> queue = null;
            // TryRemove can still fail if another thread removed the same Id after the ContainsKey
            // check, and in that case there is nothing left to clear.
            if (mServerQueueList.TryRemove(id, out queue) == false)
            {
                return;
            }

            PipeMessage pipeMsg = null;
            while (queue.IsEmpty == false)
            {
                queue.TryDequeue(out pipeMsg);
            }
        }

        /// <summary>
        /// Queues a message to be sent to the peer and wakes the client thread; messages with the
        /// same Id go out in the order they were queued.
        /// </summary>
        internal void EnqueueClientQueue(PipeMessage pipeMsg)
        {
            if (mClientQueueList == null)
            {
                mClientQueueList = new ConcurrentDictionary<string, ConcurrentQueue<PipeMessage>>();
            }

            if (mClientQueueList.ContainsKey(pipeMsg.Id) == false)
            {
                mClientQueueList.TryAdd(pipeMsg.Id, new ConcurrentQueue<PipeMessage>());
            }

            mClientQueueList.GetOrAdd(pipeMsg.Id, _ => new ConcurrentQueue<PipeMessage>()).Enqueue(pipeMsg);
            if (Logging) Console.WriteLine(string.Format(StringDecryptor.D("aYaeOVKOGPUGRGOaaLaa"), ArgsInfo.ExecMode, mBaseName));
            // If the outbound pipe is not connected yet, the message waits in the queue until the
            // server side connects and the client loop starts taking messages out.
            mClientResetEvent.Set();
        }

        /// <summary>
        /// Same rules as MakeServerQueueEmpty, for outgoing messages: only messages still queued
        /// under the Id are dropped.
        /// </summary>
        internal void MakeClientQueueEmpty(string id)
        {
            if (mClientQueueList == null)
            {
                Console.Error.WriteLine(StringDecryptor.D("aGOFaUaOVKaJPRPRaLaajKabIPKaaJWxJIPRcbaVDbIOWa"));
                return;
            }

            if (mClientQueueList.ContainsKey(id) == false)
            {
                return;
            }

            ConcurrentQueue<PipeMessage> queue = null;
            if (mClientQueueList.TryRemove(id, out queue) == false)
            {
                return;
            }

            PipeMessage pipeMsg = null;
            while (queue.IsEmpty == false)
            {
                queue.TryDequeue(out pipeMsg);
            }
        }

        /// <summary>
        /// Opens and at once closes a client connection to this object's own inbound pipe, which
        /// releases a WaitForConnection that is still blocked so the server thread can go on and
        /// see bStop.
        /// </summary>
        void ShutDownServerPipeStream()
        {
            Console.WriteLine(StringDecryptor.D("aYaeOOUaabaaTODbETCaTGIQaaGRAIAaNaa"), mServerName);
            // A short 300 ms connect timeout keeps Dispose from stalling when no server pipe is
            // listening.
            int connectionTimeoutForShutdown = 300;

            try
            {
                using (NamedPipeClientStream pipeClient = new NamedPipeClientStream(StringDecryptor.D("aiaz"), mServerName, PipeDirection.Out))
                {
                    // Connecting is enough to release the wait; no data is written, and on the
                    // server side the next ReadInt32 hits end of stream.
                    pipeClient.Connect(connectionTimeoutForShutdown);
                }

                Console.WriteLine(string.Format(StringDecryptor.D("aYaeO_VPLBaoRAbSHShGRJaaaeUGCQa"), ArgsInfo.ExecMode, mBaseName));
            }
            catch
            {
                Console.WriteLine(string.Format(StringDecryptor.D("aYaeO_VPLBaoRAbSHShGRJaaaeUGCQa"), ArgsInfo.ExecMode, mBaseName));
            }
        }

        /// <summary>
        /// Resolves a serialized type only when its assembly full name matches the PipeMessage
        /// assembly exactly and that assembly defines the type; anything else throws
        /// SerializationException.
        /// </summary>
        private sealed class PipeMessageBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                System.Reflection.Assembly owner = typeof(PipeMessage).Assembly;
                // For example, a payload that names a type from any other assembly gets null here
                // and is rejected.
                Type type = assemblyName == owner.FullName ? owner.GetType(typeName, false) : null;
                if (type == null)
                {
                    throw new SerializationException(typeName);
                }
                return type;
            }
        }

        #region Dispose 패턴(.NET 정리하지 않은 리소스 처리 패턴) IDisposable 구현
        /// <summary>
        /// Set once the first Dispose call has finished, so later calls do nothing.
        /// </summary>
        private bool disposedValue;

        /// <summary>
        /// The disposing argument is not checked; both paths set the stop flag, wake the loops and
        /// close the inbound pipe.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // 스래드Loop 탈출해서 종료...
                bStop = true;
                if (Logging) Console.WriteLine(StringDecryptor.D("aOVNGSdXBIJWdEJYbIEdOeaaHKRJaaUOaa"));

                // Both events are set after bStop, so the waiting loops wake, see the flag and
                // leave; the threads are not joined, so they may still be running when Dispose
                // returns.
                mClientResetEvent.Set();
                mServerResetEvent.Set();

                //서버 쪽 파이프가 닫히지 않았을 경우(Connection이 끊기지 않은 경우만)
                //서버 프로세스(C#) 오류 발생 시 서버 쪽 파이프 닫기 전에 종료됨.
                //이 경우 서버 쪽 파이프로 연결 맺은 클라이언트는 오류 발생안하고
                //처리가 안된 상태로 서버 쪽 파이프 시간이 지나 닫히는 형태
                //서버 쪽 파이프(Owner)가 닫히지 않은 걸 지속적으로 확인하려면
                //아래 managed resource 코드에 Loop를 돌리면서 연결 유무 확인해서
                //끊어질 때만 빠져나가면 될 듯 하다.
                if (mPipeServer != null && mPipeServer.IsConnected == false)
                {
                    // A server pipe that is not connected is taken to be still blocked in
                    // WaitForConnection, and a dummy connection releases it before the stream is
                    // disposed.
                    ShutDownServerPipeStream();
                }

                if (mPipeServer != null)
                {
                    // Disposing the inbound stream breaks a blocked read on the server thread,
                    // which then ends through its exception handlers.
                    mPipeServer.Dispose();
                }

                disposedValue = true;
            }
        }

        /// <summary>
        /// There is no finalizer, so the pipes and threads are shut down only when this is called.
        /// </summary>
        public void Dispose()
        {
            // 이 코드를 변경하지 마세요. 위의 'Dispose(bool disposing)'에 정리 코드를 입력합니다.
            Dispose(disposing: true);
        }
        #endregion
    }
}
