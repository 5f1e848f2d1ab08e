using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Authentication;
using Dalveren.Config;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dalveren.WGear
{
    /// <summary>
    /// WGear 설정 (작업 폴더의 WGear.json)
    /// </summary>
    internal static class Config
    {
        internal const string FILE_NAME = "WGear.json";

        internal static string Project = string.Empty;
        internal static MainSolution MainSolution = MainSolution.WGear;
        internal static OpMode OpMode = OpMode.None;
        internal static ProcessType ProcessType = ProcessType.UserApp;
        internal static bool IsAdmin = false;
        internal static bool ShowDuplicateRunMessageBox = true;
        internal static bool PrecreatedSessionInfo = false;
        internal static string[] SslProtocols = new SocketSetting().SslProtocols;

        internal static LogSetting Log = new LogSetting();
        internal static RetrySetting Retry = new RetrySetting();
        internal static WhiteDomainSetting WhiteDomain = new WhiteDomainSetting();
        internal static PipeSetting AgentPipe = null;
        internal static DistributionSetting Distribution = null;

        internal static Dictionary<string, SocketSetting> HttpServerList = new Dictionary<string, SocketSetting>();
        internal static Dictionary<string, SocketSetting> WebSocketServerList = new Dictionary<string, SocketSetting>();
        internal static ExternModuleList ExternModules = new ExternModuleList();

        /// <summary>
        /// 웹 페이지가 호출할 수 있는 모듈 (설정된 모듈)
        /// </summary>
        internal static Dictionary<string, ExternModule> WhiteList
        {
            get { return ExternModules.Modules; }
        }

        /// <summary>
        /// 프로그램 버전
        /// </summary>
        internal static string Version
        {
            get { return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion; }
        }

        /// <summary>
        /// SslProtocols 에 적힌 프로토콜
        /// </summary>
        internal static SslProtocols RealSslProtocols
        {
            get
            {
                SslProtocols result = System.Security.Authentication.SslProtocols.None;
                foreach (string name in SslProtocols ?? new string[0])
                {
                    if (Enum.TryParse(name, true, out SslProtocols protocol)) result |= protocol;
                }
                return result;
            }
        }

        internal static string Encrypt(string value)
        {
            return Dalveren.Secure.SecureAgent.EncryptString(value);
        }

        internal static string Decrypt(string value)
        {
            return Dalveren.Secure.SecureAgent.DecryptString(value);
        }

        /// <summary>
        /// 작업 폴더의 설정 파일을 읽는다
        /// </summary>
        internal static ConfigStatus LoadConfig()
        {
            string path = Path.Combine(ArgsInfo.WorkingDirectory ?? Directory.GetCurrentDirectory(), FILE_NAME);
            if (!File.Exists(path))
            {
                Console.Error.WriteLine("Config file is not exist : {0}", path);
                return ConfigStatus.NO_FILE;
            }

            JObject json;
            try
            {
                json = JObject.Parse(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return ConfigStatus.INVALID_FORMAT;
            }
            return SetConfig(json);
        }

        /// <summary>
        /// JSON 설정을 적용한다
        /// </summary>
        internal static ConfigStatus SetConfig(JObject json)
        {
            try
            {
                JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings() { ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor });

                Project = Get(json, "Project", serializer, Project);
                MainSolution = Get(json, "MainSolution", serializer, MainSolution);
                OpMode = Get(json, "OpMode", serializer, OpMode);
                ProcessType = Get(json, "ProcessType", serializer, ProcessType);
                IsAdmin = Get(json, "IsAdmin", serializer, IsAdmin);
                ShowDuplicateRunMessageBox = Get(json, "ShowDuplicateRunMessageBox", serializer, ShowDuplicateRunMessageBox);
                PrecreatedSessionInfo = Get(json, "PrecreatedSessionInfo", serializer, PrecreatedSessionInfo);
                SslProtocols = Get(json, "SslProtocols", serializer, SslProtocols);
                Log = Get(json, "Log", serializer, Log);
                Retry = Get(json, "Retry", serializer, Retry);
                WhiteDomain = Get(json, "WhiteDomain", serializer, WhiteDomain);
                AgentPipe = Get(json, "AgentPipe", serializer, AgentPipe);
                Distribution = Get(json, "Distribution", serializer, Distribution);
                HttpServerList = Get(json, "HttpServerList", serializer, new Dictionary<string, SocketSetting>());
                WebSocketServerList = Get(json, "WebSocketServerList", serializer, new Dictionary<string, SocketSetting>());

                ExternModules = new ExternModuleList();
                foreach (var item in Get(json, "ExternModules", serializer, new Dictionary<string, ExternModule>()))
                {
                    if (string.IsNullOrEmpty(item.Value.Name)) item.Value.Name = item.Key;
                    ExternModules.Add(item.Key, item.Value);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return ConfigStatus.INVALID_VALUE;
            }
            return ConfigStatus.SUCCESS;
        }

        private static T Get<T>(JObject json, string key, JsonSerializer serializer, T defaultValue)
        {
            JToken token = json[key];
            return (token == null || token.Type == JTokenType.Null) ? defaultValue : token.ToObject<T>(serializer);
        }
    }
}
