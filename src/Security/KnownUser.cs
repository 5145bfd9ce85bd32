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

        /// <summary>
        /// Reads on behalf of a caller whose account is not resolved yet.
        /// </summary>
        public static readonly Guid ReadOnlyAnonymousUser = new Guid("00000000-0000-0000-0000-000000000002");

        /// <summary>
        /// The session's user while the database has no UserPRM row, so the first setup can sign in.
        /// The ValidateUser procedure of src/Database/Schema.sql returns it too.
        /// </summary>
        public static readonly Guid FirstUser = new Guid("00000000-0000-0000-0000-000000000003");
    }
}
