/*
 * Holds one message whose payload can be text, raw bytes or both, marked Serializable for .NET
 * serialization; the constructor derives the payload flags from its arguments.
 */
using System;

namespace Dalveren.Common {
    [Serializable]
    public class PipeMessage {
        public string Id;
        public string Type;
        public Boolean IsText;
        public string Data;
        public Boolean IsRaw;
        public Byte[] RawData;
        public int UserSessionId;
        public Boolean needToReturn;

        /// <summary>
        /// Null data becomes an empty string, which leaves IsText false; UserSessionId starts at -1
        /// and needToReturn at true.
        /// </summary>
        public PipeMessage(string id = null, string type = null, string data = null, Byte[] rawData = null) {
            Id = id;
            Type = type;
            Data = data == null ? string.Empty : data;
            IsText = String.IsNullOrEmpty(Data) ? false : true;
            RawData = rawData;
            IsRaw = RawData == null ? false : true;
            UserSessionId = -1;
            needToReturn = true;
        }

        // Event handlers
        public delegate void PipeMessageReceivedEventHandler(PipeMessage pipeMsg);
    }
}
