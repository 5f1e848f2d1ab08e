using System;
using WebSocketSharp;

namespace Dalveren.WGear
{
    /// <summary>
    /// Client(원격지 관리 서버)에 대한 클래스.
    /// </summary>
    internal class RemoteClient : IDisposable
    {
        #region # 프로퍼티 및 필드 정의;

        /// <summary>
        /// 웹소켓에 대한 클라이언트.
        /// </summary>
        private WebSocket mClient;

        #endregion

        #region # 생성자

        /// <summary>
        /// 생성자.
        /// </summary>
        /// <param name="id">식별자</param>
        internal RemoteClient(string id)
        {
            this.SessionId = id;
        }

        #endregion

        #region # Method - SetSessionId(세션 아이디 재설정. Takeover 시점에 사용됨.)

        /// <summary>
        /// 세션 아이디 재설정. Takeover 시점에 사용됨.
        /// </summary>
        /// <param name="id">식별자</param>
        internal void SetSessionId(string id)
        {
            this.SessionId = id;
        }
        
        #endregion

        #region # Method - Connect(서버와 연결 성립)

        /// <summary>
        /// 서버와 연결 성립.
        /// </summary>
        /// <param name="url">URL 주소</param>
        /// <param name="hash">해시 문자</param>
        internal void Connect(string url, string hash)
        {
            if (this.mClient != null)
            {
                this.mClient.Close();
                this.mClient = null;
            }

            this.mClient = new WebSocket(url);
            this.mClient.OnOpen += OnOpen;
            this.mClient.OnMessage += OnMessage;
            this.mClient.OnError += OnError;
            this.mClient.OnClose += OnClose;
            this.mClient.SetCookie(new WebSocketSharp.Net.Cookie("WGEAR_UID", hash));
            if (this.mClient.IsSecure) this.mClient.SslConfiguration.EnabledSslProtocols = Config.RealSslProtocols;
            this.mClient.Connect();
        }

        #endregion

        #region # Method - Disconnect(서버와 연결 해제)

        /// <summary>
        /// 서버와 연결 해제.
        /// </summary>
        internal void Disconnect()
        {
            if (this.mClient != null && this.mClient.IsAlive)
            {
                this.mClient.Close();
            }

            if (this.mClient != null)
            {
                this.mClient.OnOpen -= OnOpen;
                this.mClient.OnMessage -= OnMessage;
                this.mClient.OnError -= OnError;
                this.mClient.OnClose -= OnClose;
                this.mClient = null;
            }
        }

        #endregion

        #region # Method - Send(데이터 송신)

        /// <summary>
        /// 데이터 송신.
        /// </summary>
        /// <param name="data">송신 데이터</param>
        internal void Send(string data)
        {
            Console.WriteLine("[{0}][SEND] {1}", this.SessionId, data.Replace(Environment.NewLine, "").Replace("\0", ""));

            if (this.mClient != null)
            {
                this.mClient.Send(data);
            }
        }

        #endregion

        #region # Event Handler - OnOpen(서버와 연결 성립 시 발생할 이벤트 핸들러)

        /// <summary>
        /// 서버와 연결 성립 시 발생할 이벤트 핸들러.
        /// </summary>
        /// <param name="sender">이벤트를 전송한 소스</param>
        /// <param name="e">이벤트 정보</param>
        private void OnOpen(object sender, EventArgs e)
        {
            if (this.Open != null)
            {
                this.Open(this.SessionId, 0, 0, null);
            }
        }

        #endregion

        #region # Event Handler - OnMessage(서버로부터 메시지 수신 시 발생할 이벤트 핸들러)

        /// <summary>
        /// 서버로부터 메시지 수신 시 발생할 이벤트 핸들러.
        /// </summary>
        /// <param name="sender">이벤트를 전송한 소스</param>
        /// <param name="e">이벤트 정보</param>
        private void OnMessage(object sender, MessageEventArgs e)
        {
            if (e.IsText == true)
            {
                if (this.StringMessage != null)
                {
                    this.StringMessage(this.SessionId, 0, 0, e.Data);
                }
            }

            if (e.IsBinary == true)
            {
                if (this.BinaryMessage != null)
                {
                    this.BinaryMessage(this.SessionId, 0, 0, e.RawData);
                }
            }
        }
        #endregion

        #region # Event Handler - OnError(WGearManager 접속 시 통신 에러가 발생할 때 발생할 이벤트 핸들러)

        /// <summary>
        /// WGearManager 접속 시 통신 에러가 발생할 때 발생할 이벤트 핸들러.
        /// </summary>
        /// <param name="sender">이벤트를 전송한 소스</param>
        /// <param name="e">이벤트 정보</param>
        private void OnError(object sender, WebSocketSharp.ErrorEventArgs e)
        {
            if (this.Error != null)
            {
                this.Error(this.SessionId, 0, e.Message);
            }
        }

        #endregion

        #region # Event Handler - OnClose(서버와 연결 종료 시 발생할 이벤트 핸들러)

        /// <summary>
        /// 서버와 연결 종료 시 발생할 이벤트 핸들러.
        /// </summary>
        /// <param name="sender">이벤트를 전송한 소스</param>
        /// <param name="e">이벤트 정보</param>
        private void OnClose(object sender, CloseEventArgs e)
        {
            if (this.Close != null)
            {
                this.Close(this.SessionId, 0, e.Reason);
            }
        }

        #endregion

        #region # Event - Open(서버와 연결 성립 시 발생할 이벤트)

        /// <summary>
        /// 서버와 연결 성립 시 발생할 이벤트.
        /// </summary>
        internal event WebsocketEvent.OpenEventHandler Open;

        #endregion

        #region # Event - StringMessage(서버로부터 메시지 수신 시 발생할 이벤트. (string) 타입 전송)

        /// <summary>
        /// 서버로부터 메시지 수신 시 발생할 이벤트. (string) 타입 전송.
        /// </summary>
        internal event WebsocketEvent.StringMessageEventHandler StringMessage;

        #endregion

        #region # Event - BinaryMessage(서버로부터 메시지 수신 시 발생할 이벤트. (byte[]) 타입 전송)

        /// <summary>
        /// 서버로부터 메시지 수신 시 발생할 이벤트. (byte[]) 타입 전송.
        /// </summary>
        internal event WebsocketEvent.BinaryMessageEventHandler BinaryMessage;

        #endregion

        #region # Event - Error(WGearManager 접속 시 통신 에러가 발생할 때 발생할 이벤트)

        /// <summary>
        /// WGearManager 접속 시 통신 에러가 발생할 때 발생할 이벤트.
        /// </summary>
        internal event WebsocketEvent.ErrorEventHandler Error;

        #endregion

        #region # Event - Close(서버와 연결 종료 시 발생할 이벤트)

        /// <summary>
        /// 서버와 연결 종료 시 발생할 이벤트.
        /// </summary>
        internal event WebsocketEvent.CloseEventHandler Close;

        #endregion

        private string SessionId = string.Empty;

        #region # Dispose

        /// <summary>
        /// 자원이 해제됐는지 여부.
        /// </summary>
        private bool disposedValue = false;

        /// <summary>
        /// Dispose.
        /// </summary>
        /// <param name="disposing">소멸자 여부</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                this.Disconnect();

                disposedValue = true;
            }
        }

        /// <summary>
        /// Dispose.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }

        #endregion
    }
}
