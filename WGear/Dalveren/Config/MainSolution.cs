/*
 * Enumerates four solution kinds; WMatrix is the default value 0.
 */
namespace Dalveren.Config
{
    public enum MainSolution
    {
        WMatrix,
        WGear,
        WBrowser,
        WEdgeManager
    }
}
