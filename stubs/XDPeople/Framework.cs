// Stand-in for the XD host SDK (the point-of-sale program that hosts the add-on), written from the
// add-on's calls; not the real SDK. The session settings and the save/delete entry point.
using XDPeople.Data;
using XDPeople.Entities;

namespace XDPeople.Framework
{
    public static class SystemSettings
    {
        /// <summary>
        /// The employee the session works as.
        /// </summary>
        public static UserBE CurrentUser { get; set; }
    }

    /// <summary>
    /// Writes entities through their provider and refreshes the matching GlobalVars list.
    /// </summary>
    public static class DataOperationsManager
    {
        /// <summary>
        /// Inserts (isNew) or updates the entity; false when no row was written.
        /// </summary>
        public static bool Save<T>(DataProvider<T> provider, T entity, bool isNew = false) where T : class, new()
        {
            bool saved = provider.Save(entity, isNew);
            provider.Refresh(provider.KeyOf(entity));
            return saved;
        }

        /// <summary>
        /// Deletes the entity's row; false when there was none.
        /// </summary>
        public static bool Delete<T>(DataProvider<T> provider, T entity) where T : class, new()
        {
            bool deleted = provider.Delete(entity);
            provider.Refresh(provider.KeyOf(entity));
            return deleted;
        }
    }
}
