namespace VelvaTo.Core.Models
{
    /// <summary>
    /// Parameters of the module a program starts with.
    /// </summary>
    public class StartupModule
    {
    }
}
