// STAND-IN for the host program's TP20 DLL, which hands a second command line to a program that
// it started with /DLLCMD. Here the host's side is the environment variable TPEDIT_DLLCMD.
using System;

namespace TextControl.External
{
    public static class TP20
    {
        public const string VARIABLE = "TPEDIT_DLLCMD";

        /// <summary>The command line the host left (empty when none); with clear it is taken away.</summary>
        public static string KPD_LoadCmdLine(bool clear)
        {
            string line = Environment.GetEnvironmentVariable(VARIABLE) ?? "";
            if (clear)
                Environment.SetEnvironmentVariable(VARIABLE, null);
            return line;
        }
    }
}
