/*
 * The shape of JSON messages embedded in log lines, used for filtering. Convert parses text into
 * this shape; empty or unparsable input yields an instance with an empty module, which makes
 * DalverenConsole.TryApplyFilter skip filtering. JSON properties without a matching field are
 * discarded.
 */
using Newtonsoft.Json.Linq;
using System;

namespace Dalveren.Log
{
    class WGearMessage
    {
        public string type;         //메시지 구분(req : 요청, data : 송신데이터, ack : 응답)
        public string module;
        public string method;       //serviceName
        public object[] args;       //송신 데이터
        public object options;
        public object result;       //수신 데이터
        public object error;

        internal WGearMessage()
        {
            this.type = string.Empty;
            this.module = string.Empty;
            this.method = string.Empty;
            this.args = null;
            this.options = null;
            this.result = null;
            this.error = null;
        }

        internal static WGearMessage Convert(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return new WGearMessage();
            }

            try
            {
                // A top-level JSON value that is not an object makes Parse throw, and the catch
                // returns an empty instance.
                return JObject.Parse(data).ToObject<WGearMessage>();
            }
            catch
            {
                return new WGearMessage();
            }
        }
    }
}
