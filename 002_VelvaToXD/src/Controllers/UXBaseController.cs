using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Reflection;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using VelvaTo.Core.Interfaces;
using VelvaTo.Core.Utilities;
using XDPeople.Data;

namespace VelvaTo.XD.Controllers
{
    /// <summary>
    /// Generic controller over one add-on table or view (the ux* tables and views of the XD
    /// database). Rows are read and written column by column, so any such table is served
    /// without a model of its own; Type names the Core model when there is one.
    /// </summary>
    public class UXBaseController : IUXBaseController
    {
        private readonly ISmartApp SmartApp;
        private readonly string _tableName;
        private List<UXColumn> _columns;

        /// <summary>
        /// Column names that are filled in by Post when the caller leaves them out, because the
        /// add-on tables declare them NOT NULL without a default.
        /// </summary>
        private static readonly string[] _AuditColumns = { "WorkstationID", "SessionID", "UserAlt", "DtAlt" };

        public UXBaseController(ISmartApp smartApp, string tableName)
        {
            SmartApp = smartApp;
            _tableName = tableName;
            EntityName = tableName.ToLower();
            Type = FindModelType(tableName) ?? typeof(JObject);
        }

        /// <summary>
        /// Lower-case table or view name, as callers compare it.
        /// </summary>
        public string EntityName { get; }

        /// <summary>
        /// The Core model named after the table with a "Model" suffix (ux_sd_extradata gives
        /// UX_SD_ExtraDataModel), or JObject when there is none.
        /// </summary>
        public Type Type { get; }

        #region CRUD

        /// <summary>
        /// Selects every column of the rows that match whereClause, which is used as the caller
        /// gives it (an empty clause returns every row). Data is a List&lt;object&gt; of JObject rows.
        /// </summary>
        public SmartResponse Get(string whereClause)
        {
            try
            {
                string query = $"SELECT * FROM {QuoteName(_tableName)}";
                if (!string.IsNullOrWhiteSpace(whereClause))
                {
                    query += " WHERE " + whereClause;
                }

                List<object> rows = new List<object>();
                using (DataTable table = Db.CurrentDatabase.GetDataTable(query))
                {
                    foreach (DataRow row in table.Rows)
                    {
                        JObject jRow = new JObject();
                        foreach (DataColumn column in table.Columns)
                        {
                            jRow[column.ColumnName] = row.IsNull(column) ? JValue.CreateNull() : JToken.FromObject(row[column]);
                        }
                        rows.Add(jRow);
                    }
                }

                return new SmartResponse { Status = HttpStatusCode.OK, Data = rows };
            }
            catch (Exception ex)
            {
                SmartApp.Logger.Error(ex, $"UX {_tableName} Get. Error: {ex.Message}. WhereClause: {whereClause}");
                return new SmartResponse().GetFailed(EntityName, ex.Message);
            }
        }

