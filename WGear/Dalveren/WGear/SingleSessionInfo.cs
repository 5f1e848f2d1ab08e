using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Dalveren.WGear
{
    /// <summary>
    /// 단일 프로세스 모드(SingleServerMgr)의 세션 정보. 세션마다 CoreInfo 를 같은 프로세스 안에 만들어 모듈을 호출한다.
    /// </summary>
    internal class SingleSessionInfo : IDisposable
    {
        private string mId;
        private ConfigData mConfigData;
        private CoreInfo mCoreInfo;
        private bool disposedValue;

        private event WGearEvent.MessageReceivedEventHandler MessageReceived;

        internal SingleSessionInfo(string id, ConfigData configData, WGearEvent.MessageReceivedEventHandler received)
        {
            mId = id;
            mConfigData = configData ?? new ConfigData();
            MessageReceived += received;

            mCoreInfo = new CoreInfo(id, mConfigData.userSessionId);
            mCoreInfo.Received += OnCoreReceived;
        }

        internal string UID
        {
            get { return mConfigData.uid; }
            set { mConfigData.uid = value; }
        }

        internal string ProcessName
        {
            get { return mConfigData.process ?? string.Empty; }
        }

        internal object GetSessionInfo()
        {
            return JObject.FromObject(mConfigData);
        }

        internal string[] Create()
        {
            return mCoreInfo?.Create() as string[];
        }

        /// <summary>
        /// 공용(Static) 세션의 모듈에 다른 세션의 연결/종료를 알린다.
        /// </summary>
        internal void UpdateSessionInfo(string id, GearMessage gearMsg)
        {
            // 기다린다: 같은 모듈을 페이지의 호출과 동시에 열지 않도록
            try
            {
                Command(id, gearMsg).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("[{0}] UpdateSessionInfo {1}.{2} [{3}] : {4}", mId, gearMsg.module, gearMsg.method, id, e.Message);
            }
        }

        internal Task<object> Command(string id, GearMessage gearMsg)
        {
            if (mCoreInfo == null)
            {
                throw new ObjectDisposedException(nameof(SingleSessionInfo));
            }

            return mCoreInfo.Command(id, gearMsg);
        }

        internal void Destroy()
        {
            if (mCoreInfo != null)
            {
                mCoreInfo.Received -= OnCoreReceived;
                mCoreInfo.Dispose();    // CoreInfo.Dispose 가 Destroy 를 호출한다
                mCoreInfo = null;
            }
        }

        /// <summary>
        /// 모듈 이벤트 { module, event, args } 를 페이지로 보낼 Listener 메시지로 바꾼다.
        /// </summary>
        private void OnCoreReceived(string id, object[] msg)
        {
            var gearMsg = new GearMessage(GearMessage.TYPE_LISTENER, msg?.Length > 0 ? msg[0] as string : null,
                msg?.Length > 1 ? msg[1] as string : null, msg?.Length > 2 ? new object[] { msg[2] } : null);
            MessageReceived?.Invoke(id, JObject.FromObject(gearMsg).ToString());
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                Destroy();
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
