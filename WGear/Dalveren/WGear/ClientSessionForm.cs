using System;
using System.Diagnostics;
using System.Windows.Forms;
using Dalveren.Common;
using Newtonsoft.Json.Linq;

namespace Dalveren.WGear
{
    /// <summary>
    /// ClientSession 하위 프로세스 폼
    /// 부모(WebSocketMgr, HttpMgr)의 SessionInfo와 Named Pipe로 연결되어,
    /// 받은 PipeMessage를 CoreInfo로 처리하고 결과를 되돌려 보낸다.
    /// 파이프 이름: [PipeBaseName].c (이 프로세스가 서버), [PipeBaseName].m (부모가 서버)
    /// </summary>
    class ClientSessionForm : BaseForm
    {
        CoreInfo mCoreInfo;
        NamedPipeStream mPipeStream;
        RequestScheduler mRequestScheduler;
        readonly System.Collections.Generic.HashSet<string> mScheduledIds = new System.Collections.Generic.HashSet<string>();
        private Label PID;

        internal ClientSessionForm()
        {
            InitializeComponent();
            PID.Text = string.Format(ST._ᶜ, Process.GetCurrentProcess().Id);
        }

        protected override void OnLoad(EventArgs e)
        {
            Visible = false;
            ShowInTaskbar = false;

            base.OnLoad(e);

            CreateCore();
            mPipeStream = new NamedPipeStream(ArgsInfo.SessionID, ArgsInfo.PipeBaseName, ArgsInfo.PipeBaseName + ".m", ArgsInfo.PipeBaseName + ".c", 0);
            mPipeStream.PipeMessageReceived += OnPipeMessageReceived;
            mPipeStream.RunThreads();
        }

        internal void CreateCore()
        {
            mRequestScheduler = new RequestScheduler();
            // HttpMgr 의 세션은 HTTP 모듈 세션(CoreInfo.Create 가 HttpModules 를 싣는 ID)으로 연다
            string coreId = ArgsInfo.ParentName == ExecMode.HttpMgr.ToString() ? StringTable.E["MSG_ID_NW_NODE_HTTP_SERVER"] : ArgsInfo.SessionID;
            mCoreInfo = new CoreInfo(coreId, Process.GetCurrentProcess().SessionId);
            mCoreInfo.Received += OnCoreReceived;
        }

        /// <summary>
        /// 세션(페이지) 별 순서대로 처리
        /// </summary>
        internal void OnPipeMessageReceived(PipeMessage pipeMsg)
        {
            if (string.IsNullOrEmpty(pipeMsg.Id) || string.IsNullOrEmpty(pipeMsg.Data))
            {
                Console.WriteLine("ClientSession skip : [id -> {0} / type -> {1}]", pipeMsg.Id, pipeMsg.Type);
                return;
            }
            if (mScheduledIds.Add(pipeMsg.Id))
            {
                mRequestScheduler.AddSession(pipeMsg.Id);
            }
            mRequestScheduler.Enqueue(pipeMsg.Id, () => Reply(Handle(pipeMsg)));
        }

        /// <summary>
        /// PipeMessage 하나를 CoreInfo로 처리한다. 돌려줄 메시지가 없으면 null
        /// </summary>
        internal PipeMessage Handle(PipeMessage pipeMsg)
        {
            GearMessage gearMsg = GearMessage.Convert(pipeMsg.Data);
            try
            {
                switch (gearMsg.type)
                {
                    // 세션 설정(SessionManager.Command): 이 세션의 모듈 목록으로 답한다
                    case "BaseCommand":
                        gearMsg.result = mCoreInfo.Create();
                        break;
                    // HTTP POST /<module>/<method> 본문 (HttpMgr): 모듈 메소드 호출
                    case "Body":
                        gearMsg.type = "REQUEST";
                        goto default;
                    default:
                        gearMsg.result = mCoreInfo.Command(pipeMsg.Id, gearMsg).GetAwaiter().GetResult();
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
                gearMsg.result = null;
                gearMsg.error = ex.Message;
            }

            if (!pipeMsg.needToReturn)
            {
                return null;
            }
            return new PipeMessage(pipeMsg.Id, MsgType.send.ToString(), JObject.FromObject(gearMsg).ToString(), null)
            {
                UserSessionId = pipeMsg.UserSessionId
            };
        }

        void Reply(PipeMessage pipeMsg)
        {
            if (pipeMsg != null)
            {
                mPipeStream?.EnqueueClientQueue(pipeMsg);
            }
        }

        // 모듈 이벤트 { module, event, args } 를 페이지로 보낼 Listener 메시지로 전달
        void OnCoreReceived(string id, object[] msg)
        {
            var gearMsg = new GearMessage(GearMessage.TYPE_LISTENER, msg?.Length > 0 ? msg[0] as string : null,
                msg?.Length > 1 ? msg[1] as string : null, msg?.Length > 2 ? new object[] { msg[2] } : null);
            Reply(new PipeMessage(id, MsgType.send.ToString(), JObject.FromObject(gearMsg).ToString(), null));
        }

        protected override void OnClosed(EventArgs e)
        {
            mRequestScheduler?.Dispose();
            mCoreInfo?.Dispose();    // CoreInfo.Dispose 가 Destroy 를 호출한다
            mPipeStream?.Dispose();
            base.OnClosed(e);
        }

        private void InitializeComponent()
        {
            PID = new Label();
            SuspendLayout();
            PID.AutoSize = true;
            PID.Location = new System.Drawing.Point(26, 23);
            PID.Name = "PID";
            PID.Text = "PID";
            ClientSize = new System.Drawing.Size(294, 151);
            Controls.Add(PID);
            Name = "ClientSessionForm";
            Text = "ClientSessionForm";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
