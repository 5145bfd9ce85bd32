using System;
using cyviRix.Framework.Interfaces;
using cyviRix.Framework.Security;
using Neo.Database;
using Neo;
using System.Transactions;
using cyviRix.Framework.ValueTypes;
using cyviRix.Framework.Util;
using cyviRix.Framework.Service;
using cyviRix.Framework.NeoWrapper;
using cyviRix.Framework.BusinessObjects;
using Neo.Core;
using Neo.Database.DbObjectStore;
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
