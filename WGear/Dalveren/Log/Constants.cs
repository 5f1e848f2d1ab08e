namespace Dalveren.Log
{
    class Constants
    {
        internal const string DateFolder = "yyyyMMdd";				//폴더생성시 하위디렉토리명
        internal const string DateFormat = "yyyy-MM-dd-HH-mm-ss";			//파일명 일자 포맷
        internal const string TimeFormat = "[yyyy/MM/dd HH:mm:ss.fff] ";		//로그줄 일자 포맷
        internal const string BrowserConsoleLog = "[WBrowserConsole]";
    }
}
