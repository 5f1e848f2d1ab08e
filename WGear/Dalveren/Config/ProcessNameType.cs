/*
 * Enumerates five process-name options; NameOnly is the default value 0.
 */
namespace Dalveren.Config
{
    public enum ProcessNameType
    {
        NameOnly,
        WithOpMode,
        WithProject,
        WithProjectAndOpMode,
        Custom,
    }
}
