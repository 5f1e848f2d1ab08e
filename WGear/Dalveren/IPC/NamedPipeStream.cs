/*
 * Connects two local processes through a pair of one-way named pipes: an inbound server pipe and
 * an outbound client pipe, each run on its own background thread, and a third thread that passes
 * received messages to MessageReceived. Outbound messages go through mClientQueue and inbound ones
 * through mServerQueue, and each queue has a ManualResetEvent that wakes the thread consuming it.
 * Every message travels as an Int32 byte count followed by a BinaryFormatter payload. The first
 * message on each connection carries the sender's process id as a registration. Start must be
 * called after construction, and Dispose stops all three loops.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Dalveren.Message;

namespace Dalveren.IPC {

    public class NamedPipeStream : IDisposable {

        /// <summary>
        /// Stop flag polled by all three thread loops; only Dispose sets it, and Dispose also sets
        /// both events so that blocked waits return and see it.
        /// </summary>
        private bool bStop = false;

        private Thread mProcessingThread;
        private Thread mPipeServerThread;
        private Thread mPipeClientThread;
        private ConcurrentQueue<PlusMessage> mServerQueue;
        private ConcurrentQueue<PlusMessage> mClientQueue;

        private string mServerPipeName;
        private string mClientPipeName;

        private bool mIsService;
        private bool mServerFirst;

        private NamedPipeServerStream mPipeServer = null;
        private NamedPipeClientStream mPipeClient = null;

        private Process mCurProcess;

        /// <summary>
        /// Shared by both pipe threads: each resets it to 0 after connecting and increments it
        /// after every pass, and both loops end once it exceeds RETRY_MAX_COUNT, that is after 6
        /// increments with no connection in between.
        /// </summary>
        private int mRetryCount;  // Pipe 연결실패했을때 최대 재시도횟수
        private const int RETRY_MAX_COUNT = 5;
        /// <summary>
        /// Passed as maxNumberOfServerInstances, so up to 8 server instances may share one pipe
        /// name.
        /// </summary>
        private const int MaxNumberOfServerInstances = 8;

        private ModuleType mSrcModule;
        private ModuleType mDestModule;

        /// <summary>
        /// The server event wakes DoProcessServerQueue and the client event wakes the send loop;
        /// each waiter resets its event after waking and then rechecks its queue.
        /// </summary>
        private ManualResetEvent mServerResetEvent;
        private ManualResetEvent mClientResetEvent;

        public event PipeEventHandler.MessageReceiveEventHandler MessageReceived;

        public NamedPipeStream(string project, string opMode, string destName, string srcName, ModuleType srcModule, ModuleType destModule, bool isService, bool serverFirst) {
            Console.WriteLine("[TRACE-B020] setServerPipeStream DestName[{0}] SrcName[{1}] isService[{2}] serverFirst[{3}]", destName, srcName, isService, serverFirst);

            mSrcModule = srcModule;
            mDestModule = destModule;

            // With project P, opMode M, destName B and srcName A, this side listens on
            // P_M_B_server_A and connects to P_M_A_server_B. A peer built with srcName and
            // destName swapped gets the mirror pair, so each side's client name equals the other
            // side's server name.
            mServerPipeName = String.Format("{0}_{1}_{2}_server_{3}", project, opMode, destName, srcName);
            mClientPipeName = String.Format("{0}_{1}_{2}_server_{3}", project, opMode, srcName, destName);

            mIsService = isService;
            mServerFirst = serverFirst;

            mServerQueue = new ConcurrentQueue<PlusMessage>();
            mClientQueue = new ConcurrentQueue<PlusMessage>();

            mCurProcess = Process.GetCurrentProcess();

            mRetryCount = 0;

            mServerResetEvent = new ManualResetEvent(false);
            mClientResetEvent = new ManualResetEvent(false);

            Console.WriteLine("[TRACE-B030] SERVER PIPE NAME:{0}, CLIENT PIPE NAME:{1}", mServerPipeName, mClientPipeName);
        }

        /// <summary>
        /// The threads are background threads, so they do not keep the process alive, and
        /// MessageReceived is raised on the dispatcher or listener thread rather than the caller's.
        /// </summary>
        public void Start() {
            mProcessingThread = new Thread(DoProcessServerQueue);
            mProcessingThread.SetApartmentState(ApartmentState.STA);
            mProcessingThread.IsBackground = true;
            mProcessingThread.Start();

            mPipeClientThread = new Thread(RunPipeClientStream);
            mPipeClientThread.SetApartmentState(ApartmentState.STA);
            mPipeClientThread.IsBackground = true;
            mPipeClientThread.Start();

            mPipeServerThread = new Thread(RunPipeServerStream);
            mPipeServerThread.SetApartmentState(ApartmentState.STA);
            mPipeServerThread.IsBackground = true;
            mPipeServerThread.Start();
        }

        private void DoProcessServerQueue() {

            while (!bStop) {

                try {
                    // Messages are dispatched only while the server pipe is connected; otherwise
                    // anything queued is discarded, and the thread waits until the listener
                    // signals a new connection or a disconnect, or Dispose signals.
                    if (mPipeServer != null && mPipeServer.IsConnected) {
                        PlusMessage msg;

                        if (mServerQueue.TryDequeue(out msg)) {
                            if (MessageReceived != null) {
                                // Handlers run on this dispatcher thread; an exception from a
                                // handler is logged by the catch below, and the loop continues
                                // with the next message.
                                MessageReceived(msg);
                            }
                        }
                        else {
                            mServerResetEvent.WaitOne();
                            mServerResetEvent.Reset();
                        }
                    }
                    else {
                        PlusMessage msg;

                        while (!mServerQueue.IsEmpty) {
                            mServerQueue.TryDequeue(out msg);
                        }

                        mServerResetEvent.WaitOne();
                        mServerResetEvent.Reset();
                    }
                }
                catch (Exception e) {
                    Console.Error.WriteLine(e.Message);
                    Console.Error.WriteLine(e.StackTrace);
                }
            }
        }

        private void RunPipeClientStream() {

            IFormatter formatter = new BinaryFormatter();

            PlusMessage plusMessage = null;

            byte[] msgBytes = null;

            while (!bStop && mRetryCount <= RETRY_MAX_COUNT) {

                try {
                    // With serverFirst set, no outbound connection is attempted until this side's
                    // own server pipe has accepted a peer; without it, the listener thread is the
                    // one that waits, for this client pipe.
                    if (mServerFirst) {
                        while (!bStop && (mPipeServer == null || !mPipeServer.IsConnected)) {
                            Thread.Sleep(1);
                        }
                    }

                    if (bStop) {
                        break;
                    }

                    // The stream is also kept in mPipeClient so that the listener thread can check
                    // its connection state and dispose it; the using disposes it when the send
                    // loop ends.
                    using (NamedPipeClientStream pipeClient = this.mPipeClient = new NamedPipeClientStream(".", mClientPipeName, PipeDirection.Out)) {

                        // Connect with no timeout blocks until the peer's server pipe exists and
                        // accepts.
                        mPipeClient.Connect();

                        mRetryCount = 0;

                        using (BinaryWriter bw = new BinaryWriter(mPipeClient)) {

                            // CLIENT - REGISTERION - SEND PROCESSNAME AND PROCESS ID
                            plusMessage = new PlusMessage(mSrcModule.ToString(), mDestModule.ToString(), MessageType.RECEIVE);
                            // The first frame carries this process id in handle; the listener on
                            // the other side relabels its first frame as REGISTRATION whatever its
                            // type.
                            plusMessage.handle = mCurProcess.Id;

                            using (MemoryStream memoryStream = new MemoryStream()) {

                                formatter.Serialize(memoryStream, plusMessage);
                                msgBytes = memoryStream.ToArray();

                                // Frame layout is a 4-byte length followed by the payload, so a
                                // 300-byte payload is written as 304 bytes; the listener reads
                                // ReadInt32 and then ReadBytes(size) in the same order.
                                bw.Write(msgBytes.Length);
                                bw.Write(msgBytes);
                                bw.Flush();
                            }

                            // Runs until the pipe drops, Dispose is called or the listener
                            // disposes mPipeClient; while the queue is empty it blocks on the
                            // client event, which Send, a new inbound connection and the
                            // listener's teardown all set.
                            while (!bStop && mPipeClient != null && mPipeClient.IsConnected) {
                                if (mClientQueue.TryDequeue(out plusMessage)) {
                                    using (MemoryStream memoryStream = new MemoryStream()) {
                                        formatter.Serialize(memoryStream, plusMessage);
                                        msgBytes = memoryStream.ToArray();

                                        bw.Write(msgBytes.Length);
                                        bw.Write(msgBytes);
                                        bw.Flush();
                                    }
                                }
                                else {
                                    mClientResetEvent.WaitOne();
                                    mClientResetEvent.Reset();
                                }
                            }
                        }
                    }
                }
                catch (Exception e) {
                    Console.Error.WriteLine("[TRACE-B031] CLIENT. Unexpected error occurred. PipeName[{0}]", mClientPipeName);
                    Console.Error.WriteLine(e.Message);
                    Console.Error.WriteLine(e.StackTrace);
                }

                // Once a connection has ended, any outbound messages still queued are discarded,
                // not resent on the next connection.
                while (!mClientQueue.IsEmpty) {
                    mClientQueue.TryDequeue(out plusMessage);
                }

                // Every pass counts toward the retry limit, including one that ended after a
                // working connection, and the thread waits 100 ms before reconnecting.
                mRetryCount++;
                Thread.Sleep(100);
            }

            Console.WriteLine("[TRACE-B015] CLIENT. The Pipe is no longer connected. PipeName[{0}]", mClientPipeName);
        }

        private void RunPipeServerStream() {

            // Inbound payloads are deserialized through PlusMessageBinder, which maps each
            // serialized type name to the Type used.
            IFormatter formatter = new BinaryFormatter { Binder = new PlusMessageBinder() };

            PlusMessage plusMessage = null;

            byte[] msgBytes = null;

            while (!bStop && mRetryCount <= RETRY_MAX_COUNT) {
                try {
                    // Mirrors the wait in RunPipeClientStream: without serverFirst, this thread
                    // waits until the outbound pipe is connected before it offers the server pipe.
                    if (!mServerFirst) {
                        while (!bStop && (mPipeClient == null || !mPipeClient.IsConnected)) {
                            Thread.Sleep(1);
                        }
                    }
                    if (bStop) {
                        break;
                    }

                    int size;

                    // Service mode creates the pipe with explicit access rules, message
                    // transmission mode and int.MaxValue buffers; otherwise a byte-mode pipe with
                    // default security is used. Both are inbound only.
                    if (mIsService) {

                        PipeSecurity pipeSecurity = new PipeSecurity();
                        pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                            PipeAccessRights.ReadData |
                            PipeAccessRights.WriteData |
                            PipeAccessRights.ReadAttributes |
                            PipeAccessRights.WriteAttributes |
                            PipeAccessRights.ReadExtendedAttributes |
                            PipeAccessRights.WriteExtendedAttributes |
                            PipeAccessRights.CreateNewInstance |
                            PipeAccessRights.ReadPermissions,
                            AccessControlType.Allow));
                        pipeSecurity.AddAccessRule(new PipeAccessRule(@"LOCAL\Authenticated Users", PipeAccessRights.ReadWrite, AccessControlType.Allow));
                        pipeSecurity.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().Name, PipeAccessRights.FullControl, AccessControlType.Allow));

                        mPipeServer = new NamedPipeServerStream(
                            mServerPipeName,
                            PipeDirection.In,
                            MaxNumberOfServerInstances,
                            PipeTransmissionMode.Message,
                            PipeOptions.WriteThrough,
                            int.MaxValue,
                            int.MaxValue,
                            pipeSecurity);
                    }
                    else {
                        mPipeServer = new NamedPipeServerStream(
                            mServerPipeName,
                            PipeDirection.In,
                            MaxNumberOfServerInstances,
                            PipeTransmissionMode.Byte);
                    }

                    // Blocks until a peer connects; Dispose unblocks it through
                    // ShutDownServerPipeStream.
                    mPipeServer.WaitForConnection();

                    // Wakes the sender and dispatcher so that they re-check connection state.
                    mClientResetEvent.Set();
                    mServerResetEvent.Set();

                    // A connection that arrives after Dispose, such as the one made by
                    // ShutDownServerPipeStream, only ends the loop.
                    if (bStop) {
                        Console.WriteLine("[TRACE-B051] SERVER. ServerPipe still connecting server is shutting down. PipeName[{0}]", mServerPipeName);
                        break;
                    }

                    mRetryCount = 0;

                    using (BinaryReader br = new BinaryReader(mPipeServer)) {

                        // SERVER : FIRST DATA IS REGISTERION
                        plusMessage = null;
                        // A failed registration read is logged and the read loop below still runs,
                        // but IsAlive stays false for this connection.
                        try {
                            size = 0;
                            size = br.ReadInt32();
                            msgBytes = br.ReadBytes(size);

                            using (MemoryStream memoryStream = new MemoryStream()) {
                                memoryStream.Write(msgBytes, 0, msgBytes.Length);
                                memoryStream.Seek(0, SeekOrigin.Begin);

                                plusMessage = (PlusMessage)formatter.Deserialize(memoryStream);
                                plusMessage.type = MessageType.REGISTRATION;

                                mServerQueue.Enqueue(plusMessage);
                                mServerResetEvent.Set();
                            }

                            _isAlive = true;
                        }
                        catch (Exception e) {
                            Console.Error.WriteLine(e.Message);
                            Console.Error.WriteLine(e.StackTrace);
                        }

                        // Each later frame is queued as RECEIVE. An IOException, including end of
                        // stream when the peer closes, ends the read loop; other errors are logged
                        // and reading goes on.
                        while (!bStop && mPipeServer.IsConnected) {
                            try {
                                size = 0;
                                size = br.ReadInt32();
                                msgBytes = br.ReadBytes(size);

                                using (MemoryStream memoryStream = new MemoryStream()) {
                                    memoryStream.Write(msgBytes, 0, msgBytes.Length);
                                    memoryStream.Seek(0, SeekOrigin.Begin);

                                    plusMessage = (PlusMessage)formatter.Deserialize(memoryStream);
                                    plusMessage.type = MessageType.RECEIVE;

                                    mServerQueue.Enqueue(plusMessage);
                                    mServerResetEvent.Set();
                                }
                            }
                            catch (IOException) {
                                Console.WriteLine("[TRACE-B052] SERVER. Pipe was ended. PipeName[{0}]", mServerPipeName);
                                break;
                            }
                            catch (Exception e) {
                                Console.Error.WriteLine("[TRACE-B054] SERVER. Unexpected error occurred. PipeName[{0}]", mServerPipeName);
                                Console.Error.WriteLine(e.Message);
                                Console.Error.WriteLine(e.StackTrace);
                            }
                        }

                        _isAlive = false;

                        // plusMessage holds the last message read on this connection, or null if
                        // no frame was read, in which case no unregistration is raised.
                        if (plusMessage != null) {
                            // 큐에 남은 마지막 메시지를 바꾸지 않도록 복사본으로 알린다
                            plusMessage = new PlusMessage(plusMessage.source, plusMessage.destination, plusMessage.type) { handle = plusMessage.handle };
                            plusMessage.type = MessageType.REQUEST_UNREGISTERION;
                            plusMessage.msgId = PlusMessage.GenerateMsgId();
                            plusMessage.generatedTicks = DateTime.Now.Ticks.ToString();
                            // Raised directly on this listener thread rather than through
                            // mServerQueue, which the dispatcher clears while the pipe is not
                            // connected.
                            MessageReceived?.Invoke(plusMessage);
                        }
                    }

                    // Wakes the dispatcher so that it sees the disconnect and clears its queue.
                    mPipeServer.Dispose();
                    mServerResetEvent.Set();
                }
                catch (Exception e) {
                    Console.Error.WriteLine("[TRACE-B053] SERVER. Unexpected error occurred. PipeName[{0}]", mServerPipeName);
                    Console.Error.WriteLine(e.Message);
                    Console.Error.WriteLine(e.StackTrace);
                }

                // Tears down the outbound pipe as well, so both directions reconnect together; the
                // event wakes the send loop so that it notices.
                if (mPipeClient != null && mPipeClient.IsConnected) {
                    mPipeClient.Dispose();
                    mPipeClient = null;
                    mClientResetEvent.Set();
                }

                mRetryCount++;
            }

            Console.WriteLine("[TRACE-B057] SERVER. The Pipe is no longer connected. PipeName[{0}]", mServerPipeName);
        }

        /// <summary>
        /// Stamps the message with this process id, passes it through Util.MakeSerializable and
        /// queues it for the sender thread; a null message is logged and dropped.
        /// </summary>
        public void Send(PlusMessage plusMsg) {
            if (plusMsg != null) {
                plusMsg.handle = mCurProcess.Id;
                Util.MakeSerializable(ref plusMsg);
                mClientQueue.Enqueue(plusMsg);
                mClientResetEvent.Set();
            }
            else {
                Console.Error.WriteLine("[TRACE-B070] plusMessage is null");
            }
        }

        private void ShutDownServerPipeStream() {

            Console.WriteLine("[TRACE-B040] Pipe Server thread is blocked to connection wait state. So Shutdown pipe connection. PipeName[{0}]", mServerPipeName);

            // Timeout in milliseconds for the wake-up connection.
            int timeout = 300;
            try {
                IFormatter formatter = new BinaryFormatter();

                // Connecting to this side's own server pipe completes its pending
                // WaitForConnection, so the listener thread sees bStop and leaves.
                using (NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", mServerPipeName, PipeDirection.Out)) {
                    pipeClient.Connect(timeout);
                }

                Console.WriteLine("[TRACE-B049] Complete to shutdown pipe connection successfully");
            }
            catch {
                Console.WriteLine("[TRACE-B043] Failed to shutdown pipe connection");
            }
        }

        #region IDisposable Support
        private bool disposedValue = false; // 중복 호출을 검색하려면

        /// <summary>
        /// True from a successful registration read until the read loop of that connection ends.
        /// </summary>
        public bool IsAlive => _isAlive;
        private bool _isAlive;

        /// <summary>
        /// Sets the stop flag and both events first so that waiting threads wake, then unblocks and
        /// disposes the server pipe; later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (!disposedValue) {

                bStop = true;

                mClientResetEvent.Set();
                mServerResetEvent.Set();

                if (mPipeServer != null) {
                    // A server pipe that is not connected may still be blocked in
                    // WaitForConnection, so a throwaway client connects to release it.
                    if (!mPipeServer.IsConnected) {
                        ShutDownServerPipeStream();
                    }
                }

                if (mPipeServer != null) {
                    mPipeServer.Dispose();
                }

                disposedValue = true;
            }
        }

        // 이 코드는 삭제 가능한 패턴을 올바르게 구현하기 위해 추가되었습니다.
        public void Dispose() {
            // 이 코드를 변경하지 마십시오. Dispose(bool disposing)에 위의 정리 코드를 입력하십시오.
            Dispose(true);
        }
        #endregion
    }
}
