// Stand-in for the XD host SDK (the point-of-sale program that hosts the add-on), written from the
// add-on's calls; not the real SDK. Paths, the ini file, language, licence and small helpers.
using System;
using System.Collections.Generic;
using System.IO;
using XDPeople.Entities;
using XDPeople.License;

namespace XDPeople.Utils
{
    public static class Constant
    {
        /// <summary>
        /// The configuration folder (ending with a separator); the ini file is read from it.
        /// </summary>
        public static string PathConfig { get; set; } = string.Empty;
        public static string PathLicense { get; set; } = string.Empty;
        public static string MyXDPublicKey { get; set; }
        public static string IniFile { get; set; } = "xd.ini";
        public static string LicFile { get; set; } = "xd.lic";
    }

    /// <summary>
    /// XD's terminal ini (Constant.PathConfig + Constant.IniFile): KEY=VALUE lines; lines starting
    /// with [, ; or # are skipped; keys are case-insensitive.
    /// </summary>
    public static class IniFile
    {
        private static Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static void Load()
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in File.ReadAllLines(Path.Combine(Constant.PathConfig, Constant.IniFile)))
            {
                string text = line.Trim();
                int equals = text.IndexOf('=');
                if (text.Length == 0 || text[0] == '[' || text[0] == ';' || text[0] == '#' || equals <= 0)
                {
                    continue;
                }
                values[text.Substring(0, equals).Trim()] = text.Substring(equals + 1).Trim();
            }
            _values = values;
        }

        /// <summary>
        /// The value of the key, or null when the ini does not have it.
        /// </summary>
        internal static string Read(string key)
        {
            return _values.TryGetValue(key, out var value) ? value : null;
        }

        public static string Lang => Read("LANG") ?? "pt";

        public static TerminalConfiguration TerminalConfiguration { get; } = new TerminalConfiguration();
    }

    public class TerminalConfiguration
    {
        /// <summary>
        /// The layouts this terminal prints with, per document type; null when none is set, so
        /// the default layouts apply.
        /// </summary>
        public DocPrintConfigList ListDocPrintConfig { get; set; }
    }

    public class DocPrintConfigList
    {
        public List<DocPrintConfig> ListPrintConfig { get; set; } = new List<DocPrintConfig>();
    }

    public class Languages
    {
        public Languages(string code)
        {
            Code = code;
        }

        public string Code { get; }
    }

    public static class Localization
    {
        public static Languages Language { get; set; }
    }

    public enum CountryCode
    {
        PT = 0
    }

    /// <summary>
    /// XD's licence. This stand-in holds no licence: Load refuses every licence file.
    /// </summary>
    public static class XDLicence
    {
        public static XDProg DefaultXDProg { get; set; } = XDProg.gc;
        public static XDProg XDProgram { get; } = XDProg.gc;
        public static int ClientCountryCode { get; } = (int)CountryCode.PT;
        public static string ClientVat { get; } = string.Empty;

        /// <summary>
        /// Throws: the licence file (path, or Constant.LicFile in the folder path) is missing or
        /// is not a valid XD licence.
        /// </summary>
        public static void Load(string path, XDProg program)
        {
            string file = Directory.Exists(path) ? Path.Combine(path, Constant.LicFile) : path;
            if (!File.Exists(file))
            {
                throw new InvalidOperationException($"The XD licence file is missing: {file}.");
            }
            throw new InvalidOperationException($"The XD licence is not valid: {file}.");
        }
    }
}

namespace XDPeople.License
{
    public enum XDProg
    {
        gc
    }
}

namespace XDPeople.License.Lib.Utils
{
    /// <summary>
    /// The outcome of an operation and, when it failed, why.
    /// </summary>
    public class FunctionResponse
    {
        private readonly string _errorMessage;

        public FunctionResponse(bool success, string errorMessage = null)
        {
            Success = success;
            _errorMessage = errorMessage;
        }

        public bool Success { get; }

        public string GetErrorMessage()
        {
            return _errorMessage ?? string.Empty;
        }
    }
}

namespace XDPeople.GC.Core.Utils
{
    public static class Extensions
    {
        /// <summary>
        /// The layout path of a document class: its name (e.g. "SalesDocument").
        /// </summary>
        public static string GetLayoutPath(Type type)
        {
            return type.Name;
        }
    }
}

namespace XDPeople.GC.Core.Presenter
{
    public static class LayoutPresenter
    {
        /// <summary>
        /// The layouts live in the layouts table, which the schema script fills, so there is
        /// nothing to build here.
        /// </summary>
        public static void BuildBaseLayoutInfo()
        {
        }
    }
}

// Namespaces the add-on imports without using anything from them.
namespace XDPeople.GC.Core.Utils.Sage
{
    internal static class NamespaceMarker { }
}

namespace XDPeople.GC.Core.Storage
{
    internal static class NamespaceMarker { }
}
