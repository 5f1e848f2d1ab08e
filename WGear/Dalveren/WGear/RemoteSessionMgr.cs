using System;
using System.Collections.Concurrent;

namespace Dalveren.WGear
{
    /// <summary>
    /// 원격지 주소로 Init 한 세션을 RemoteClient 로 원격 서버에 이어 주고, 양방향으로 메시지를 전달한다.
    /// </summary>
    internal class RemoteSessionMgr : IDisposable
    {
        private ConcurrentDictionary<string, RemoteClient> mClients = new ConcurrentDictionary<string, RemoteClient>();

        private WebsocketEvent.OpenEventHandler mOpen;
        private WebsocketEvent.StringMessageEventHandler mStringMessage;
        private WebsocketEvent.BinaryMessageEventHandler mBinaryMessage;
        private WebsocketEvent.CloseEventHandler mClose;
        private WebsocketEvent.ErrorEventHandler mError;

        internal RemoteSessionMgr(WebsocketEvent.OpenEventHandler open,
            WebsocketEvent.StringMessageEventHandler stringMessage,
            WebsocketEvent.BinaryMessageEventHandler binaryMessage,
            WebsocketEvent.CloseEventHandler close,
            WebsocketEvent.ErrorEventHandler error)
        {
            mOpen = open;
            mStringMessage = stringMessage;
            mBinaryMessage = binaryMessage;
            mClose = close;
            mError = error;
        }

        /// <summary>
        /// 원격 서버에 연결하고 받은 Init 메시지(json)를 그대로 넘긴다.
        /// </summary>
        internal void Add(string id, string url, string hash, string json)
        {
            Remove(id);

            var client = new RemoteClient(id);
            client.Open += mOpen;
            client.StringMessage += mStringMessage;
            client.BinaryMessage += mBinaryMessage;
            client.Close += mClose;
            client.Error += mError;
            client.Connect(url, hash);
            mClients[id] = client;
            client.Send(json);
        }

        internal bool IsContains(string id)
        {
            return id != null && mClients.ContainsKey(id);
        }

        internal void SendMessage(string id, string msg)
        {
            RemoteClient client;
            if (mClients.TryGetValue(id, out client))
            {
                client.Send(msg);
            }
        }

        internal void Remove(string id)
        {
            RemoteClient client;
            if (id != null && mClients.TryRemove(id, out client))
            {
                client.Dispose();
            }
        }

        public void Dispose()
        {
            foreach (var id in mClients.Keys)
            {
                Remove(id);
            }
        }
    }
}
