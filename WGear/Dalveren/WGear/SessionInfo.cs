using System;
using System.Diagnostics;
using System.Threading;
using Dalveren.Common;
using Dalveren.Config;

namespace Dalveren.WGear
{
    /// <summary>
    /// 세션(웹 페이지 또는 플랫폼) 하나를 담당하는 ClientSession 하위 프로세스와
    /// Named Pipe(NamedPipeStream)로 메시지를 주고 받는다.
    /// </summary>
    internal class SessionInfo : IDisposable
    {
        // 하위 프로세스가 종료됨 (Id: 세션 ID, Type: closeConnection)
        internal event PipeMessage.PipeMessageReceivedEventHandler Exited;
        private event PipeMessage.PipeMessageReceivedEventHandler Received;

        private static int sPipeIndex = 0;

        private string mId;
        private readonly int mUserSessionId;
        private ConfigData mConfig;
        private Process mProcess;
        private NamedPipeStream mPipeStream;
        private bool disposedValue;

        internal SessionInfo(string id, int userSessionId, PipeMessage.PipeMessageReceivedEventHandler received, ConfigData config)
        {
            mId = id;
            mUserSessionId = userSessionId;
            Received += received;
            SetConfigData(config ?? new ConfigData(PlatformType.AnyCPU, userSessionId));
            Start();
        }

        internal string UID
        {
            get { return mConfig.uid; }
            set { mConfig.uid = value; }
        }

        internal string ProcessName
        {
            get { return mConfig.process ?? string.Empty; }
        }

        internal bool IsLocalIPAddress
        {
            get { return Util.IsLocalIPAddress(mConfig.ip); }
        }

        internal bool HasExited
        {
            get { return mProcess == null || mProcess.HasExited; }
        }

        internal object GetSessionInfo()
        {
            return mConfig;
        }

        internal void SetConfigData(ConfigData config)
        {
            if (config != null)
            {
                mConfig = config;
            }
        }

        // 미리 생성된 세션을 페이지 세션 ID로 넘겨줄 때
        internal void SetSessionId(string id)
        {
            mId = id;
            mPipeStream?.SetSessionId(id);
        }

        internal void Send(PipeMessage pipeMsg)
        {
            if (pipeMsg.UserSessionId < 0)
            {
                pipeMsg.UserSessionId = mUserSessionId;
            }
            mPipeStream?.EnqueueClientQueue(pipeMsg);
        }

        /// <summary>
        /// ClientSession 하위 프로세스를 실행하고 파이프를 연결한다.
        /// 파이프 이름: [base].m (이 프로세스가 서버), [base].c (ClientSession이 서버)
        /// </summary>
        private void Start()
        {
            int parentId = Process.GetCurrentProcess().Id;
            string baseName = string.Format("WGear_{0}_{1}", parentId, Interlocked.Increment(ref sPipeIndex));
            string workingDirectory = ArgsInfo.WorkingDirectory?.TrimEnd('\\', '/');

            var info = new ProcessStartInfo(typeof(SessionInfo).Assembly.Location)
            {
                UseShellExecute = false,
                WorkingDirectory = workingDirectory ?? Environment.CurrentDirectory,
                Arguments = string.Format("{0}={1} {2}={3} {10}={11} {4}={5} {6}={7} \"{8}={9}\"",
                    Parameter.ExecMode, ExecMode.ClientSession,
                    Parameter.ParentId, parentId,
                    Parameter.PipeBaseName, baseName,
                    Parameter.SessionId, mId,
                    Parameter.WorkingDirectory, workingDirectory,
                    Parameter.ParentName, ArgsInfo.ExecMode),
            };
            if (!string.IsNullOrEmpty(ArgsInfo.LogDate))
            {
                info.Arguments += string.Format(" {0}={1}", Parameter.LogDate, ArgsInfo.LogDate);
            }

            mProcess = Process.Start(info);
            mProcess.EnableRaisingEvents = true;
            mProcess.Exited += OnProcessExited;
            Console.WriteLine("ClientSession started : [id -> {0} / pid -> {1} / pipe -> {2}]", mId, mProcess.Id, baseName);

            mPipeStream = new NamedPipeStream(mId, baseName, baseName + ".c", baseName + ".m", mProcess.Id);
            mPipeStream.PipeMessageReceived += OnPipeMessageReceived;
            mPipeStream.RunThreads();
        }

        private void OnPipeMessageReceived(PipeMessage pipeMsg)
        {
            // ClientSession의 파이프 연결 알림 (Data: ClientSession PID)
            if (pipeMsg.Type == MsgType.START.ToString())
            {
                Console.WriteLine("ClientSession connected : [id -> {0} / pid -> {1}]", mId, pipeMsg.Data);
                return;
            }
            Received?.Invoke(pipeMsg);
        }

        private void OnProcessExited(object sender, EventArgs e)
        {
            Console.WriteLine("ClientSession exited : [id -> {0} / exit code -> {1}]", mId, mProcess.ExitCode);
            Exited?.Invoke(new PipeMessage(mId, MsgType.closeConnection.ToString(), "ClientSession exited", null) { UserSessionId = mUserSessionId });
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (mProcess != null)
                {
                    mProcess.Exited -= OnProcessExited;
                }

                mPipeStream?.Dispose();
                mPipeStream = null;

                try
                {
                    if (mProcess != null && !mProcess.HasExited)
                    {
                        mProcess.Kill();
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
