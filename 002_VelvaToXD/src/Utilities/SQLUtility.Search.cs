using System;
using System.Collections.Generic;
using System.Data;
using MySql.Data.MySqlClient;
using XDPeople.Data;

namespace VelvaTo.XD.Utilities
{
    public partial class SQLUtility
    {
        /// <summary>
        /// Reads returnColumn from the first row of table whose columns equal every key's value
        /// (values are sent as parameters; table and column names are quoted). Returns true with
        /// the value when a row with a non-null value is found. Otherwise, and on any error (which
        /// is logged, e.g. a table that this database does not have), value is empty and false is
        /// returned.
        /// </summary>
        public bool SearchDatabase(string table, List<SQLBuilderTextKey> keys, string returnColumn, out string value)
        {
            value = string.Empty;
            try
            {
                List<string> conditions = new List<string>();
                List<IDbDataParameter> parameters = new List<IDbDataParameter>();

                foreach (SQLBuilderTextKey key in keys ?? new List<SQLBuilderTextKey>())
                {
                    string parameterName = "@p" + parameters.Count;
                    conditions.Add($"{QuoteName(key.Key)} = {parameterName}");
                    parameters.Add(new MySqlParameter(parameterName, (object)key.Value ?? DBNull.Value));
                }

                string command = $"SELECT {QuoteName(returnColumn)} FROM {QuoteName(table)}"
                    + (conditions.Count > 0 ? " WHERE " + string.Join(" AND ", conditions) : string.Empty)
                    + " LIMIT 1";

                object result = Db.CurrentDatabase.ExecuteScalarCommand(command, parameters.ToArray());
                if (result == null || result is DBNull)
                {
                    return false;
                }

                value = result.ToString();
                return true;
            }
            catch (Exception ex)
            {
                SmartApp.Logger.Error(ex, $"Error searching {returnColumn} in {table}. Message: {ex.Message}");
                return false;
            }
        }

        private static string QuoteName(string name)
        {
            return "`" + name.Replace("`", "``") + "`";
        }
    }
}
