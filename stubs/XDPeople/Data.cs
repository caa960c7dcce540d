// Stand-in for the XD host SDK (the point-of-sale program that hosts the add-on), written from the
// add-on's calls; not the real SDK. Database access: the XD data lives in a MariaDB database reached
// through MySql.Data, with the connection read from XD's ini.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using MySql.Data.MySqlClient;
using XDPeople.License;
using XDPeople.Utils;

namespace XDPeople.Data
{
    /// <summary>
    /// The XD database: configured from the loaded ini, checked with Connect and created with
    /// InitializeDatabase.
    /// </summary>
    public static class Db
    {
        private static DbUniversal _currentDatabase;

        /// <summary>
        /// The database set by Configure; controllers take a Clone of it. When Configure has not
        /// run yet it is configured from the loaded ini on first use (XD reads its ini before it
        /// checks its licence).
        /// </summary>
        public static DbUniversal CurrentDatabase
        {
            get { if (_currentDatabase == null) Configure(); return _currentDatabase; }
            private set { _currentDatabase = value; }
        }

        /// <summary>
        /// Reads SERVER (default 127.0.0.1), PORT (default 3306), DATABASE, USER and PASSWORD from
        /// the loaded IniFile.
        /// </summary>
        public static void Configure()
        {
            CurrentDatabase = new DbUniversal
            {
                Server = IniFile.Read("SERVER") ?? "127.0.0.1",
                Port = int.TryParse(IniFile.Read("PORT"), out int port) ? port : 3306,
                Database = IniFile.Read("DATABASE"),
                UserName = IniFile.Read("USER"),
                Password = IniFile.Read("PASSWORD")
            };
        }

        /// <summary>
        /// Opens and closes a connection to the configured database: 0 when it opens, 1 when not.
        /// </summary>
        public static int Connect()
        {
            try
            {
                using (var connection = CurrentDatabase.OpenConnection())
                {
                    return 0;
                }
            }
            catch (Exception)
            {
                return 1;
            }
        }

        /// <summary>
        /// Creates the XD tables and their first rows by running xd-schema.sql. The script only
        /// creates what is missing, so it can run on every start.
        /// </summary>
        public static void InitializeDatabase(object owner, bool create, XDProg program, CountryCode country, string vat)
        {
            using (var stream = typeof(Db).Assembly.GetManifestResourceStream("XDPeople.xd-schema.sql"))
            using (var reader = new StreamReader(stream))
            {
                CurrentDatabase.ExecuteCommand(reader.ReadToEnd());
            }
        }
    }

