/*
 * Enumerates three build platforms; AnyCPU is the default value 0.
 */
namespace Dalveren.Config
{
    public enum PlatformType
    {
        AnyCPU,
        x86,
        x64
    }
}
