namespace VelvaTo.Core.Interfaces
{
    /// <summary>
    /// Checks the app's licence; T is the licence model.
    /// </summary>
    public interface ILicensing<T>
    {
        void Init(bool showMessages, bool exitOnError);
    }
}
