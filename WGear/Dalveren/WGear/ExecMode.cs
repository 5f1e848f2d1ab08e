namespace Dalveren.WGear
{
    /// <summary>
    /// 실행 모드 (인자 ExecMode=값)
    /// </summary>
    internal enum ExecMode
    {
        WGearMain,
        SingleWGearMain,
        HttpMgr,
        WebSocketMgr,
        ClientSession,
        ServiceServerMgr,
        ServiceMonitor,
        SingleServerMgr,
        EnvironmentMgr
    }

    /// <summary>
    /// 인자 이름 (이름=값)
    /// </summary>
    internal static class Parameter
    {
        internal const string ExecMode = "ExecMode";
        internal const string ParentId = "ParentId";
        internal const string ParentHandle = "ParentHandle";
        internal const string RetryCnt = "RetryCnt";
        internal const string LogDate = "LogDate";
        internal const string PipeBaseName = "PipeBaseName";
        internal const string WorkingDirectory = "WorkingDirectory";
        internal const string SessionId = "SessionId";
        internal const string ParentName = "ParentName";
        internal const string WSS = "WSS";
        internal const string WS = "WS";
        internal const string Https = "Https";
        internal const string Http = "Http";
    }

    /// <summary>
    /// 라이선스 상태
    /// </summary>
    internal enum LicenseStatus
    {
        NoFile,
        InvalidData,
        Expired,
        ExpireSoon,
        InvalidProject,
        TemporaryRegistered,
        FullRegistered,
        Error
    }

    /// <summary>
    /// 설정 파일 로딩 결과
    /// </summary>
    internal enum ConfigStatus
    {
        NONE,
        SUCCESS,
        NO_FILE,
        INVALID_FORMAT,
        INVALID_VALUE
    }

    /// <summary>
    /// 모듈 로딩 상태
    /// </summary>
    internal enum ModuleState
    {
        Loading,
        Loaded,
        Closing,
        Closed
    }
}
