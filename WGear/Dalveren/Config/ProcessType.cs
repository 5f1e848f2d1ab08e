/*
 * Enumerates four process kinds; NotDefined, value 0, is the unset type that ProcessInfo uses by
 * default.
 */
namespace Dalveren.Config
{
    public enum ProcessType
    {
        NotDefined,
        UserApp,
        AdminApp,
        Service
    }
}
