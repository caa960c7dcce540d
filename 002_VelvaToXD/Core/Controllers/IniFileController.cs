using System;
using System.Collections.Generic;
using System.IO;

namespace VelvaTo.Core.Controllers
{
    /// <summary>
    /// Reads and writes ini files made of KEY=VALUE lines. Lines that start with '[', ';' or '#' are
    /// ignored and keys are case-insensitive.
    /// </summary>
    public class IniFileController
    {
        private static readonly object FileLock = new object();
        private static IniFileController _instance;

        private readonly string _path;

        /// <summary>
        /// An ini file at the given path; it is created by the first write.
        /// </summary>
        public IniFileController(string path)
        {
            _path = path;
        }

        /// <summary>
        /// The program's own ini: &lt;program name&gt;.ini next to the program. Name and folder come from
        /// the program's config file (/opt/app/eCommerce.XD.exe.config gives /opt/app/eCommerce.XD.ini),
        /// which the host sets for the running program; under mono-service the base directory is the
        /// working directory instead, so it is not used.
        /// </summary>
        public static IniFileController GetInstance()
        {
            if (_instance == null)
            {
                var configFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
                var programName = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(configFile));

                _instance = new IniFileController(Path.Combine(Path.GetDirectoryName(configFile), programName + ".ini"));
            }

            return _instance;
        }

        /// <summary>
        /// The value of the key, or null when the key or the file is missing.
        /// </summary>
        public string Read(string key)
        {
            return ReadManually(key);
        }

        /// <summary>
        /// Replaces the key's line, or appends one when the key is missing.
        /// </summary>
        public void Write(string key, string value)
        {
            WriteManually(key, value);
        }

        /// <summary>
        /// The value of the key, or null when the key or the file is missing.
        /// </summary>
        public string ReadManually(string key)
        {
            lock (FileLock)
            {
                if (!File.Exists(_path))
                {
                    return null;
                }

                foreach (var line in File.ReadAllLines(_path))
                {
                    if (IsKeyLine(line, key, out string value))
                    {
                        return value;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Replaces the key's line, or appends one when the key is missing.
        /// </summary>
        public void WriteManually(string key, string value)
        {
            lock (FileLock)
            {
                var lines = File.Exists(_path) ? new List<string>(File.ReadAllLines(_path)) : new List<string>();
                var newLine = key + "=" + value;

                var index = lines.FindIndex(line => IsKeyLine(line, key, out _));
                if (index >= 0)
                {
                    lines[index] = newLine;
                }
                else
                {
                    lines.Add(newLine);
                }

                File.WriteAllLines(_path, lines);
            }
        }

        /// <summary>
        /// True when the line is KEY=VALUE for the key (any case); value is the text after the first '='.
        /// </summary>
        private static bool IsKeyLine(string line, string key, out string value)
        {
            value = null;
            var trimmed = line.Trim();

            if (trimmed.Length == 0 || trimmed.StartsWith("[") || trimmed.StartsWith(";") || trimmed.StartsWith("#"))
            {
                return false;
            }

            var separator = trimmed.IndexOf('=');
            if (separator < 0 || !string.Equals(trimmed.Substring(0, separator).Trim(), key.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            value = trimmed.Substring(separator + 1).Trim();
            return true;
        }
    }
}
