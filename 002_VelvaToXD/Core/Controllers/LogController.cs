using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using VelvaTo.Core.Interfaces;

namespace VelvaTo.Core.Controllers
{
    /// <summary>
    /// Sets up NLog for the SmartApp: a daily file in the logs folder next to the program and,
    /// once the database is known, the UX_SD_Logs table.
    /// </summary>
    public class LogController
    {
        private readonly ISmartApp SmartApp;

        /// <summary>
        /// Log files and UX_SD_Logs rows older than this are removed by DeleteOldLogs.
        /// </summary>
        private const int DaysToKeepLogs = 30;

        private const string InsertLogCommand = "INSERT INTO UX_SD_Logs (Key1, Key2, Value, WorkstationID, SessionID, UserAlt, DtAlt) VALUES (@Key1, @Key2, @Value, @WorkstationID, @SessionID, @UserAlt, @DtAlt);";

        private const string DeleteOldLogsCommand = "DELETE FROM UX_SD_Logs WHERE DtAlt < @DtAlt;";

        /// <summary>
        /// Message followed, when there is one, by the full exception.
        /// </summary>
        private static readonly Layout MessageLayout = "${message}${onexception:${newline}${exception:format=tostring}}";

        private string _databaseConnectionString;

        public LogController(ISmartApp smartApp)
        {
            SmartApp = smartApp;
        }

        /// <summary>
        /// The logs folder next to the program.
        /// </summary>
        private string LogsPath => Path.Combine(SmartApp.appPath, "logs");

        /// <summary>
        /// Starts an NLog configuration for the SmartApp. A configuration loaded from an NLog.config
        /// next to the program is kept, and the targets below are added to it.
        /// </summary>
        public void SetupNLog()
        {
            if (LogManager.Configuration == null)
            {
                LogManager.Configuration = new LoggingConfiguration();
            }

            if (SmartApp.Logger == null)
            {
                SmartApp.Logger = LogManager.GetCurrentClassLogger();
            }
        }

        /// <summary>
        /// Writes Info and above to logs/yyyy-MM-dd.log next to the program.
        /// </summary>
        public void DoConfigNLogWriteToFile()
        {
            var fileTarget = new FileTarget("file")
            {
                FileName = Path.Combine(LogsPath, "${shortdate}.log"),
                Layout = "${longdate} | ${level:uppercase=true} | ${logger} | " + MessageLayout,
                Encoding = Encoding.UTF8,
                KeepFileOpen = false
            };

            AddTarget(fileTarget, LogLevel.Info);
        }

        /// <summary>
        /// Writes Warn and above into UX_SD_Logs (created by SQLUtility.CreateUXSDTables). Each entry
        /// is one parameterised insert; a failed insert is kept inside NLog and never reaches the caller.
        /// </summary>
        /// <param name="connectionString">MySQL connection string of the database that holds UX_SD_Logs.</param>
        public void DoConfigNLogWriteToDatabase(string connectionString)
        {
            _databaseConnectionString = connectionString;

            // The machine ID is numeric for XD terminals; any other value is stored as 0.
            int.TryParse(SmartApp._machineID, out int workstationID);

            var databaseTarget = new MethodCallTarget("database", (logEvent, parameters) =>
            {
                using (var connection = new MySqlConnection(connectionString))
                using (var command = new MySqlCommand(InsertLogCommand, connection))
                {
                    var loggerName = logEvent.LoggerName ?? string.Empty;

                    command.Parameters.AddWithValue("@Key1", logEvent.Level.Name);
                    // Key1 and Key2 are NVARCHAR(50).
                    command.Parameters.AddWithValue("@Key2", loggerName.Length > 50 ? loggerName.Substring(loggerName.Length - 50) : loggerName);
                    command.Parameters.AddWithValue("@Value", MessageLayout.Render(logEvent));
                    command.Parameters.AddWithValue("@WorkstationID", workstationID);
                    command.Parameters.AddWithValue("@SessionID", 0);
                    command.Parameters.AddWithValue("@UserAlt", 0);
                    command.Parameters.AddWithValue("@DtAlt", logEvent.TimeStamp);

                    connection.Open();
                    command.ExecuteNonQuery();
                }
            });

            AddTarget(databaseTarget, LogLevel.Warn);
        }

        /// <summary>
        /// Logs exceptions that no code caught: unhandled ones of any thread and those of tasks whose
        /// result nobody observed.
        /// </summary>
        public void RegisterExceptionHandlers()
        {
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                SmartApp.Logger.Error(e.ExceptionObject as Exception, $"Unhandled exception. IsTerminating: {e.IsTerminating}");
                LogManager.Flush();
            };

            TaskScheduler.UnobservedTaskException += (sender, e) =>
            {
                SmartApp.Logger.Error(e.Exception, "Unobserved task exception");
                e.SetObserved();
            };
        }

        /// <summary>
        /// Deletes the log files and the UX_SD_Logs rows older than DaysToKeepLogs days. The rows are
        /// only deleted when DoConfigNLogWriteToDatabase has run.
        /// </summary>
        public void DeleteOldLogs()
        {
            var limit = DateTime.Now.AddDays(-DaysToKeepLogs);

            try
            {
                if (Directory.Exists(LogsPath))
                {
                    foreach (var file in new DirectoryInfo(LogsPath).GetFiles("*.log"))
                    {
                        if (file.LastWriteTime < limit)
                        {
                            file.Delete();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SmartApp.Logger.Error(ex, $"Error deleting old log files in {LogsPath}");
            }

            if (string.IsNullOrEmpty(_databaseConnectionString))
            {
                return;
            }

            try
            {
                using (var connection = new MySqlConnection(_databaseConnectionString))
                using (var command = new MySqlCommand(DeleteOldLogsCommand, connection))
                {
                    command.Parameters.AddWithValue("@DtAlt", limit);

                    connection.Open();
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                SmartApp.Logger.Error(ex, "Error deleting old rows of UX_SD_Logs");
            }
        }

        /// <summary>
        /// Adds the target with a rule from minLevel up to Fatal and applies the configuration to the
        /// loggers that already exist, such as SmartApp.Logger.
        /// </summary>
        private static void AddTarget(Target target, LogLevel minLevel)
        {
            var config = LogManager.Configuration ?? new LoggingConfiguration();

            config.AddTarget(target);
            config.AddRule(minLevel, LogLevel.Fatal, target);

            LogManager.Configuration = config;
        }
    }
}
