using System;
using System.ServiceProcess;
using System.Threading;
using VelvaTo.Core.Interfaces;

namespace VelvaTo.Core.Controllers
{
    /// <summary>
    /// Runs a program as a Windows service (or under mono-service), or from the command line: the
    /// config action runs first, then the run action runs on a thread of its own.
    /// </summary>
    public class ServiceRunner : ServiceBase
    {
        private readonly Action<string[]> Config;
        private readonly Action<bool> Run;
        private readonly ISmartApp SmartApp;
        private Thread ServiceThread;

        /// <param name="serviceName">The service name, also the name of the run thread.</param>
        /// <param name="config">Takes the start arguments and configures the program.</param>
        /// <param name="run">Does the work; its argument asks it to run until it is stopped.</param>
        public ServiceRunner(string serviceName, Action<string[]> config, Action<bool> run, ISmartApp smartApp)
        {
            ServiceName = serviceName;
            Config = config;
            Run = run;
            SmartApp = smartApp;
        }

        /// <summary>
        /// Configures with the start arguments and starts the run thread, which runs until OnStop.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            Config(args);
            StartServiceThread(true);
        }

        /// <summary>
        /// Ends the run thread, wherever it is in its work.
        /// </summary>
        protected override void OnStop()
        {
            SmartApp.Logger.Info($"{ServiceName} is stopping.");
            if (ServiceThread != null && ServiceThread.IsAlive)
            {
                ServiceThread.Abort();
                ServiceThread.Join(TimeSpan.FromSeconds(30));
            }
        }

        /// <summary>
        /// The start from the command line: configures with args and runs the run thread, then
        /// waits for it to end. runOnce runs the work a single time; otherwise it runs as the service
        /// does, until the process is ended. debug switches SmartApp.Debug on after the
        /// configuration (which reads it from the ini). When runAsCommandLine is false the runner is
        /// handed to the service control manager instead.
        /// </summary>
        public void RunServiceThread(bool debug, string[] args, bool runOnce, bool runAsCommandLine)
        {
            if (!runAsCommandLine)
            {
                ServiceBase.Run(this);
                return;
            }

            Config(args);
            if (debug) SmartApp.Debug = true;

            StartServiceThread(!runOnce);
            ServiceThread.Join();
        }

        private void StartServiceThread(bool runForever)
        {
            ServiceThread = new Thread(() => Run(runForever)) { Name = ServiceName, IsBackground = true };

            ServiceThread.Start();
        }
    }
}
