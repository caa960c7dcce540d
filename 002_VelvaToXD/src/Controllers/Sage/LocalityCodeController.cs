/*
 * Reads locality codes straight from the LocalityCodes table with a SQL string built from optional
 * filters. Get appends one condition per non-empty argument, runs the query through
 * SQLUtility.GetDataTable, and copies each row into a LocalityCode. A parse error, a query error
 * or an error in a row turns into a GetFailed response. Changes is the since-date entry point, and
 * it throws when Get does not return OK.
 */
using VelvaTo.Core.Models;
using VelvaTo.Core.Utilities;
using VelvaTo.XD.Designs;
using VelvaTo.XD.Interfaces;
using VelvaTo.XD.Utilities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Text;
using VelvaTo.Core.Extensions;

namespace VelvaTo.XD.Controllers.Sage
{
	public class LocalityCodeController
	{
        private ISmartApp SmartApp { get; set; }
        private static string Entity { get { return typeof(Core.Models.LocalityCode).Name; } }

		/// <summary>
		/// The constant condition "1 = 1" lets every optional filter be appended as " and ..."
		/// without tracking whether it is the first one.
		/// </summary>
		private const string _QueryLocalityCodes = @"select * from LocalityCodes where 1 = 1 ";

		public LocalityCodeController(ISmartApp smartApp)
		{
            this.SmartApp = smartApp;
        }

		public SmartResponse Get(string LocalityID = "", string countryID = "", string LocalityName = "", DateTime? sinceDate = null)
		{
            List<LocalityCode> LocalityCodes = new List<LocalityCode>();

            try
			{
				StringBuilder strquery = new StringBuilder(_QueryLocalityCodes);

				if (!string.IsNullOrEmpty(LocalityID))
				{
					// LocalityID must parse as a long, so text like "12a" throws FormatException
					// and the call returns GetFailed; the number is inlined without quotes.
					strquery.Append(" and LocalityID = " + long.Parse(LocalityID));
				}

                if (!string.IsNullOrEmpty(countryID))
                {
                    // Text values are escaped and then wrapped in single quotes, so O'Neil becomes
                    // 'O''Neil'.
                    strquery.Append($" and CountryID = '{EscapeSqlValue(countryID)}'");
                }

                if (!string.IsNullOrEmpty(LocalityName))
                {
                    strquery.Append($" and LocalityName = '{EscapeSqlValue(LocalityName)}'");
                }

                if (sinceDate.HasValue)
                {
                    // Only the date part is sent, as yyyy-MM-dd, so rows changed earlier on the
                    // same day as sinceDate are included.
                    strquery.Append(" and DtAlt >= '" + sinceDate.Value.ToString("yyyy-MM-dd") + "'");
                }

                using (DataTable resultTable = SQLUtility.GetDataTable(strquery.ToString()))
                {
                    // Field<long> and Field<DateTime> throw on a DBNull value, so one row with a
                    // null LocalityID or DtAlt makes the whole call return GetFailed.
                    resultTable.Rows.Cast<DataRow>().ToList().ForEach(fe =>
                    {
                        LocalityCodes.Add(new LocalityCode
                        {
                            LocalityID = fe.Field<long>("LocalityID"),
                            CountryID = fe.Field <string>("CountryID"),
                            LocalityName = fe.Field<string>("LocalityName"),
                            DtAlt = fe.Field <DateTime>("DtAlt"),
                        });
                    });
                }
            }
			catch (Exception ex)
			{
                return new SmartResponse().GetFailed(Entity, string.Empty, ex.Message);
            }
			return new SmartResponse { Status = HttpStatusCode.OK, Data = LocalityCodes};

        }

        public static List<LocalityCode> Changes(ISmartApp smartApp, DateTime SinceDate)
        {
            var localityCodes = new List<LocalityCode>();

            SmartResponse response = new LocalityCodeController(smartApp).Get(sinceDate: SinceDate);

            // On failure an exception is thrown, so callers can tell an error from having no
            // changes.
            if (response.Status == HttpStatusCode.OK)
            {
                // Get always puts a List<LocalityCode> in Data on success, so this cast does not
                // yield null on the OK path.
                localityCodes = response.Data as List<LocalityCode>;
            }
            else
            {
                throw new InvalidOperationException("Fetching " + Entity + " changes failed.");
            }

            return localityCodes;
        }

        /// <summary>
        /// Backslashes are doubled first and then single quotes, so a\b'c becomes a\\b''c;
        /// reversing the order would not change the result here, because neither replacement adds
        /// the other character.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value.Replace("\\", "\\\\").Replace("'", "''");
        }
    }
}
