using System;
using Dalveren.WGearCore;

namespace Dalveren.WGear
{
    internal partial class CoreInfo : IDisposable
    {
        #region # 델리게이트 설정 - OnReceivedEventHandler;

        /// <summary>
        /// 코어 모듈로부터 데이터를 수신했을 때 호출될 delegate handler.
        /// </summary>
        /// <param name="id">식별자</param>
        /// <param name="msg">수신한 메시지</param>
        internal delegate void OnReceivedEventHandler(string id, object[] msg);

        #endregion
    }
}
