using System.Collections.Generic;
using WGearMain;

namespace Dalveren.WGear
{
    /// <summary>
    /// 로그와 프로세스 실행에 쓰는 문자열
    /// </summary>
    internal static class StringResource
    {
        internal const string WGEARX86 = "WGearX86";
        internal const string WGEAR_CAN_NOT_BE_RUNNING_DUE_TO = "WGear can not be running due to the retry count [{0}]";
        internal const string NOT_IN_ADMINISTRATOR_MODE_RUN_WITH_ADMIN = "Not in administrator mode. Run with administrator privileges : {0}";
        internal const string RUNAS = "runas";
        internal const string WGEAR_IS_ALREADY_RUNNING_IN_EXEC_MODE = "WGear is already running. ExecMode[{0}]";
        internal const string COLON_WITH_SPACE = " : \"";
        internal const string DOUBLE_QUOTATION = "\"";
        internal const string NEW_PROCESS_STARTUP = "==================== New process startup ====================";
        internal const string PROCESS_INFO = "SessionId[{0}] WGearSessionId[{1}] ProcessId[{2}] UserName[{3}]";
        internal const string EXECUTABLE_PATH = "ExecutablePath";
        internal const string DATE_FORMAT = "yyyy-MM-dd";
        internal const string LICENSE_IS_INVALID = "License is invalid [{0}]";
        internal const string DETECT_PORT_MESSAGE = "{0} (the server port may be in use)";
        internal const string WITH_MONITOR = "Monitor";
    }

    /// <summary>
    /// 기본 명령 처리 문자열
    /// </summary>
    internal static class WGearResource
    {
        internal const string ERROR_BASE_COMMAND_01 = "{0}.{1} is not allowed for this domain";
    }

    /// <summary>
    /// 쿠키 이름 (숨겨진 문자열)
    /// </summary>
    internal static class Let
    {
        internal static readonly string COOKIE_PAPER_MODULE_KEY = StringDecryptor.D("");
        internal static readonly string COOKIE_PAPER_MODULE_PORT = StringDecryptor.D("");
    }

    /// <summary>
    /// 폼 문자열 (숨겨진 문자열)
    /// </summary>
    internal static class ST
    {
        internal static readonly string _ᶜ = StringDecryptor.D("");
        internal static readonly string _ᶠ = StringDecryptor.D("");
    }

    /// <summary>
    /// 세션 관리자와 서버의 문자열 테이블 (E : 메시지와 ID, M : 모듈)
    /// </summary>
    internal static class StringTable
    {
        internal static readonly Dictionary<string, string> E = new Dictionary<string, string>()
        {
            { "ERR_CREATE_SERVER_INSTANCE_FAILED", "Failed to create the server instance" },
            { "ERR_SERVER_START_FAILED", "Failed to start the server" },
            { "MSG_WEBSOCKET_OPEN", "[WebSocket] Open Id[{0}] UserSessionId[{1}] Process[{2}] Port[{3}]" },
            { "MSG_OPEN_PROCESS_INFO", "[WebSocket] Client process [{0}] ({1})" },
            { "MSG_WEBSOCKET_RECEIVE_MESSAGE", "[WebSocket] Receive Id[{0}] UserSessionId[{1}] Message[{2}]" },
            { "MSG_WEBSOCKET_ERROR_MESSAGE", "[WebSocket] Error Id[{0}] UserSessionId[{1}] Message[{2}]" },
            { "MSG_WEBSOCKET_CLOSE", "[WebSocket] Close Id[{0}] UserSessionId[{1}] Reason[{2}]" },
            { "ERR_QUEUEMONITOR", "Request queue error Id[{0}] : {1}" },
            { "MSG_SEND_MSG_TO", "Send message to Id[{0}] UID[{1}]" },
            { "MSG_CHECK_PROCESS", "Check allowed process [" },
            { "MSG_CHECK_PROCESS2", "]" },
            { "ERR_CHECK_PROCESS", "Failed to check the process of Id[{0}] : {1}" },
            { "MSG_ID_NW_NODE_WS_SERVER", "00" },
            { "MSG_ID_NW_NODE_HTTP_SERVER", "01" },
            { "CMD_CHECK_CONNECTION", "CheckConnection" },
            { "CMD_CLOSE_CONNECTION", "CloseConnection" },
            { "CMD_RECEIVE", "Receive" },
            { "MSG_ID_DALVEREN_SDK", "REQUEST" },
            { "MSG_ID_IWD_COMMON", GearMessage.MODULE_WGEARBASE },
        };

        internal static readonly Dictionary<string, string> M = new Dictionary<string, string>()
        {
            { "MODULE_EVENTFX", GearMessage.EVENT_WGEARMESSAGE },
        };
    }
}

namespace Dalveren.WGear.Properties
{
    /// <summary>
    /// 사용자에게 보이는 메시지
    /// </summary>
    internal static class Resources
    {
        internal const string WGEARX86_CAN_NOT_BE_RUN_ALONE = "WGearX86 can not be run alone.";
        internal const string WGEAR_CAN_NOT_BE_RUN_ALONE = "WGear can not be run alone in service mode.";
        internal const string WGEAR_CANNOT_BE_RUNNING = "WGear cannot be running.";
        internal const string WGEAR_IS_ALREADY_RUNNING = "WGear is already running.";
        internal const string CONFIG_IS_INVALID = "The configuration is invalid";
        internal const string LICENSE_HAS_EXPIRED = "The license has expired.";
        internal const string LICENSE_IS_INVALID = "The license is invalid";
        internal const string LICENSE_WILL_EXPIRE_SOON = "The license will expire soon. {0}";
        internal const string ERROR_OCCURRED_WHILE_EXECUTING_WGEAR = "An error occurred while executing WGear.";
    }
}
