/*
 * Runs caller-supplied SQL against the application database through SQLUtility. PostV2 accepts a
 * query only if SQLUtility.IsValidSelectStatement approves it and returns the resulting DataTable
 * as a JSON token. A query it does not approve is logged and answered as forbidden. The internal
 * helpers run a command either for its effects or followed by a LAST_INSERT_ID() select that
 * returns the new row's id.
 */
using System;
using System.Data;
using VelvaTo.Core.Interfaces;
using VelvaTo.Core.Models;
using VelvaTo.Core.Utilities;
using VelvaTo.XD.Utilities;

namespace VelvaTo.XD.Controllers.Sage
{
    public class QueryController
    {
        private ISmartApp SmartApp;

        private string Entity => "Query";

        #region Constructors

        public QueryController(ISmartApp smartApp)
        {
            SmartApp = smartApp;
        }
        #endregion

        public SmartResponse PostV2(QueryModel Obj)
        {
            var _returnObject = new SmartResponse();

            try
            {
                var isValidQuery = SQLUtility.IsValidSelectStatement(Obj.Query);
                if (isValidQuery)
                {
                    // The DataTable is disposed when the try block ends, after JToken.FromObject
                    // has built the JSON from it.
                    using var dataTable = DynamicSqlQueryV2(Obj.Query);

                    _returnObject = _returnObject.OkWithoutSerializer(Newtonsoft.Json.Linq.JToken.FromObject(dataTable));
                }
                else
                {
                    // A rejected query is logged at info level with its full text before the
                    // forbidden response is returned.
                    SmartApp.Logger.Info($"QueryController->PostV2. Query: {Obj.Query}");
                    _returnObject = _returnObject.PostForbidden(Entity);
                }

            }
            catch (Exception ex)
            {
                SmartApp.Logger.Error($"Error: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}. StackTrace: {ex.StackTrace}");
                // Any error, including one raised during validation, becomes a PostFailed response
                // carrying the message.
                _returnObject = _returnObject.PostFailed(Entity, ex.Message);
            }

            return _returnObject;
        }


        public static DataTable DynamicSqlQueryV2(string sql, int connectionTimeout = 15, params object[] parameters)
        {
            return SQLUtility.GetDataTable(sql);
        }

        internal void ExecuteSqlCommandWithAffectedRows(string sql, int connectionTimeout = 15,
            params object[] parameters)
        {
            var sqlUtility =
                new SQLUtility(SmartApp);
            sqlUtility.ExecuteCommand(sql, 15);
        }

        internal int ExecuteSqlCommandWithLastID(string sql, int connectionTimeout = 15,
            params object[] parameters)
        {
            // The id query is appended after a semicolon, so the statement and the select run as
            // one batch. A null scalar returns 0, and Convert.ToInt32 throws when the value is
            // outside the int range.
            var identity = SQLUtility.ExecuteCommandScalar($"{sql};SELECT LAST_INSERT_ID();");
            if (identity == null)
                return 0;

            var id = Convert.ToInt32(identity);
            return id;
        }
    }
}
