// Stand-in of the Crestron SDK's console (Crestron.SimplSharp): the host is not here, so lines go
// to standard output and control-system commands are answered by the stand-in control system.
using System;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        /// <summary>
        /// The stand-in control system's answer to "version"; a test or the stand-in host may set it.
        /// </summary>
        public static string versionResponse = "Version: 3.02.07 (3.2.7) Crestron Home stand-in";

        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }

        public static bool SendControlSystemCommand(string command, ref string response)
        {
            if (command == "version")
            {
                response = versionResponse;
                return true;
            }
            response = string.Empty;
            return false;
        }
    }
}
