/*
 * A StringWriter installed as Console.Out or Console.Error that keeps nothing itself: each
 * overridden Write or WriteLine hands its text to DalverenConsole.Log. The mode set at
 * construction decides the level: the error writer logs at Error, and the out writer logs at Debug
 * unless it receives a LogMessage, which carries its own level.
 */
using System.IO;
using Dalveren.Log;

namespace Dalveren.Log
{
    enum ConsoleMode
    {
        Out,
        Error
    }

    class DalverenStringWriter : StringWriter
    {
        ConsoleMode Mode;

        internal DalverenStringWriter(ConsoleMode mode)
        {
            Mode = mode;
        }

        /// <summary>
        /// A bare WriteLine logs the newline string as a Debug line in either mode.
        /// </summary>
        public override void WriteLine()
        {
            DalverenConsole.Log(this.NewLine);
        }

        /// <summary>
        /// Write and WriteLine act the same way, so text spread over several Write calls is logged
        /// as separate lines.
        /// </summary>
        public override void Write(string value)
        {

            if (Mode == ConsoleMode.Error)
            {
                DalverenConsole.Log(LogLevel.Error , value);
            }
            else
            {
                DalverenConsole.Log(value);
            }
        }

        public override void Write(object value)
        {
            if (value == null)
            {
                return;
            }
            // This is an exact type check; in Error mode it also overwrites the level on the
            // caller's LogMessage object.
            if (value.GetType() == typeof(LogMessage))
            {
                LogMessage msg = (LogMessage)value;
                if (Mode == ConsoleMode.Error)
                {
                    msg.level = LogLevel.Error;
                }
                DalverenConsole.Log(msg.level, msg.value);
            }
            else
            {
                DalverenConsole.Log(value.ToString());
            }
        }

        public override void WriteLine(string value)
        {
            if (Mode == ConsoleMode.Error)
            {
                DalverenConsole.Log(LogLevel.Error, value);
            }
            else
            {
                DalverenConsole.Log(value);
            }
        }

        public override void WriteLine(object value)
        {
            if (value == null)
            {
                WriteLine();
                return;
            }
            if (value.GetType() == typeof(LogMessage))
            {
                LogMessage msg = (LogMessage)value;
                if (Mode == ConsoleMode.Error)
                {
                    msg.level = LogLevel.Error;
                }
                DalverenConsole.Log(msg.level , msg.value);
            }
            else
            {
                DalverenConsole.Log(value.ToString());
            }
        }
    }
}
