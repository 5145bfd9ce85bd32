/*
 * Records security events by inserting one SecurityAudit row for each call, through an object
 * context on the given practice database.
 */
using System;
using cyviRix.Framework.Interfaces;
using Neo.Core;

namespace cyviRix.Framework.Audit
{
    public static class Auditing
    {
        /// <summary>
        /// Writes one row to the database's security audit.
        /// </summary>
        public static void SecurityAudit(IDBContext dbContext, Guid userUid, string message, string workstation)
        {
            // The context is disposed when the using block ends, after the insert has run.
            using (ObjectContext objectContext = dbContext.GetObjectContext("Auditing::SecurityAudit", true))
            {
                // The values go in as parameters, so message and workstation text never become
                // part of the SQL.
                var cmd = new DbObjectContextCommand("INSERT INTO SecurityAudit (UserUid, Message, Workstation) VALUES (@UserUid, @Message, @Workstation)");
                cmd.AddParameter("@UserUid", userUid);
                cmd.AddParameter("@Message", message);
                cmd.AddParameter("@Workstation", workstation);
                objectContext.ExecuteNonQuery(cmd);
            }
        }
    }
}
