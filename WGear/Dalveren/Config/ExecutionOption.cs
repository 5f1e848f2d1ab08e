/*
 * Enumerates five execution choices; OnlyOne is the default value 0.
 */
namespace Dalveren.Config
{
    public enum ExecutionOption
    {
        OnlyOne,
        OnlyOnePerUrl,
        All,
        IgnoreApp,
        RestartApp
    }
}
