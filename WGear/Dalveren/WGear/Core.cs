using System;
using System.Globalization;

namespace Dalveren.WGear
{
    /// <summary>
    /// 코어 공통 값
    /// </summary>
    internal static class Core
    {
        /// <summary>
        /// 확장 모듈 이름의 접미사 (설정의 모듈 이름은 접미사 없이 쓰인다)
        /// </summary>
        internal const string EXTERN_MODULE_SUFFIX = "";
    }

    /// <summary>
    /// 모듈에 넘길 값을 형식에 맞게 바꾸는 확장 메소드 (바꿀 수 없으면 기본값)
    /// </summary>
    internal static class ObjectExtension
    {
        internal static int ParseInt32(this object value, int defaultValue)
        {
            try { return Convert.ToInt32(value, CultureInfo.InvariantCulture); }
            catch { return defaultValue; }
        }

        internal static double ParseDouble(this object value, double defaultValue)
        {
            try { return Convert.ToDouble(value, CultureInfo.InvariantCulture); }
            catch { return defaultValue; }
        }

        internal static float ParseFloat(this object value, float defaultValue)
        {
            try { return Convert.ToSingle(value, CultureInfo.InvariantCulture); }
            catch { return defaultValue; }
        }

        internal static bool ParseBool(this object value, bool defaultValue)
        {
            try { return Convert.ToBoolean(value, CultureInfo.InvariantCulture); }
            catch { return defaultValue; }
        }

        internal static string ParseString(this object value, string defaultValue)
        {
            return value == null ? defaultValue : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    internal partial class CoreInfo
    {
        // 숨겨진 문자열 (parseMS 로 풀리는 로그 형식: 내용은 남아 있지 않다)
        private const string StrC_1 = "";
        private const string StrC_2 = "";
        private const string StrC_4 = "";

        /// <summary>
        /// CommandSync 가 받는 GearMessage 형식 (열고 실행)
        /// </summary>
        private const string StrC_3 = "OPEN";

        /// <summary>
        /// 모듈을 열지 못해도 오류로 보지 않는 메소드 (GetCommandParameter 의 예외 메소드와 같다)
        /// </summary>
        private const string StrC_5 = "methodtest";
        private const string StrC_6 = "addCheckInfo";

        // 숨겨진 문자열 (열기 실패 메시지의 앞/뒤: 내용은 남아 있지 않다)
        private const string StrC_7 = "";
        private const string StrC_8 = "";

        /// <summary>
        /// 닫기 전에 모듈에서 부르는 메소드 이름과 경로 (숨겨진 문자열)
        /// </summary>
        private static readonly string _n = global::WGearMain.StringDecryptor.D("");
        private static readonly string _k = global::WGearMain.StringDecryptor.D("");

        /// <summary>
        /// 이벤트 해제 요청에 넣는 값 (등록 요청의 숨겨진 값과 짝)
        /// </summary>
        private object mCookie = global::WGearMain.StringDecryptor.D("");

        /// <summary>
        /// 숨겨진 메시지 문자열을 푼다
        /// </summary>
        private static string parseMS(string value)
        {
            return global::WGearMain.StringDecryptor.D(value);
        }
    }
}
