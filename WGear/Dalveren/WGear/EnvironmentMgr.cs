using System;

namespace Dalveren.WGear
{
    /// <summary>
    /// 실행 환경 설정 (ExecMode=EnvironmentMgr) : 모듈 경로가 쓰는 환경 변수를 사용자 환경 변수로 등록한다
    /// </summary>
    internal class EnvironmentMgr
    {
        internal void Start()
        {
            foreach (var item in EnvironmentUtil.GetEnvironmentVariables())
            {
                try
                {
                    Environment.SetEnvironmentVariable(item.Key, item.Value, EnvironmentVariableTarget.User);
                    Console.WriteLine("Environment variable {0}={1} ({2})", item.Key, Environment.GetEnvironmentVariable(item.Key, EnvironmentVariableTarget.User), EnvironmentVariableTarget.User);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                }
            }
        }
    }
}
