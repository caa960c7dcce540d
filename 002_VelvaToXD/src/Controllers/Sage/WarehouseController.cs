using VelvaTo.XD.Interfaces;
using System;
using System.Collections.Generic;
using XDPeople.Entities;
using XDPeople.Utils;

namespace VelvaTo.XD.Controllers.Sage
{
    /// <summary>
    /// XD's warehouses, read from the cached GlobalVars.GlobalListWarehouses.
    /// </summary>
    public class WarehouseController
    {
        private ISmartApp SmartApp { get; set; }

        public WarehouseController(ISmartApp smartApp)
        {
            this.SmartApp = smartApp;
        }

        /// <summary>
        /// XD keeps no change date on its warehouses, so every warehouse is returned whatever
        /// SinceDate is.
        /// </summary>
        public static List<WarehouseBE> Changes(ISmartApp smartApp, DateTime SinceDate)
        {
            return new List<WarehouseBE>(GlobalVars.GlobalListWarehouses);
        }
    }
}
