using Neo.Core;

namespace cyviRix.Framework.Interfaces
{
    /// <summary>
    /// Names one practice database: the server it is on and its name.
    /// </summary>
    public interface IDBContext
    {
        /// <summary>
        /// A new object context on this database; name tells who uses it.
        /// </summary>
        ObjectContext GetObjectContext(string name, bool newContext);

        string Server { get; }

        string Database { get; }
    }
}
