/*
 * Reads province codes from the ProvinceCodes table. Get builds a SQL string from a "1 = 1" base
 * plus one escaped condition per supplied argument, then maps each result row to a ProvinceCode.
 * Changes calls Get with only a since date. Unlike the locality version, Changes returns an empty
 * list instead of throwing when Get fails.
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
	public class ProvinceCodeController
	{
		private ISmartApp SmartApp { get; set; }
		private static string Entity { get { return typeof(Core.Models.ProvinceCode).Name; } }

		private const string _QueryProvinceCodes = @"select * from ProvinceCodes where 1 = 1 ";

		public ProvinceCodeController(ISmartApp smartApp)
		{
			this.SmartApp = smartApp;
		}

		public SmartResponse Get(string provinceID = "", string countryID = "", string provinceName = "", DateTime? sinceDate = null)
		{
			List<ProvinceCode> ProvinceCodes = new List<ProvinceCode>();

			try
			{
				StringBuilder strquery = new StringBuilder(_QueryProvinceCodes);

				if (!string.IsNullOrEmpty(provinceID))
				{
					// The provinceID filter must parse as a long and is inlined unquoted, while
					// the column is read back as a string.
					strquery.Append(" and ProvinceID = " + long.Parse(provinceID));
				}

				if (!string.IsNullOrEmpty(countryID))
				{
					strquery.Append($" and CountryID = '{EscapeSqlValue(countryID)}'");
				}

				if (!string.IsNullOrEmpty(provinceName))
				{
					strquery.Append($" and ProvinceName = '{EscapeSqlValue(provinceName)}'");
				}

				if (sinceDate.HasValue)
				{
					// The time of sinceDate is dropped, so the comparison covers the whole
					// starting day.
					strquery.Append(" and DtAlt >= '" + sinceDate.Value.ToString("yyyy-MM-dd") + "'");
				}

                using (DataTable resultTable = SQLUtility.GetDataTable(strquery.ToString()))
                {
					// Each row is copied field by field; a null DtAlt makes Field<DateTime> throw,
					// and the catch turns that into GetFailed.
					resultTable.Rows.Cast<DataRow>().ToList().ForEach(fe =>
					{
						ProvinceCodes.Add(new ProvinceCode
						{
							ProvinceID = fe.Field<string>("ProvinceID"),
							CountryID = fe.Field<string>("CountryID"),
							ProvinceName = fe.Field<string>("ProvinceName"),
							DtAlt = fe.Field<DateTime>("DtAlt"),
						});
					});
                }
			}
			catch (Exception ex)
			{
				return new SmartResponse().GetFailed(Entity, string.Empty, ex.Message);
			}
			return new SmartResponse { Status = HttpStatusCode.OK, Data = ProvinceCodes };

		}

        public static List<ProvinceCode> Changes(ISmartApp smartApp, DateTime SinceDate)
        {
            var provinceCodes = new List<ProvinceCode>();

            SmartResponse response = new ProvinceCodeController(smartApp).Get(sinceDate: SinceDate);

            // A non-OK response leaves the initial empty list, so callers cannot tell a failure
            // from having no changes.
            if (response.Status == HttpStatusCode.OK)
            {
                provinceCodes = response.Data as List<ProvinceCode>;
            }

            return provinceCodes;
        }

        private static string EscapeSqlValue(string value)
        {
            return value.Replace("\\", "\\\\").Replace("'", "''");
        }
    }
}
