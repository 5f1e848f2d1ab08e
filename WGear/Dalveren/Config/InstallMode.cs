/*
 * Enumerates three install modes; InstallSetting defaults both of its modes to Auto.
 */
namespace Dalveren.Config
{
    public enum InstallMode
    {
        Manual,
        Auto,
        Silent
    }
}
