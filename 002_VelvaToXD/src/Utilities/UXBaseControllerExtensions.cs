using System.Collections.Generic;
using System.Net;
using VelvaTo.Core.Interfaces;
using VelvaTo.Core.Utilities;

namespace VelvaTo.XD.Utilities
{
    /// <summary>
    /// Shortcuts over the UX table and view controllers.
    /// </summary>
    public static class UXBaseControllerExtensions
    {
        /// <summary>
        /// The rows that match whereClause (used as given; empty for every row), or null when the
        /// read fails. The failure is logged by the controller.
        /// </summary>
        public static List<object> GetEntitiesAsObjects(this IUXBaseController controller, string whereClause)
        {
            SmartResponse response = controller.Get(whereClause);
            return response.Status == HttpStatusCode.OK ? response.Data as List<object> : null;
        }
    }
}
