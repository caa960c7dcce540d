using System.Collections.Generic;

namespace VelvaTo.Core.Interfaces
{
    /// <summary>
    /// The app's data access, offered as ISmartApp.DTO: queries with parameters taken from the
    /// properties of an object (@Name in the SQL), rows read into objects by column name.
    /// </summary>
    public interface IDTO
    {
        IEnumerable<T> Query<T>(string sql, object param = null);

        T QueryFirstOrDefault<T>(string sql, object param = null);

        T ExecuteScalar<T>(string sql, object param = null);
    }
}
