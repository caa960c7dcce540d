namespace VelvaTo.XD
{
    /// <summary>
    /// Holds the application object for code that is built without one, such as the Web API
    /// controllers' parameterless constructors. SmartApp sets it before the Web API is started.
    /// </summary>
    public static class Shared
    {
        public static Interfaces.ISmartApp SmartApp { get; set; }
    }
}
