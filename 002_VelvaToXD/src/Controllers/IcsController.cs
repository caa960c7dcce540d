/*
 * Wraps IcsManagerLibrary for internet connection sharing. It lists IPv4 network interfaces sorted
 * by name and re-applies sharing between two connections chosen by ID, returning failures as a 500
 * SmartResponse that is also logged.
 */
using IcsManagerLibrary;
using static VelvaTo.XD.SmartApp;
using VelvaTo.Core.Controllers;
using VelvaTo.Core.Models;
using VelvaTo.Core.Utilities;
using VelvaTo.XD.Interfaces;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows.Forms;

namespace VelvaTo.XD.Controllers
{
  public class IcsController
  {
    private ISmartApp SmartApp;

    public IcsController(ISmartApp smartApp)
    {
      SmartApp = smartApp;
    }

    /// <summary>
    /// Gets the network interfaces.
    /// </summary>
    /// <returns></returns>
    public List<NetworkInterface> GetAllIPv4Interfaces()
    {
      var result = IcsManager.GetAllIPv4Interfaces();

      // A null result from the library is passed through as null rather than as an empty list.
      return result == null ? null : result.OrderBy(ob => ob.Name).ToList();
    }

    /// <summary>
    /// Reset the current shared connection.
    /// </summary>
    /// <param name="connectionToShareId">The connection to share information.</param>
    /// <param name="connectionToShareUseId">The connection to share use information.</param>
    /// <returns></returns>
    public SmartResponse Reset(string connectionToShareId, string connectionToShareUseId)
    {
      SmartResponse result = new SmartResponse { Status = HttpStatusCode.OK };

      try
      {
        // Clears any current sharing before the new pair is looked up and shared. If a later step
        // throws, sharing may stay cleared.
        IcsManager.ShareConnection(null, null);

        var connectionToShare = IcsManager.GetConnectionById(connectionToShareId);

        var connectionToShareUse = IcsManager.GetConnectionById(connectionToShareUseId);

        IcsManager.ShareConnection(connectionToShare, connectionToShareUse);
      }
      catch (Exception ex)
      {
        string exceptionMessage = $"IcsController.Reset Message: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}. StackTrace: {ex.StackTrace}.";

        result.Status = HttpStatusCode.InternalServerError;
        result.Data = exceptionMessage;

        SmartApp.Logger.Error(exceptionMessage);
      }

      return result;
    }
  }
}
