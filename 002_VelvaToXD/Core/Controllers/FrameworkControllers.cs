using VelvaTo.Core.Interfaces;

namespace VelvaTo.Core.Controllers
{
    /// <summary>
    /// The framework's controllers of the SmartApp, created once the SmartApp is initialized.
    /// </summary>
    public class FrameworkControllers
    {
        private readonly ISmartApp SmartApp;

        public FrameworkControllers(ISmartApp smartApp)
        {
            SmartApp = smartApp;
        }
    }
}
