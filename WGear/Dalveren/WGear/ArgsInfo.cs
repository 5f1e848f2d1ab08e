using System;

namespace Dalveren.WGear
{
    internal static class ArgsInfo
    {
        /// <summary>
        /// 실행 모드
        /// </summary>
        internal static ExecMode ExecMode;

        /// <summary>
        /// 부모 프로세스 ID
        /// </summary>
        internal static int ParentID;

        /// <summary>
        /// 비정상 종료 재실행 회수에 대한 카운트
        /// </summary>
        internal static int RetryCnt;

        /// <summary>
        /// 로그 폴더 일자
        /// </summary>
        internal static string LogDate;

        /// <summary>
        /// Named Pipe 이름으로 사용할 Base명
        /// </summary>
        internal static string PipeBaseName;

        /// <summary>
        /// 작업 폴더
        /// </summary>
        internal static string WorkingDirectory;

        /// <summary>
        /// WGear SSO 솔루션키
        /// </summary>
        internal static string SessionID;

        /// <summary>
        /// 부모 프로세스 명
        /// </summary>
        internal static string ParentName;

        /// <summary>
        /// WGear 보안서버
        /// </summary>
        internal static int WSS;

        /// <summary>
        /// WGear 보안웹 서버 포트
        /// </summary>
        internal static int WS;

        /// <summary>
        /// WGear Adminisrator에 대한 보안서버(https) 포트
        /// </summary>
        internal static int Https;

        /// <summary>
        /// WGear Modules에 대한 보안서버(http) 포트
        /// </summary>
        internal static int Http;
        
        /// <summary>
        /// 인자를 Parse한다.
        /// </summary>
        /// <param name="args">인자 리스트</param>
        internal static void Parse(string[] args)
        {
            ExecMode = ExecMode.WGearMain;
            WorkingDirectory = System.IO.Directory.GetCurrentDirectory();

            //입력된 인자가 없으면 Default 값으로 처리
            if (args == null || args.Length == 0) return;

            string[] units = null;
            foreach(string item in args)
            {
                units = item.Split('=');
                switch(units[0])
                {
                    case Parameter.ExecMode:
                        if (!Enum.TryParse<ExecMode>(units[1], true, out ExecMode)) ExecMode = ExecMode.WGearMain;
                        break;
                    case Parameter.ParentId:
                        ParentID = int.Parse(units[1]);
                        break;
                    case Parameter.ParentHandle:
                        ParentHandle = int.Parse(units[1]);
                        break;
                    case Parameter.RetryCnt:
                        RetryCnt = int.Parse(units[1]);
                        break;
                    case Parameter.LogDate:
                        LogDate = units[1];
                        break;
                    case Parameter.PipeBaseName:
                        PipeBaseName = units[1];
                        break;
                    case Parameter.WorkingDirectory:
                        WorkingDirectory = units[1];
                        break;
                    case Parameter.SessionId:
                        SessionID = units[1];
                        break;
                    case Parameter.ParentName:
                        ParentName = units[1];
                        break;
                    case Parameter.WSS:
                        WSS = int.Parse(units[1]);
                        break;
                    case Parameter.WS:
                        WS = int.Parse(units[1]);
                        break;
                    case Parameter.Https:
                        Https = int.Parse(units[1]);
                        break;
                    case Parameter.Http:
                        Http = int.Parse(units[1]);
                        break;
                }
            }

        }
        
        internal static int ParentHandle = -1;

        /// <summary>
        /// Argument를 문자열로 표현한다.
        /// </summary>
        /// <param name="args">인자 리스트</param>
        /// <returns>문자열</returns>
        internal static string ToString(string[] args)
        {
            System.Text.StringBuilder result = new System.Text.StringBuilder();

            result.AppendFormat("{0}:{1}", "ExecMode", ExecMode);
            result.AppendFormat("{0}:{1}", "LogDate", LogDate);
            if (RetryCnt > 0) result.AppendFormat("{0}:{1}", "RetryCnt", RetryCnt);

            //인자
            foreach(string arg in args)
            {
                if (arg.Contains(Parameter.SessionId)) continue;

                result.Append(arg + " ");
            }
            
            return result.ToString();
        }
    }
}
