/*
 * Holds the JSON message exchanged between modules (type, module, method, args, options, result,
 * error) and the Newtonsoft helpers around it. Convert turns incoming text into a GearMessage. It
 * first expects args as a JSON array. When that deserialization throws, it retries through
 * FakeGearMessage, which reads args as an object keyed "0", "1" and so on. AddJson builds loosely
 * typed JObject payloads. GetValue reads them back and unwraps the args array into plain object
 * arrays.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Dalveren.WGear
{
    [Serializable]
    class GearMessage
    {
        #region Declarations
        internal const string TYPE_CONFIG = "Config";               // 환경 파일 Getter, Setter
        internal const string TYPE_CONSOLE = "Console";             // Console System.Out, System.Error 접근
        internal const string TYPE_LOADLIBRARY = "LoadLibrary";     // dll library 동적 로딩
        internal const string TYPE_FREELIBRARY = "FreeLibrary";     // dll library 메모리 해제
        internal const string TYPE_GETPROPERTY = "GetProperty";     // properties getter
        internal const string TYPE_SETPROPERTY = "SetProperty";     // properties setter
        internal const string TYPE_FUNCTION = "Function";           // function
        internal const string TYPE_ADDEVENT = "AddEvent";           // event addListener - 클라이언트에 이벤트 전파
        internal const string TYPE_REMOVEEVENT = "RemoveEvent";     // event removeListener - 클라이언트에 이벤트 전파
        internal const string TYPE_LISTENER = "Listener";           // This message is listener.
        
        //Fields
        internal const string _ARGS = "args";                        // GearMessage args

        //Modules
        internal const string MODULE_WGEARBASE = "WGearBase";    // WGearBase Module

        //Methods
        internal const string METHOD_INIT = "Init";              // Init
        internal const string METHOD_SETUID = "SETUID";          // SetUID
        internal const string METHOD_GETUID = "GETUID";          // GetUID
        internal const string METHOD_GETUIDLIST = "GETUIDLIST";  // GetUIDList
        internal const string METHOD_GETCONNECTEDLIST = "GETCONNECTEDLIST";  // GetConnectedList
        internal const string METHOD_SEND = "SEND";              // Send
        
        //Events
        internal const string EVENT_WGEARMESSAGE = "WGearMessage";     //Events.WGEARMESSAGE
        #endregion
        public string type;         //지정된 명령(LoadLibrary, FreeLibrary, Function, GetProperty, SetProperty, Event, Listener)
        public string module;       //module name
        public string method;       //method name
        public object[] args;        //call module.method and target module.method input value
        public object options;       //source send option
        public object result;        //target to source result Data
        public object error;         //target to source error Data

        /// <summary>
        /// Convert uses this for empty input. C# prefers the overload without optional parameters,
        /// so new GearMessage() lands here and gives empty strings rather than the nulls the other
        /// constructor defaults to.
        /// </summary>
        internal GearMessage()
        {
            this.type = string.Empty;
            this.module = string.Empty;
            this.method = string.Empty;
            this.args = null;
            this.options = null;
            this.result = null;
            this.error= null;
        }

        /// <summary>
        /// Every parameter defaults to null, so any field not passed stays null. Convert's fallback
        /// path uses this to copy a FakeGearMessage field by field.
        /// </summary>
        internal GearMessage(string _type = null, string _module = null, string _method = null, object[] _args = null, object _options = null, object _result = null, object _error = null)
        {
            this.type = _type;
            this.module = _module;
            this.method = _method;
            this.args = _args;
            this.options = _options;
            this.result = _result;
            this.error = _error;
        }

        /// <summary>
        /// Null or empty input returns a message with empty type, module and method. Nothing
        /// catches an exception raised inside the catch block, so text that fails both parses
        /// throws to the caller.
        /// </summary>
        internal static GearMessage Convert(string data)
        {
            if (string.IsNullOrEmpty(data)) { return new GearMessage(); }

            try
            {
                // This throws when args is present but is not a JSON array, for example
                // {"args":{"0":"a"}}, and control then moves to the fallback below.
                return JObject.Parse(data).ToObject<GearMessage>();
            }
            catch
            {
                // The text is parsed a second time here, now reading args as a JSON object. If
                // args is absent at this point it stays null and ToGearMessage throws.
                FakeGearMessage msg = JObject.Parse(data).ToObject<FakeGearMessage>();                
                return FakeGearMessage.ToGearMessage(msg);
            }
        }

        /// <summary>
        /// Writes value under key in json_object, creating a JObject when json_object is null. It
        /// returns true on success and never returns false, because every failure is rethrown. An
        /// empty key with a non-null value replaces json_object with the value's own token, so
        /// json_object may end up a JArray or JValue. A non-empty key overwrites an existing
        /// property or adds a new one. A null value stores a JSON null under the key.
        /// </summary>
        internal static bool AddJson(ref object json_object, string key, object value)
        {
            if (json_object == null) { json_object = new JObject(); }
            try
            {
                if (value != null)
                {
                    if (string.IsNullOrEmpty(key))
                    {
                        json_object = null;
                        json_object = JToken.FromObject(value);
                    }
                    else if (((JObject)json_object)[key] != null) { ((JObject)json_object)[key] = JToken.FromObject(value); }
                    else { ((JObject)json_object).Add(key, JToken.FromObject(value)); }
                }
                else
                {
                    if (((JObject)json_object)[key] != null) { ((JObject)json_object)[key] = null; }
                    else { ((JObject)json_object).Add(key, null); }
                }
            }
            catch (Exception exc)
            {
                Console.Error.WriteLine(exc.Message);
                Console.Error.WriteLine(exc.StackTrace);
                // Errors, including the invalid cast when json_object is not a JObject, are logged
                // to stderr. They are then rethrown as a new Exception whose message names only
                // the value's type, e.g. JSON_OBJ_ADD_FAIL[String].
                throw new Exception("JSON_OBJ_ADD_FAIL[" + (value == null ? "null" : value.GetType().Name) + "]");
            }
            return true;
        }

        /// <summary>
        /// For the "args" key the token is copied into an object[]. Any element that is itself a
        /// JArray becomes an object[] one level deep, so [1,[2,3]] gives {1, {2,3}}, while deeper
        /// arrays stay JArray. A missing or JSON-null args gives null. Any other key returns the
        /// raw JToken, or null when it is absent.
        /// </summary>
        internal static object GetValue(object json_object, string Key)
        {
            if (json_object == null) { return null; }

            JToken token = null;
            object result = null;

            if (Key == "args")
            {
                token = ((JObject)json_object)[Key];
                if (token == null || token.Type == JTokenType.Null) { return result; }

                object[] tmpResult = token.ToObject<object[]>();
                for ( int i = 0 ; i < tmpResult.Length ; i++ )
                {
                    if ( tmpResult[i] is JArray )
                    {
                        tmpResult[i] = ((JToken)tmpResult[i]).ToObject<object[]>();
                    }
                }
                result = tmpResult;
            }
            else
            {
                result = ((JObject)json_object)[Key];
            }

            return result;
        }
    }

    /// <summary>
    /// Same fields as GearMessage, except that args is a JObject, so it accepts messages that send
    /// args as an object with index keys instead of an array.
    /// </summary>
    class FakeGearMessage
    {
        public string type;         //지정된 명령(LoadLibrary, FreeLibrary, Function, GetProperty, SetProperty, Event, Listener)
        public string module;       //module name
        public string method;       //method name
        public JObject args;        //call module.method and target module.method input value
        public object options;       //source send option
        public object result;        //target to source result Data
        public object error;         //target to source error Data

        internal FakeGearMessage()
        {
            this.type = string.Empty;
            this.module = string.Empty;
            this.method = string.Empty;
            this.args = null;
            this.options = null;
            this.result = null;
            this.error = null;
        }

        /// <summary>
        /// Reads args["0"] through args[Count-1] in order, where Count is the number of properties.
        /// For example {"0":"a","1":5} gives {"a", 5} as JToken values, while {"0":"a","x":1} gives
        /// {"a", null} because key "1" is missing and "x" is never read. A null args throws.
        /// </summary>
        internal static GearMessage ToGearMessage(FakeGearMessage fakeGearMsg)
        {
            List<object> parameters = new List<object>();
            int j = 0;
            for (; j < fakeGearMsg.args.Count; j++)
            {
                parameters.Add(fakeGearMsg.args[j + ""]);
            }
            return new GearMessage(fakeGearMsg.type, fakeGearMsg.module, fakeGearMsg.method, parameters.ToArray(), fakeGearMsg.options, fakeGearMsg.result, fakeGearMsg.error);
        }
    }
}
