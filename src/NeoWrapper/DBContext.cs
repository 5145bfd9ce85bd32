/*
 * Names a practice database by server and database name, and crosses WCF as a data contract. An
 * instance comes from the two names or from a parsed string, and ToString writes that string form
 * back, so a DbContextString can be turned into a DBContext and back again.
 */
using System;
using System.Runtime.Serialization;
using cyviRix.Framework.Interfaces;
using Neo.Core;

namespace cyviRix.Framework.NeoWrapper
{
    /// <summary>
    /// An IDBContext that crosses WCF. Its string form is "Server=host;Database=name".
    /// </summary>
    [DataContract]
    public class DBContext : IDBContext
    {
        public DBContext(string server, string database)
        {
            Server = server;
            Database = database;
        }

        public DBContext(string dbContextString)
        {
            // Each part is split at its first '=' only, and keys match without regard to case.
            // Unknown keys and parts without '=' are skipped, which can leave Server or Database
            // null. Example: " server = h ;DATABASE=db;x" gives Server "h" and Database "db".
            foreach (string part in dbContextString.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pair = part.Split(new[] { '=' }, 2);
                if (pair.Length == 2 && pair[0].Trim().Equals("Server", StringComparison.OrdinalIgnoreCase))
                    Server = pair[1].Trim();
                else if (pair.Length == 2 && pair[0].Trim().Equals("Database", StringComparison.OrdinalIgnoreCase))
                    Database = pair[1].Trim();
            }
        }

        [DataMember]
        public string Server { get; private set; }

        [DataMember]
        public string Database { get; private set; }

        public ObjectContext GetObjectContext(string name, bool newContext)
        {
            // name and newContext are not used; each call returns a new ObjectContext on the two
            // names.
            return new ObjectContext(Server, Database);
        }

        public override string ToString()
        {
            return string.Format("Server={0};Database={1}", Server, Database);
        }
    }
}
