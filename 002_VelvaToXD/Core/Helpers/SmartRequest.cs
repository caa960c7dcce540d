using System.Net;
using VelvaTo.Core.Interfaces;
using VelvaTo.Core.Utilities;

namespace VelvaTo.Core.Helpers
{
    /// <summary>
    /// The check a Web API request makes before it reads any data.
    /// </summary>
    public class SmartRequest
    {
        private readonly ISmartApp SmartApp;

        public SmartRequest(ISmartApp smartApp)
        {
            SmartApp = smartApp;
        }

        /// <summary>
        /// OK when the app is initialized (valid configuration and licence). Otherwise Forbidden, with
        /// the reason in Data.
        /// </summary>
        public SmartResponse Init()
        {
            if (!SmartApp.IsValidConfig)
                return new SmartResponse { Status = HttpStatusCode.Forbidden, Data = "The application configuration is not valid." };

            if (!SmartApp.IsInitialized)
                return new SmartResponse { Status = HttpStatusCode.Forbidden, Data = "The application licence is not valid." };

            return new SmartResponse { Status = HttpStatusCode.OK };
        }
    }
}
