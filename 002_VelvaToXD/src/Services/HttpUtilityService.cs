using VelvaTo.Core.Interfaces;

namespace VelvaTo.XD.Services
{
    /// <summary>
    /// The SmartApp's HTTP utility service (SmartApp.HttpUtility); the requests themselves are made
    /// by Utilities.HTTPUtility.
    /// </summary>
    public class HttpUtilityService : IHttpUtility
    {
    }
}
