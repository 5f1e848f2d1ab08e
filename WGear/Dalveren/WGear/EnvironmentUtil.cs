using System;
using System.Collections.Generic;
using System.IO;

namespace Dalveren.WGear
{
    /// <summary>
    /// 모듈 경로(ExternModules Path)에서 %이름% 으로 쓰는 환경 변수
    /// </summary>
    internal static class EnvironmentUtil
    {
        /// <summary>
        /// WGear 작업 폴더
        /// </summary>
        internal const string WGEAR_HOME = "WGEAR_HOME";

        /// <summary>
        /// 설정할 환경 변수 (이름, 값)
        /// </summary>
        internal static Dictionary<string, string> GetEnvironmentVariables()
        {
            return new Dictionary<string, string>()
            {
                { WGEAR_HOME, ArgsInfo.WorkingDirectory ?? Directory.GetCurrentDirectory() },
            };
        }

        /// <summary>
        /// 현재 프로세스(와 하위 프로세스)의 환경 변수를 설정한다
        /// </summary>
        internal static void SetEnvironmentVariables()
        {
            foreach (var item in GetEnvironmentVariables())
            {
                Environment.SetEnvironmentVariable(item.Key, item.Value);
            }
        }
    }
}
