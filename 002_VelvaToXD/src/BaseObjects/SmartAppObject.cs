using VelvaTo.XD.Interfaces;

namespace VelvaTo.XD.BaseObjects
{
    /// <summary>
    /// Base for classes that are built without arguments but still need the application object.
    /// Unless one is set, SmartApp is read when it is used, first from Shared and then from
    /// UnityController, so an instance made before either is filled still finds it later.
    /// </summary>
    public class SmartAppObject
    {
        private ISmartApp _smartApp;

        public ISmartApp SmartApp
        {
            get { return _smartApp ?? Shared.SmartApp ?? Controllers.UnityController.SmartApp; }
            set { _smartApp = value; }
        }

        public SmartAppObject()
        {
        }
    }
}
