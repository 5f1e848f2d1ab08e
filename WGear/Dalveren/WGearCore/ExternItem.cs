namespace Dalveren.WGearCore
{
    /// <summary>
    /// 확장 종류
    /// </summary>
    internal enum ExternFamily
    {
        EXTERN_SERVICE,
        EXTERN_DEVICE,
        EXTERN_VIRTUAL
    }

    /// <summary>
    /// 확장 라이브러리 형태
    /// </summary>
    internal enum ExternLevel
    {
        none,
        LIBRARY_MANAGED,
        OBJECT_MANAGED,
        LIBRARY_ASSEMBLY,
        LIBRARY_UNMANAGED
    }

    /// <summary>
    /// 확장 폼의 로딩 상태 (NONE : 로딩 중)
    /// </summary>
    internal enum ModuleStatus
    {
        NONE,
        TRUE,
        FALSE
    }

    /// <summary>
    /// 코어 처리 결과
    /// </summary>
    public enum WgearError
    {
        SUCCESS,
        FAIL,
        FAIL_MODULE,
        FAIL_ARG_NULL,
        FAIL_INTERFACE
    }

    /// <summary>
    /// 확장 설정 정보
    /// </summary>
    internal struct ExternItem
    {
        internal ExternFamily Family;
        internal ExternLevel Level;
        internal string Path;
        internal string LibName;

        internal ExternItem(ExternFamily family, ExternLevel level, string path, string libName)
        {
            Family = family;
            Level = level;
            Path = path;
            LibName = libName;
        }
    }
}
