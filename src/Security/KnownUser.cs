using System;

namespace cyviRix.Framework.Security
{
    /// <summary>
    /// Built-in users that have no UserPRM row.
    /// </summary>
    public static class KnownUser
    {
        /// <summary>
        /// The server itself, for replication and audit entries.
        /// </summary>
        public static readonly Guid SystemUser = new Guid("00000000-0000-0000-0000-000000000001");
    }
}
