/*
 * Holds the SmartApp for SalePrice work. Its static Changes returns a newly created, empty
 * SalePrice list for any SinceDate, and Entity supplies the SalePrice type name. The code here
 * reads no database or cached list.
 */
using AutoMapper;
using VelvaTo.Core.Models;
using VelvaTo.XD.Interfaces;
using System;
using System.Collections.Generic;

namespace VelvaTo.XD.Controllers.Sage
{
    public class ItemSellingPriceController
    {
        private ISmartApp SmartApp;
        private static string Entity => typeof(SalePrice).Name;
        public ItemSellingPriceController(ISmartApp smartApp)
        {
            SmartApp = smartApp;
        }

        public static List<SalePrice> Changes(ISmartApp smartApp, DateTime SinceDate)
        {
            List<SalePrice> itemSellingPrices = new List<SalePrice>();
            var configurationMapper = smartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper();
            return itemSellingPrices;
        }
        
    }
}
