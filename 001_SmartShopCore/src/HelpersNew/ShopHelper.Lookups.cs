using System;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using VelvaTo.XD.Helpers;
using XDPeople.Data;

namespace SmartShop.Core.HelpersNew
{
    /// <summary>
    /// The lookups of the back office that the shop connectors use, over the XD database.
    /// </summary>
    public partial class ShopHelper
    {
        /// <summary>
        /// An empty country falls back to the billing country. The zone is XD's region for the
        /// country: the national region for no country, the installation's own country or foreign
        /// tax rates switched off, and otherwise the country's own region (0 when XD has none).
        /// </summary>
        public short GetCustomerZone(string countryID, string BillToPartyCountryID)
        {
            if (string.IsNullOrWhiteSpace(countryID))
                countryID = BillToPartyCountryID;

            return new CustomerHelper(eCommerce.SmartApp).GetCustomerZoneID(countryID, eCommerce.Settings.Import.Sage.UseForeignTaxRate, true, false);
        }

        /// <summary>
        /// The shop id of the family, read from its extra data row of this store. No row, several
        /// rows or a non-numeric Value all return family 1.
        /// </summary>
        public int GetStoreFamilyID(string FamilyID)
        {
            try
            {
                return Convert.ToInt32(ControllersNew.SageController.GetUXSDExtraData()
                    .Single(w => w.Entity == "Family" && w.EntityID == FamilyID && w.Key2 == eCommerce.Settings.StoreID.ToString()).Value);
            }
            catch (Exception)
            {
                return 1;
            }
        }

        /// <summary>
        /// valueToGet 1 returns the province ID and 2 returns the locality ID. Any other value
        /// returns an empty string. A lookup that finds nothing yields null.
        /// </summary>
        public string GetProvinceLocality(int valueToGet, string countryID, string province, string locality)
        {
            string valueToReturn = string.Empty;

            switch (valueToGet)
            {
                case 1: // GetProvinceID
                    valueToReturn = Db.CurrentDatabase.ExecuteScalarCommand("SELECT ProvinceID FROM ProvinceCodes WHERE CountryID = @CountryID AND ProvinceName = @ProvinceName LIMIT 1",
                        new IDbDataParameter[] { new MySqlParameter("@CountryID", countryID), new MySqlParameter("@ProvinceName", province) })?.ToString();
                    break;
                case 2: // GetLocalityID
                    valueToReturn = Db.CurrentDatabase.ExecuteScalarCommand("SELECT LocalityID FROM LocalityCodes WHERE CountryID = @CountryID AND ProvinceID = @ProvinceID AND LocalityName = @LocalityName LIMIT 1",
                        new IDbDataParameter[] { new MySqlParameter("@CountryID", countryID), new MySqlParameter("@ProvinceID", province), new MySqlParameter("@LocalityName", locality) })?.ToString();
                    break;
                default:
                    valueToReturn = string.Empty;
                    break;
            }

            return valueToReturn;
        }

        /// <summary>
        /// The barcode of a colour and size of the item. XD keeps a single barcode on the item and
        /// none per colour or size, so every variant takes the item's barcode (empty when it has
        /// none).
        /// </summary>
        public string GetColorSizeBarcode(VelvaTo.Core.Models.Item item, int colorID, int sizeID)
        {
            return item.BarCode ?? string.Empty;
        }
    }
}
