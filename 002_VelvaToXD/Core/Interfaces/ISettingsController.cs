namespace VelvaTo.Core.Interfaces
{
    /// <summary>
    /// The program's local settings.
    /// </summary>
    public interface ISettingsController
    {
        T GetLocalSettings<T>();
        void SetLocalSetttings(object settings);
    }
}
