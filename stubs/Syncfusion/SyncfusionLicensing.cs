// Stand-in for the licence registration of a third-party UI library (not available here), written
// from the add-on's call; not the real library.
namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        /// <summary>
        /// Does nothing: none of the library's controls run here to check a licence.
        /// </summary>
        public static void RegisterLicense(string licenseKey)
        {
        }
    }
}
