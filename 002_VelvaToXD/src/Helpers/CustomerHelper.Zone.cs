using System;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using XDPeople.Data;
using XDPeople.Utils;

namespace VelvaTo.XD.Helpers
{
    public partial class CustomerHelper
    {
        /// <summary>
        /// The id of the XD tax region (zone) for a customer of this country, or 0 when none fits.
        /// The region configured in XD (the national one) is used for an empty country, the
        /// installation's own country (Core.Defaults.CountryID), when foreign tax rates are off,
        /// when VAT is to be ignored, and when the invoice carries no VAT. Otherwise a foreign
        /// country takes its own region: a UX_SD_Region linked to it in UX_SD_Country_Region (by
        /// CountryID or ISOCountryID, any case) that is also an XD region, leaving out the EU
        /// group (UX_SD_Region 1); a country without one also takes the national region.
        /// </summary>
        public short GetCustomerZoneID(string countryID, bool useForeignTaxRate, bool invoiceHasVAT, bool ignoreVAT)
        {
            int nationalRegionID = GlobalVars.GlobalXConfigBE.RegionId;
            int regionID = nationalRegionID;

            if (!string.IsNullOrWhiteSpace(countryID)
                && !countryID.Trim().ToLower().Equals(Core.Defaults.CountryID)
                && useForeignTaxRate && invoiceHasVAT && !ignoreVAT)
            {
                try
                {
                    using (DataTable regions = Db.CurrentDatabase.GetDataTable(
                        "SELECT cr.UX_SD_RegionID FROM UX_SD_Country_Region cr INNER JOIN UX_SD_Region r ON r.id = cr.UX_SD_RegionID " +
                        "WHERE (lower(cr.CountryID) = @CountryID OR lower(cr.ISOCountryID) = @CountryID) AND cr.UX_SD_RegionID <> 1 ORDER BY cr.UX_SD_RegionID",
                        new IDbDataParameter[] { new MySqlParameter("@CountryID", countryID.Trim().ToLower()) }))
                    {
                        int countryRegionID = regions.Rows.Cast<DataRow>()
                            .Select(s => Convert.ToInt32(s["UX_SD_RegionID"]))
                            .FirstOrDefault(f => GlobalVars.GlobalListRegions.Exists(e => e.Id == f));

                        if (countryRegionID != 0)
                        {
                            regionID = countryRegionID;
                        }
                    }
                }
                catch (Exception ex)
                {
                    SmartApp.Logger.Error(ex, $"CustomerHelper GetCustomerZoneID. Error: {ex.Message}. CountryID: {countryID}");
                }
            }

            return GlobalVars.GlobalListRegions.Exists(e => e.Id == regionID) ? (short)regionID : (short)0;
        }
    }
}
