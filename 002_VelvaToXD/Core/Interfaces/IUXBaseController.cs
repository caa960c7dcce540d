using System;
using VelvaTo.Core.Utilities;

namespace VelvaTo.Core.Interfaces
{
    /// <summary>
    /// Reads and writes the rows of one UX table or view.
    /// </summary>
    public interface IUXBaseController
    {
        /// <summary>
        /// The table or view name, in lower case.
        /// </summary>
        string EntityName { get; }

        /// <summary>
        /// The type of a row.
        /// </summary>
        Type Type { get; }

        SmartResponse Get(string whereClause);
        SmartResponse Post(object obj);
        SmartResponse Patch(object obj);
        SmartResponse Delete(long id);
    }
}
