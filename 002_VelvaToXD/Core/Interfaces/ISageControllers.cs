using System.Collections.Generic;

namespace VelvaTo.Core.Interfaces
{
    /// <summary>
    /// The controllers of the ERP that the framework knows: one per UX table and one per UX view.
    /// </summary>
    public interface ISageControllers
    {
        IEnumerable<IUXBaseController> UXTables { get; }
        IEnumerable<IUXBaseController> UXViews { get; }
    }
}
