namespace VelvaTo.Core.Interfaces
{
    /// <summary>
    /// The app's HTTP service, offered as ISmartApp.HttpUtility.
    /// </summary>
    public interface IHttpUtility
    {
    }
}
