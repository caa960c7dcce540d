namespace VelvaTo.Core.Controllers
{
    /// <summary>
    /// The framework's restart controller, offered through ISageControllers.Restart.
    /// </summary>
    public class RestartController
    {
    }
}
