/*
 * Casts the interface to the concrete SmartApp, which throws for other types, and always returns
 * XDGC.
 */
using VelvaTo.XD.Interfaces;
using VelvaTo.XD.Utilities;

namespace VelvaTo.XD.Helpers
{
    public static class XD
    {
        public static SmartApp.SageProduct GetSageProduct(ISmartApp smartAppInterface)
        {
            SmartApp smartApp = (SmartApp)smartAppInterface;
            return SmartApp.SageProduct.XDGC;
        }
    }
}