        /// <summary>
        /// Inserts the object's properties that are columns of the table. An auto-increment key
        /// given as 0 or null is left to the database. WorkstationID, SessionID and UserAlt are
        /// written as 0 and DtAlt as now when the object does not carry them. Data is the object.
        /// </summary>
        public SmartResponse Post(object obj)
        {
            try
            {
                Dictionary<string, object> values = GetValues(obj);
                List<UXColumn> columns = GetColumns();

                List<string> names = new List<string>();
                List<IDbDataParameter> parameters = new List<IDbDataParameter>();

                foreach (UXColumn column in columns)
                {
                    bool given = values.TryGetValue(column.Name, out object value);

                    if (column.AutoIncrement && (value == null || IsZero(value)))
                    {
                        continue;
                    }

                    if (value == null && _AuditColumns.Contains(column.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        value = column.Name.Equals("DtAlt", StringComparison.OrdinalIgnoreCase) ? (object)DateTime.Now : 0;
                    }
                    else if (!given)
                    {
                        continue;
                    }

                    parameters.Add(new MySqlParameter("@p" + parameters.Count, value ?? DBNull.Value));
                    names.Add(QuoteName(column.Name));
                }

                string command = $"INSERT INTO {QuoteName(_tableName)} ({string.Join(", ", names)}) VALUES ({string.Join(", ", parameters.Select(s => s.ParameterName))})";

                if (Db.CurrentDatabase.ExecuteCommand(command, parameters.ToArray()) <= 0)
                {
                    return new SmartResponse().PostFailed(EntityName);
                }

                return new SmartResponse { Status = HttpStatusCode.OK, Data = obj };
            }
            catch (Exception ex)
            {
                SmartApp.Logger.Error(ex, $"UX {_tableName} Post. Error: {ex.Message}");
                return new SmartResponse().PostFailed(EntityName, ex.Message);
            }
        }

        /// <summary>
        /// Updates, in the row whose key equals the object's key property, every other column the
        /// object carries. A row that is not there gives NotFound. Data is the object.
        /// </summary>
        public SmartResponse Patch(object obj)
        {
            string id = string.Empty;
            try
            {
                Dictionary<string, object> values = GetValues(obj);
                UXColumn key = GetKeyColumn();

                if (key == null || !values.TryGetValue(key.Name, out object keyValue) || keyValue == null)
                {
                    return new SmartResponse().PatchFailed(EntityName, id, "The object has no key value.");
                }
                id = keyValue.ToString();

                List<string> assignments = new List<string>();
                List<IDbDataParameter> parameters = new List<IDbDataParameter>();

                foreach (UXColumn column in GetColumns().Where(w => w != key && values.ContainsKey(w.Name)))
                {
                    string parameterName = "@p" + parameters.Count;
                    parameters.Add(new MySqlParameter(parameterName, values[column.Name] ?? DBNull.Value));
                    assignments.Add($"{QuoteName(column.Name)} = {parameterName}");
                }

                if (assignments.Count == 0)
                {
                    return new SmartResponse().PatchFailed(EntityName, id, "The object has no column to update.");
                }

                parameters.Add(new MySqlParameter("@key", keyValue));
                string command = $"UPDATE {QuoteName(_tableName)} SET {string.Join(", ", assignments)} WHERE {QuoteName(key.Name)} = @key";

                if (Db.CurrentDatabase.ExecuteCommand(command, parameters.ToArray()) <= 0)
                {
                    return new SmartResponse().NotFound(EntityName, id);
                }

                return new SmartResponse { Status = HttpStatusCode.OK, Data = obj };
            }
            catch (Exception ex)
            {
                SmartApp.Logger.Error(ex, $"UX {_tableName} Patch. Error: {ex.Message}");
                return new SmartResponse().PatchFailed(EntityName, id, ex.Message);
            }
        }

        /// <summary>
        /// Deletes the row with this key. A row that is not there gives NotFound.
        /// </summary>
        public SmartResponse Delete(long id)
        {
            try
            {
                UXColumn key = GetKeyColumn();
                if (key == null)
                {
                    return new SmartResponse().DeleteFailed(EntityName, id.ToString(), "The table has no key column.");
                }

                string command = $"DELETE FROM {QuoteName(_tableName)} WHERE {QuoteName(key.Name)} = @key";
                if (Db.CurrentDatabase.ExecuteCommand(command, new IDbDataParameter[] { new MySqlParameter("@key", id) }) <= 0)
                {
                    return new SmartResponse().NotFound(EntityName, id.ToString());
                }

                return new SmartResponse { Status = HttpStatusCode.OK };
            }
            catch (Exception ex)
            {
                SmartApp.Logger.Error(ex, $"UX {_tableName} Delete. Error: {ex.Message}");
                return new SmartResponse().DeleteFailed(EntityName, id.ToString(), ex.Message);
            }
        }

        #endregion

        #region Columns

        private class UXColumn
        {
            public string Name { get; set; }
            public bool PrimaryKey { get; set; }
            public bool AutoIncrement { get; set; }
        }

        /// <summary>
        /// Read once from SHOW COLUMNS, so a column added later needs a new controller.
        /// </summary>
        private List<UXColumn> GetColumns()
        {
            if (_columns == null)
            {
                List<UXColumn> columns = new List<UXColumn>();
                using (DataTable table = Db.CurrentDatabase.GetDataTable($"SHOW COLUMNS FROM {QuoteName(_tableName)}"))
                {
                    foreach (DataRow row in table.Rows)
                    {
                        columns.Add(new UXColumn
                        {
                            Name = row["Field"].ToString(),
                            PrimaryKey = string.Equals(row["Key"]?.ToString(), "PRI", StringComparison.OrdinalIgnoreCase),
                            AutoIncrement = (row["Extra"]?.ToString() ?? string.Empty).IndexOf("auto_increment", StringComparison.OrdinalIgnoreCase) >= 0
                        });
                    }
                }
                _columns = columns;
            }
            return _columns;
        }

        /// <summary>
        /// The ID column (the tables listed as UX tables have it first in their primary key), else
        /// the first primary key column.
        /// </summary>
        private UXColumn GetKeyColumn()
        {
            List<UXColumn> columns = GetColumns();
            return columns.FirstOrDefault(f => f.Name.Equals("ID", StringComparison.OrdinalIgnoreCase)) ?? columns.FirstOrDefault(f => f.PrimaryKey);
        }

        #endregion

        #region Values

        /// <summary>
        /// The object's values by name, case-insensitive: the properties of a JObject, else the
        /// public readable properties of the object.
        /// </summary>
        private static Dictionary<string, object> GetValues(object obj)
        {
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            if (obj is JObject jObject)
            {
                foreach (JProperty property in jObject.Properties())
                {
                    values[property.Name] = property.Value is JValue jValue ? jValue.Value : property.Value.ToString();
                }
            }
            else if (obj != null)
            {
                foreach (PropertyInfo property in obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (property.CanRead && property.GetIndexParameters().Length == 0)
                    {
                        values[property.Name] = property.GetValue(obj);
                    }
                }
            }

            return values;
        }

        private static bool IsZero(object value)
        {
            try
            {
                return Convert.ToDecimal(value) == 0;
            }
            catch
            {
                return false;
            }
        }

        private static string QuoteName(string name)
        {
            return "`" + name.Replace("`", "``") + "`";
        }

        private static Type FindModelType(string tableName)
        {
            Type[] types;
            try
            {
                types = typeof(SmartResponse).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(w => w != null).ToArray();
            }

            return types.FirstOrDefault(f => f.Namespace == "VelvaTo.Core.Models" && f.IsClass && f.Name.Equals(tableName + "Model", StringComparison.OrdinalIgnoreCase));
        }

        #endregion
    }
}
