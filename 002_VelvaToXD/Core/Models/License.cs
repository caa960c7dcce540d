namespace VelvaTo.Core.Models
{
    /// <summary>
    /// A licence of the program.
    /// </summary>
    public class License
    {
    }

    /// <summary>
    /// What a program's licence sets: the program (AppName, as its assembly name), whether it is
    /// an exe, and its Web API port and protocol.
    /// </summary>
    public class LicenseSettings
    {
        public string AppName { get; set; }

        public bool EXE { get; set; }

        public int WebAPIPort { get; set; }

        public string WebAPIProtocol { get; set; }
    }
}
