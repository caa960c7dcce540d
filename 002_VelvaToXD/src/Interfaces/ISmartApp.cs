/*
 * Extends the core ISmartApp with settable members for license path, Sage product, configuration,
 * Sage controllers, engine, licenses and the licensing service. Every member has a setter, so any
 * holder of this interface can replace them. The static import brings SmartApp's nested members
 * into scope unqualified.
 */
using static VelvaTo.XD.SmartApp;
using VelvaTo.Core.Models;
using System.Collections.Generic;
using Newtonsoft.Json;
using VelvaTo.XD.Controllers;
using VelvaTo.Core.Interfaces;

namespace VelvaTo.XD.Interfaces;

public interface ISmartApp : VelvaTo.Core.Interfaces.ISmartApp
{
    string                                              _pathToLicense   { get; set; }
    SageProduct                                         _sageProduct     { get; set; }
    ConfigController                                    Config           { get; set; }
    ISageControllers                                    SageControllers  { get; set; }
    Engine                                              Engine           { get; set; }
    List<License>                                       License          { get; set; }
    LicenseSettings                                     LicenseSettings  { get; set; }
    /// <summary>
    /// Typed on the same License type that the License list holds.
    /// </summary>
    VelvaTo.Core.Interfaces.ILicensing<License> Licensing        { get; set; }
}
