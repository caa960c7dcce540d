namespace VelvaTo.Core.Models
{
    /// <summary>
    /// A user of the back office.
    /// </summary>
    public class SystemUser
    {
        public double SystemUserID { get; set; }

        public string Name { get; set; }
    }

    /// <summary>
    /// The e-mail settings of a user.
    /// </summary>
    public class EmailConfiguration
    {
    }
}
