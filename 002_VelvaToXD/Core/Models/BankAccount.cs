/*
 * Two plain data classes describe a bank account: BankAccount as it is given with a party, and
 * PartyBankAccount as it is stored with one. Neither class has any behaviour. Each property starts
 * at its type's default, so an unset amount reads as 0, an unset flag as false and an unset text
 * as null. The two classes share most property names. PartyBankAccount adds BankAccountId and
 * CountryId, and it spells the other identifiers with Id where BankAccount uses ID.
 */
namespace VelvaTo.Core.Models
{
    /// <summary>
    /// A bank account given with a party.
    /// </summary>
    public class BankAccount
    {
        public string AccessPassword { get; set; }

        public string AccountCheckDigit { get; set; }

        public string AccountNumber { get; set; }

        /// <summary>
        /// Amounts and rates in this class are doubles, so sums of them carry binary rounding
        /// rather than exact decimal cents.
        /// </summary>
        public double AllowedOverdraw { get; set; }

        public string BankAccountKey { get; set; }

        public string BankCode { get; set; }

        public string BankID { get; set; }

        public string BankName { get; set; }

        public string BankSwift { get; set; }

        public double BorrowingRate { get; set; }

        public string BranchCode { get; set; }

        public short CCardAccountPayDay { get; set; }

        public short CCardAccountReferenceDay { get; set; }

        public string CCardCurrentAccountID { get; set; }

        /// <summary>
        /// BankAccount carries only the country's name, while PartyBankAccount carries both
        /// CountryId and CountryName.
        /// </summary>
        public string CountryName { get; set; }

        public double CurrencyExchange { get; set; }

        public double CurrencyFactor { get; set; }

        public string CurrencyID { get; set; }

        public bool DefaultBankAccount { get; set; }

        public string Description { get; set; }

        public string DirectDebitAuthorization { get; set; }

        /// <summary>
        /// The final month and year are two separate shorts rather than one date, so each must be
        /// set on its own.
        /// </summary>
        public short DirectDebitFinalMonth { get; set; }

        public short DirectDebitFinalYear { get; set; }

        public double DirectDebitMaximumAmount { get; set; }

        public short DirectDebitStatus { get; set; }

        public bool DirectDebitWithBoundaries { get; set; }

        public double DiscBillsHandlingCharge { get; set; }

        public double DiscBillsInterestRate { get; set; }

        public bool DoNotExpressInReport { get; set; }

        public string FormattedDAN { get; set; }

        public string FormattedIBAN { get; set; }

        public bool Inactive { get; set; }

        public double LendingRate { get; set; }

        public double MaximumBalance { get; set; }

        public double MinimumBalance { get; set; }

        public int PartyAddressID { get; set; }

        /// <summary>
        /// A party number is a double, the same type as Customer.CustomerID, so the two compare
        /// directly without conversion.
        /// </summary>
        public double PartyID { get; set; }

        public string RemittanceAccount { get; set; }

        public string RemittanceSuffix { get; set; }

        public string RemittanceSuffix58 { get; set; }

        public bool UsedAsRemittanceDefault { get; set; }

        public bool UsedInBankReceipt { get; set; }
    }

    /// <summary>
    /// A bank account as it is stored with a party.
    /// </summary>
    public class PartyBankAccount
    {
        public string AccessPassword { get; set; }

        public string AccountCheckDigit { get; set; }

        public string AccountNumber { get; set; }

        public double AllowedOverdraw { get; set; }

        /// <summary>
        /// Only the stored form has its own account number; the given form has no field for it.
        /// </summary>
        public int BankAccountId { get; set; }

        public string BankAccountKey { get; set; }

        public string BankCode { get; set; }

        /// <summary>
        /// This uses the Id suffix where BankAccount uses ID. The property lookup in GetList tries
        /// an exact match first and then ignores case, so a filter naming either BankID or BankId
        /// finds this property.
        /// </summary>
        public string BankId { get; set; }

        public string BankName { get; set; }

        public string BankSwift { get; set; }

        public double BorrowingRate { get; set; }

        public string BranchCode { get; set; }

        public short CCardAccountPayDay { get; set; }

        public short CCardAccountReferenceDay { get; set; }

        public string CCardCurrentAccountId { get; set; }

        public string CountryId { get; set; }

        public string CountryName { get; set; }

        public double CurrencyExchange { get; set; }

        public double CurrencyFactor { get; set; }

        public string CurrencyId { get; set; }

        public bool DefaultBankAccount { get; set; }

        public string Description { get; set; }

        public string DirectDebitAuthorization { get; set; }

        public short DirectDebitFinalMonth { get; set; }

        public short DirectDebitFinalYear { get; set; }

        public double DirectDebitMaximumAmount { get; set; }

        public short DirectDebitStatus { get; set; }

        public bool DirectDebitWithBoundaries { get; set; }

        public double DiscBillsHandlingCharge { get; set; }

        public double DiscBillsInterestRate { get; set; }

        public bool DoNotExpressInReport { get; set; }

        public string FormattedDAN { get; set; }

        public string FormattedIBAN { get; set; }

        public bool Inactive { get; set; }

        public double LendingRate { get; set; }

        public double MaximumBalance { get; set; }

        public double MinimumBalance { get; set; }

        public int PartyAddressId { get; set; }

        public double PartyId { get; set; }

        public string RemittanceAccount { get; set; }

        public string RemittanceSuffix { get; set; }

        public string RemittanceSuffix58 { get; set; }

        public bool UsedAsRemittanceDefault { get; set; }

        public bool UsedInBankReceipt { get; set; }
    }
}
