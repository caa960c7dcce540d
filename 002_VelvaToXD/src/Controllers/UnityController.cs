using Unity;

namespace VelvaTo.XD.Controllers
{
    /// <summary>
    /// Holds the application object and the Unity container. The Web API host resolves its
    /// controllers from Container, so their (ISmartApp) constructors receive the registered
    /// application object.
    /// </summary>
    public static class UnityController
    {
        public static Interfaces.ISmartApp SmartApp { get; set; }

        /// <summary>
        /// Null until RegisterTypes has run.
        /// </summary>
        public static IUnityContainer Container { get; private set; }

        /// <summary>
        /// Builds a new container with SmartApp registered under both the XD and the Core
        /// ISmartApp, so a constructor typed on either one is served. SmartApp must be set first.
        /// </summary>
        public static void RegisterTypes()
        {
            IUnityContainer container = new UnityContainer();
            container.RegisterInstance<Interfaces.ISmartApp>(SmartApp);
            container.RegisterInstance<VelvaTo.Core.Interfaces.ISmartApp>(SmartApp);
            Container = container;
        }
    }
}
