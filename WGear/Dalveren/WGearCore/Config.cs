namespace Dalveren.WGearCore
{
    using System.Collections.Generic;

    /// <summary>
    /// 확장 설정 파일 구조 정의
    /// </summary>
    internal static class Config
    {
        #region ■ 확장 설정 파일 속성

        /// <summary>
        /// Attribute keys read from each entry in the add-on settings file.
        /// </summary>
        internal const string NAME = "Name";
        internal const string FILENAME = "FileName";
        internal const string PATH = "Path";
        internal const string LIBNAME = "LibName";
        
        #endregion

        #region ■ 설정

        /// <summary>
        /// 설정 정보(extern-config.xml)
        /// </summary>
        internal static List<Dictionary<string, string>> ExternList = null;

        /// <summary>
        /// 기본 홈(확장) 경로 : BIN
        /// </summary>
        internal static string HOME_PATH = string.Empty; 

        #endregion
    }
}
