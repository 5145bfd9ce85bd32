using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using cyviRix.Framework.Context;
using cyviRix.Framework.NeoWrapper;
using cyviRix.Server;
using Framework.WCFExtensions;
using Neo.Core;
using Xunit;

namespace cyviRix.Framework.Tests
{
    /// <summary>
    /// Opens the server's hosts once, through the start program's own code, on the database that
    /// stubs/postgres/start.sh prepared for them (backend_tests).
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public const string BaseAddress = "http://127.0.0.1:8741/BackendTests/";
        public static readonly DBContext Database = new DBContext("Server=127.0.0.1;Database=backend_tests");
        private readonly List<ServiceHost> _hosts;

        public ServerFixture()
        {
            _hosts = ServerHost.Open(BaseAddress, "cyviRix.Framework.Security.cyviRixSecurityProviderNT, cyviRix.Framework");
        }

        public PRMServerContext Server => new PRMServerContext(BaseAddress, Database);

        /// <summary>
        /// Starts a new client session and returns its id.
        /// </summary>
        public static string NewSession()
        {
            return ExceptionMarshallingMessageInspector.SessionId = Guid.NewGuid().ToString();
        }

        public static object Sql(string sql, params object[] nameValuePairs)
        {
            using (ObjectContext context = Database.GetObjectContext("tests", true))
            {
                var cmd = new DbObjectContextCommand(sql);
                for (int i = 0; i < nameValuePairs.Length; i += 2)
                    cmd.AddParameter((string)nameValuePairs[i], nameValuePairs[i + 1]);
                return context.ExecuteScalar(cmd);
            }
        }

        /// <summary>
        /// Waits for the asynchronous audit row whose message contains text; null when none comes.
        /// </summary>
        public static string WaitForAudit(string text)
        {
            for (int i = 0; i < 50; i++)
            {
                var message = Sql("SELECT Message FROM SecurityAudit WHERE Message LIKE @Text ORDER BY AuditId DESC LIMIT 1", "@Text", "%" + text + "%") as string;
                if (message != null)
                    return message;
                Thread.Sleep(100);
            }
            return null;
        }

        public void Dispose()
        {
            _hosts.ForEach(host => host.Close());
        }
    }

    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
