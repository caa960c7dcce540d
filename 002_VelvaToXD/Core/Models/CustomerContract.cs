using System;

namespace VelvaTo.Core.Models
{
    /// <summary>
    /// A contract line given for a customer: which document to create, when and where.
    /// </summary>
    public class ContractList
    {
        public double CustomerID { get; set; }

        public int CustomerContractID { get; set; }

        public string DocumentToCreate { get; set; }

        public string SerialToCreate { get; set; }

        public short WarehouseID { get; set; }

        public DateTime InitialDate { get; set; }

        public DateTime FinalDate { get; set; }

        public DateTime NextContractDate { get; set; }

        public bool ContractTaxIncluded { get; set; }

        public short PriceLineID { get; set; }
    }

    /// <summary>
    /// A contract as it is stored with a customer.
    /// </summary>
    public class CustomerContract
    {
        public double CustomerID { get; set; }

        public int CustomerContractID { get; set; }

        public string DocumentToCreate { get; set; }

        public string SerialToCreate { get; set; }

        public short WarehouseID { get; set; }

        public DateTime InitialDate { get; set; }

        public DateTime FinalDate { get; set; }

        public DateTime NextContractDate { get; set; }

        public bool ContractTaxIncluded { get; set; }

        public short PriceLineID { get; set; }
    }
}
