using System;
using System.Collections.Generic;
using System.Linq;
using Dalveren.Log;

namespace Dalveren.WGear
{
    /// <summary>
    /// WGear 로그 (Dalveren.Log.DalverenConsole 에 넘긴다)
    /// </summary>
    internal static class GearConsole
    {
        /// <summary>
        /// 설정에 따라 로그를 시작한다. logDate 가 있으면 부모 프로세스와 같은 날짜 폴더에 쓴다.
        /// </summary>
        internal static void StartLog(string logDate)
        {
            if (Config.Log == null || Config.Log.Enabled == false)
            {
                return;
            }

            DalverenConsole.Level = Config.Log.Level;
            DalverenConsole.DaysOfDeletion = Config.Log.DaysOfDeletion;
            DalverenConsole.LogDir = System.IO.Path.Combine(ArgsInfo.WorkingDirectory, string.IsNullOrEmpty(Config.Log.Dir) ? "log" : Config.Log.Dir);
            if (Config.Log.GroupByDate == false)
            {
                DalverenConsole.DateFolder = null;
            }
            else if (string.IsNullOrEmpty(logDate) == false)
            {
                DalverenConsole.DateFolder = "'" + logDate + "'";
            }

            Dictionary<string, object> moduleFilters = Config.ExternModules.Modules
                .Where(x => x.Value.Log != null)
                .ToDictionary(x => x.Key, x => (object)new { Log = x.Value.Log });

            DalverenConsole.StartLog(null, null, null, Config.Log.Encrypt, Config.Log.Encrypt, moduleFilters, Config.Log);
        }

        internal static void WriteLog(LogLevel level, string msg)
        {
            DalverenConsole.WriteLog(level, msg);
        }

        /// <summary>
        /// 웹 페이지의 콘솔 로그를 웹 로그에 쓴다
        /// </summary>
        internal static void ConsoleCommand(string id, string method, object[] args)
        {
            string text = args == null ? string.Empty : string.Join(" ", args.Select(x => x?.ToString()));
            Console.WriteLine("[WBrowserConsole][{0}][{1}] {2}", id, method, text);
        }

        internal static void SystemInformation(LogLevel level)
        {
            DalverenConsole.WriteLog(level, string.Format("OS[{0}] 64Bit[{1}] CLR[{2}] Machine[{3}] User[{4}]",
                Environment.OSVersion, Environment.Is64BitProcess, Environment.Version, Environment.MachineName, Environment.UserName));
        }

        internal static void WGearInformation(LogLevel level)
        {
            DalverenConsole.WriteInformation(Config.MainSolution.ToString(), Config.Project, Config.OpMode.ToString(), Config.Version, ArgsInfo.ExecMode.ToString(),
                Config.ExternModules.Keys.Cast<string>().ToArray());
        }
    }
}
