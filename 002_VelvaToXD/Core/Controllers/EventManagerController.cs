using System;

namespace VelvaTo.Core.Controllers
{
    /// <summary>
    /// Static events through which the application learns about the SmartApp.
    /// </summary>
    public static class EventManagerController
    {
        /// <summary>
        /// Raised when SmartApp.Init has finished.
        /// </summary>
        public static event EventHandler SmartAppReady;

        public static void OnSmartAppReady()
        {
            SmartAppReady?.Invoke(null, EventArgs.Empty);
        }
    }
}
