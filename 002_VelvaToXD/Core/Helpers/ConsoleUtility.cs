using System;
using System.Configuration;

namespace VelvaTo.Core.Helpers
{
    /// <summary>
    /// Reads the program's command-line switches.
    /// </summary>
    public static class ConsoleUtility
    {
        /// <summary>
        /// Switches start with '-' or '/' and ignore case: -restore (the settings window is to be
        /// opened at start) sets restore and -clear sets clear; anything else is ignored. The
        /// switches come from args only; configuration (the program's own) is left as it is.
        /// </summary>
        public static void ReadCLISettings(string[] args, Configuration configuration, out bool restore, out bool clear)
        {
            restore = false;
            clear = false;

            foreach (string arg in args ?? new string[0])
            {
                if (string.IsNullOrWhiteSpace(arg) || (arg[0] != '-' && arg[0] != '/'))
                    continue;

                string cliSwitch = arg.Substring(1).Trim();

                if (cliSwitch.Equals("restore", StringComparison.OrdinalIgnoreCase))
                    restore = true;
                else if (cliSwitch.Equals("clear", StringComparison.OrdinalIgnoreCase))
                    clear = true;
            }
        }
    }
}
