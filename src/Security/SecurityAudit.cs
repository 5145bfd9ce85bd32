using System;
using cyviRix.Framework.Interfaces;
using cyviRix.Framework.Security;
using Neo;
using System.Transactions;
using cyviRix.Framework.Util;
using cyviRix.Framework.Service;
using cyviRix.Framework.NeoWrapper;
using Neo.Core;
using cyviRix.Framework.Context;

namespace cyviRix.Framework.Security
{
	/// <summary>
	/// This class is handling writting security audit entries for this server.
	/// </summary>
	public class SecurityAudit
	{

        /// <summary>
        /// Queues an audit entry to be written asynchronously.
        /// </summary>
		public static void WriteAuditEntry(IDBContext database, Guid userUid, string message, string workstation)
		{
			ASyncNeoTasks.AddItem("cyviRix.Framework.Audit.Auditing", "SecurityAudit", new object[] { database, userUid, message, workstation });
		}
	}
}
