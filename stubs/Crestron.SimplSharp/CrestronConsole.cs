/*
 * Stand-in for the control system's SDK: only the console members the driver calls. PrintLine
 * writes to standard output. SendControlSystemCommand stands in for the processor's console and
 * answers with the text of the environment variable CRESTRON_CONSOLE_REPLY; unset, the reply is
 * empty and the call returns false.
 */
using System;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        public const string cReplyVariable = "CRESTRON_CONSOLE_REPLY";

        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }

        public static bool SendControlSystemCommand(string command, ref string reply)
        {
            string answer = Environment.GetEnvironmentVariable(cReplyVariable);
            reply = answer ?? string.Empty;
            return answer != null;
        }
    }
}
