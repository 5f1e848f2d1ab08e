/*
 * A level and text pair sent through Console.WriteLine so that DalverenStringWriter logs it at
 * that level.
 */
using Dalveren.Log;

namespace Dalveren.Log
{
    class LogMessage
    {
        internal LogLevel level;
        internal string value = string.Empty;
    }
}
