/*
 * DalverenConsole.Log keeps lines at or above Level; All passes everything.
 */
namespace Dalveren.Log
{
    public enum LogLevel
    {
        Debug = 0,
        Info = 1,
        Error = 2,
        All = -1
    }
}
