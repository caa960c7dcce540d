namespace VelvaTo.Core.Interfaces
{
    /// <summary>
    /// The app's data access, offered as ISmartApp.DTO. Callers reach the database through the
    /// implementing class itself, so no member is declared here.
    /// </summary>
    public interface IDTO
    {
    }
}
