using System;
using Dalveren.Common;

namespace Dalveren.WGear
{
    /// <summary>
    /// 사용자 세션(userSessionId) 별 SessionInfo 생성
    /// precreated 이면 ClientSession 프로세스를 하나 미리 띄워 두고, 새 페이지 세션에 넘겨준다.
    /// </summary>
    internal class SessionInfoFactory : IDisposable
    {
        private const string PRECREATED_ID = "Precreated_{0}";

        private readonly int mUserSessionId;
        private readonly PipeMessage.PipeMessageReceivedEventHandler mReceived;
        private readonly bool mPrecreated;
        private readonly object mLock = new object();
        private SessionInfo mPrecreatedSessionInfo;

        internal SessionInfoFactory(int userSessionId, PipeMessage.PipeMessageReceivedEventHandler received, bool precreated)
        {
            mUserSessionId = userSessionId;
            mReceived = received;
            mPrecreated = precreated;

            if (mPrecreated)
            {
                mPrecreatedSessionInfo = CreateSessionInfo(string.Format(PRECREATED_ID, userSessionId), null);
            }
        }

        internal SessionInfo GetSessionInfo(string id, ConfigData config)
        {
            // 설정(ConfigData)이 지정된 세션(static 등)은 항상 새로 생성
            if (mPrecreated && config == null)
            {
                lock (mLock)
                {
                    SessionInfo sessionInfo = mPrecreatedSessionInfo;
                    mPrecreatedSessionInfo = CreateSessionInfo(string.Format(PRECREATED_ID, mUserSessionId), null);

                    if (sessionInfo != null && !sessionInfo.HasExited)
                    {
                        sessionInfo.SetSessionId(id);
                        return sessionInfo;
                    }
                    sessionInfo?.Dispose();
                }
            }
            return CreateSessionInfo(id, config);
        }

        private SessionInfo CreateSessionInfo(string id, ConfigData config)
        {
            return new SessionInfo(id, mUserSessionId, mReceived, config);
        }

        public void Dispose()
        {
            lock (mLock)
            {
                mPrecreatedSessionInfo?.Dispose();
                mPrecreatedSessionInfo = null;
            }
        }
    }
}
