using cyviRix.Framework.Interfaces;

namespace cyviRix.Framework.Service
{
    /// <summary>
    /// A task the task service runs only for a signed-in session.
    /// </summary>
    public abstract class SecuredSyncTask
    {
        public abstract object Start(IDBContext dbContext, params object[] parameters);
    }
}
