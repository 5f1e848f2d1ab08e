/*
 * Enumerates two update modes; AutoUpdate is the default value 0.
 */
namespace Dalveren.Config
{
    public enum UpdateMode
    {
        AutoUpdate,
        ManualUpdate
    }
}
