using System;
using System.IO;

namespace Dalveren.WGear
{
    /// <summary>
    /// 최초 실행 상태 (작업 폴더의 표시 파일이 없으면 최초 실행)
    /// </summary>
    internal static class FirstRun
    {
        internal const string FILE_NAME = "FirstRun";

        /// <summary>
        /// 이번 실행이 최초 실행인지 여부
        /// </summary>
        internal static bool IsFirstRun { get; private set; }

        /// <summary>
        /// 최초 실행 상태를 초기화한다. 표시 파일이 없으면 최초 실행으로 보고 표시 파일을 만든다.
        /// </summary>
        internal static void InitState()
        {
            string path = Path.Combine(ArgsInfo.WorkingDirectory ?? Directory.GetCurrentDirectory(), FILE_NAME);

            IsFirstRun = !File.Exists(path);
            if (IsFirstRun == false) return;

            try
            {
                File.WriteAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                Console.WriteLine("First run : {0}", path);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
            }
        }
    }
}
