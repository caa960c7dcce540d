namespace VelvaTo.Core.Models
{
    /// <summary>
    /// Settings of the back office.
    /// </summary>
    public class SystemSettings
    {
        public Currency BaseCurrency { get; set; }
    }
}
