/*
 * Enumerates thirteen operating modes; None, value 0, is the default.
 */
namespace Dalveren.Config
{
    public enum OpMode
    {
        None,
        Dev,
        Demo,
        Test,
        Stage,
        QA,
        Edu,
        Prod,
        Op,
        Poc,
        DR,
        ProdT,
        PRJ,
    }
}
