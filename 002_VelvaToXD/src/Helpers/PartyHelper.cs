/*
 * Looks up, with a case-insensitive SQL match, whether a country is listed in region 1 of the
 * country-region table. It returns the stored CountryID, or an empty string when no row matches.
 */
using System;
using System.Linq;
using VelvaTo.Core.API;
using VelvaTo.Core.Models;
using VelvaTo.Core.Utilities;
using VelvaTo.Core.Enums;
using System.Data;
using VelvaTo.XD.Interfaces;

using VelvaTo.XD.Utilities;

namespace VelvaTo.XD.Helpers
{
    public class PartyHelper
    {
        private readonly ISmartApp SmartApp;

        public PartyHelper(ISmartApp smartApp)
        {
            this.SmartApp = smartApp;
        }

        //Retorna o countryId na UE de acordo com o countryId passado por parametro
        public static string GetCountryIDInUE(string countryID)
        {
            string cOUNTRY_ID_UE = string.Empty;

            // Single quotes are doubled so the value stays inside the SQL string literal; top 1
            // means the loop assigns at most once.
            foreach (DataRow row in SQLUtility.GetDataTable("select top 1 CountryID from UX_SD_Country_Region where lower(CountryID) = '" + countryID.ToLower().Replace("'", "''") + "' and UX_SD_RegionID = 1").Rows)
            {
                cOUNTRY_ID_UE = row["CountryID"].ToString();
            }

            return cOUNTRY_ID_UE;
        }
    }
}