    /// <summary>
    /// One database connection setting. Every command opens its own connection.
    /// </summary>
    public class DbUniversal
    {
        public string Server { get; set; }
        public int Port { get; set; } = 3306;
        public string Database { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// User variables (@name) and several statements in one command are allowed, for the
        /// add-on's own DDL.
        /// </summary>
        internal string ConnectionString => new MySqlConnectionStringBuilder
        {
            Server = Server,
            Port = (uint)Port,
            Database = Database ?? string.Empty,
            UserID = UserName ?? string.Empty,
            Password = Password ?? string.Empty,
            AllowUserVariables = true,
            AllowBatch = true,
            CharacterSet = "utf8mb4"
        }.ConnectionString;

        public DbUniversal Clone()
        {
            return (DbUniversal)MemberwiseClone();
        }

        internal MySqlConnection OpenConnection()
        {
            var connection = new MySqlConnection(ConnectionString);
            connection.Open();
            return connection;
        }

        internal static MySqlCommand Command(MySqlConnection connection, MySqlTransaction transaction, string command, IDbDataParameter[] parameters)
        {
            var cmd = new MySqlCommand(command, connection, transaction);
            foreach (var parameter in parameters ?? new IDbDataParameter[0])
            {
                cmd.Parameters.Add(new MySqlParameter(parameter.ParameterName, parameter.Value ?? DBNull.Value));
            }
            return cmd;
        }

        /// <summary>
        /// Runs the command and returns the number of rows it touched.
        /// </summary>
        public int ExecuteCommand(string command, IDbDataParameter[] parameters = null)
        {
            using (var connection = OpenConnection())
            using (var cmd = Command(connection, null, command, parameters))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        public object ExecuteScalarCommand(string command, IDbDataParameter[] parameters = null)
        {
            using (var connection = OpenConnection())
            using (var cmd = Command(connection, null, command, parameters))
            {
                return cmd.ExecuteScalar();
            }
        }

        public DataTable GetDataTable(string command, IDbDataParameter[] parameters = null)
        {
            using (var connection = OpenConnection())
            using (var cmd = Command(connection, null, command, parameters))
            using (var adapter = new MySqlDataAdapter(cmd))
            {
                var table = new DataTable();
                adapter.Fill(table);
                return table;
            }
        }

        internal static IDbDataParameter P(string name, object value)
        {
            return new MySqlParameter(name, value ?? DBNull.Value);
        }
    }

    /// <summary>
    /// Reads rows into objects and writes objects into rows, matching columns and properties by
    /// name (case-insensitive). Only properties of simple types are columns.
    /// </summary>
    internal static class RowMapper
    {
        internal static List<T> Read<T>(DataTable table) where T : new()
        {
            var properties = table.Columns.Cast<DataColumn>()
                .Select(c => typeof(T).GetProperty(c.ColumnName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase))
                .ToArray();
            var list = new List<T>();
            foreach (DataRow row in table.Rows)
            {
                var item = new T();
                for (int i = 0; i < properties.Length; i++)
                {
                    if (properties[i] != null && properties[i].CanWrite && IsSimple(properties[i].PropertyType))
                    {
                        properties[i].SetValue(item, To(row[i], properties[i].PropertyType));
                    }
                }
                list.Add(item);
            }
            return list;
        }

        internal static bool IsSimple(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(Guid);
        }

        internal static object To(object value, Type type)
        {
            if (value == null || value is DBNull)
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(Guid))
            {
                return value is Guid guid ? guid : Guid.Parse(value.ToString());
            }
            if (type.IsEnum)
            {
                return Enum.ToObject(type, Convert.ToInt32(value));
            }
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// A provider of one XD table whose rows are the entities of type T, kept in a GlobalVars
    /// cache. Saves and deletes go through DataOperationsManager, which also refreshes the cache.
    /// </summary>
    public abstract class DataProvider<T> where T : class, new()
    {
        private static readonly Dictionary<string, Dictionary<string, bool>> _columns = new Dictionary<string, Dictionary<string, bool>>();

        protected DataProvider(DbUniversal database, string table, string keyColumn)
        {
            Database = database;
            Table = table;
            KeyColumn = keyColumn;
        }

        public DbUniversal Database { get; }
        protected string Table { get; }
        protected string KeyColumn { get; }

        /// <summary>
        /// The GlobalVars list that holds this table's rows.
        /// </summary>
        protected abstract List<T> Cache { get; }

        internal object KeyOf(T entity)
        {
            return typeof(T).GetProperty(KeyColumn).GetValue(entity);
        }

        /// <summary>
        /// The table's columns (name → auto increment), read once per database.
        /// </summary>
        private Dictionary<string, bool> Columns()
        {
            string cacheKey = Database.Database + "." + Table;
            lock (_columns)
            {
                if (!_columns.TryGetValue(cacheKey, out var columns))
                {
                    var table = Database.GetDataTable("SELECT COLUMN_NAME, EXTRA FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND LOWER(TABLE_NAME) = LOWER(@table)", new[] { DbUniversal.P("@table", Table) });
                    columns = table.Rows.Cast<DataRow>().ToDictionary(r => r[0].ToString(), r => r[1].ToString().Contains("auto_increment"), StringComparer.OrdinalIgnoreCase);
                    _columns[cacheKey] = columns;
                }
                return columns;
            }
        }

        /// <summary>
        /// Reads the rows, all of them or those whose key equals the given value.
        /// </summary>
        internal List<T> Load(object key = null)
        {
            string where = key == null ? string.Empty : $" WHERE {KeyColumn} = @key";
            var rows = RowMapper.Read<T>(Database.GetDataTable($"SELECT * FROM {Table}{where} ORDER BY {KeyColumn}", new[] { DbUniversal.P("@key", key) }));
            Complete(rows, key);
            return rows;
        }

        /// <summary>
        /// Fills what the row does not hold (e.g. an item's attributes and stock).
        /// </summary>
        protected virtual void Complete(List<T> rows, object key)
        {
        }

        /// <summary>
        /// Inserts (isNew) or updates the row. SyncStamp is left to the database; an auto-increment
        /// column is written only on insert and only when it is set; an empty Guid gets a new one.
        /// </summary>
        internal bool Save(T entity, bool isNew)
        {
            var columns = Columns();
            var values = new List<KeyValuePair<string, object>>();
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanRead && RowMapper.IsSimple(p.PropertyType)))
            {
                if (!columns.TryGetValue(property.Name, out bool autoIncrement) || property.Name == "SyncStamp")
                {
                    continue;
                }
                object value = property.GetValue(entity);
                if (value is Guid guid && guid == Guid.Empty && isNew && property.CanWrite)
                {
                    value = Guid.NewGuid();
                    property.SetValue(entity, value);
                }
                if (value is DateTime date && date == DateTime.MinValue || autoIncrement && (!isNew || Convert.ToInt64(value) == 0))
                {
                    continue;
                }
                values.Add(new KeyValuePair<string, object>(property.Name, value is Enum ? Convert.ToInt32(value) : value));
            }

            var parameters = values.Select((v, i) => DbUniversal.P("@p" + i, v.Value)).ToList();
            string sql;
            if (isNew)
            {
                sql = $"INSERT INTO {Table} ({string.Join(", ", values.Select(v => v.Key))}) VALUES ({string.Join(", ", values.Select((v, i) => "@p" + i))})";
            }
            else
            {
                parameters.Add(DbUniversal.P("@key", KeyOf(entity)));
                sql = $"UPDATE {Table} SET {string.Join(", ", values.Select((v, i) => v.Key + " = @p" + i))} WHERE {KeyColumn} = @key";
            }
            return Database.ExecuteCommand(sql, parameters.ToArray()) > 0;
        }

        internal bool Delete(T entity)
        {
            return Database.ExecuteCommand($"DELETE FROM {Table} WHERE {KeyColumn} = @key", new[] { DbUniversal.P("@key", KeyOf(entity)) }) > 0;
        }

        /// <summary>
        /// Puts the row as stored now (or nothing, when it is gone) in the place of the cached
        /// entity with the same key.
        /// </summary>
        internal virtual void Refresh(object key)
        {
            var stored = Load(key).FirstOrDefault();
            var cache = Cache;
            int index = cache.FindIndex(x => Equals(KeyOf(x), key));
            if (index >= 0 && stored != null)
            {
                cache[index] = stored;
            }
            else if (index >= 0)
            {
                cache.RemoveAt(index);
            }
            else if (stored != null)
            {
                cache.Add(stored);
            }
        }
    }
}
