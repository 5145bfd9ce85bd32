/*
 * Checks the current session user by running the ValidateUser procedure with the session SID under
 * the read-only anonymous known user, then shapes the result for each kind of caller. Execute,
 * reached through Start, returns a serializer over objects loaded into the context, while
 * CallValidateUser returns a raw DataSet that the three CheckUserAccount methods read. Both
 * lookups expect the person row in the second result table and audit its absence as a failure.
 * Execute and CheckUserAccount store KnownUser.FirstUser as the session's UserPRMUid when that row
 * has a UserPRMCount of zero.
 */
using System;
using System.Data;
using Neo.Core;
using cyviRix.Framework.Interfaces;
using System.Xml;
using cyviRix.Framework.NeoWrapper;
using cyviRix.Framework.Service;
 


namespace cyviRix.Framework.Security
{
	public class ValidateUserTask : SecuredSyncTask
	{
		#region Constructors
		public ValidateUserTask()
		{
		}
		#endregion

		/// <summary>
		/// Executes the state
		/// </summary>
		/// <param name="dbContext">The database context</param>
		public PrmDataSetSerializer Execute(IDBContext dbContext)
		{
			using (new KnownUserCall(KnownUser.ReadOnlyAnonymousUser))
			{
				using (ObjectContext objContext = dbContext.GetObjectContext(this.GetType().ToString(), true))
				{
					string sid = SecurityManager.GetSessionUserSID();
					// Results load into the object context rather than a detached set, because the
					// serializer built below works from that context.
					objContext.GetObjects("ValidateUser",
						new object[] {
							"@sid", sid
						});
					DataSet ds = ((IObjectStore)objContext).DataSet;
					// Like CallValidateUser, this reads the person from table 1; a failure is audited
					// and gives null.
					if (ds.Tables.Count < 2 || ds.Tables[1].Rows.Count == 0 || ds.Tables[1].Rows[0]["PersonUid"] == DBNull.Value)
					{
						SecurityAudit.WriteAuditEntry(dbContext, Guid.Empty, string.Format("Failed to validate {0} with sid {1}",
							SecurityManager.GetSessionUserName(), sid), SecurityManager.GetConnectedUri());
						return null;
					}
					// Requires exactly two tables and one row, stricter than the failure test
					// above; with more tables or rows the session value is left as it was.
					if (ds.Tables.Count == 2 &&
						ds.Tables[1].Rows.Count == 1 &&
						(int)ds.Tables[1].Rows[0]["UserPRMCount"] == 0)
					{
						SecurityManager.SessionSetData("UserPRMUid", KnownUser.FirstUser);
					}
					PrmDataSetSerializer ser = new PrmDataSetSerializer(objContext, false);
					ser.UseBusinessObjects = true;
					return ser;
				}
			}
		}
		/// <summary>
		/// Keeps only the name: null on failure, an empty string in the first-user case, otherwise
		/// the Name column.
		/// </summary>
		public string CheckUserAccountExternal(IDBContext dbContext)
		{
			Guid userPRMUid = Guid.Empty;
			return CheckUserAccount(dbContext, out userPRMUid);
		}

		/// <summary>
		/// Returns null after auditing when the second table is missing, empty or has a null
		/// PersonUid, so callers need only a null check before reading row 0 of table 1.
		/// </summary>
		DataSet CallValidateUser(IDBContext dbContext)
		{
			//method is not yet secure
			using (new KnownUserCall(KnownUser.ReadOnlyAnonymousUser))
			{
				
				using (ObjectContext objContext = dbContext.GetObjectContext("CallValidateUser", true))
				{
					string sid = SecurityManager.GetSessionUserSID();
					// Fetched straight from the data store as a DataSet, which is returned to the
					// caller and disposed there.
					DataSet ds = objContext.DbDataStore.FetchDataSet("ValidateUser",
						new object[] {
							"@sid", sid
						});
					if (ds.Tables.Count < 2 || ds.Tables[1].Rows.Count == 0 || ds.Tables[1].Rows[0]["PersonUid"] == DBNull.Value)
					{
						SecurityAudit.WriteAuditEntry(dbContext, Guid.Empty, 
							string.Format("Failed to validate {0} with sid {1}", SecurityManager.GetSessionUserName(), sid),
							SecurityManager.GetConnectedUri());
						return null;
					}
					return ds;
				}
			}
		}

		/// <summary>
		/// Example: one row with UserPRMCount 0 sets userPRMUid to KnownUser.FirstUser and returns
		/// ""; a row with a nonzero count gives that row's PersonUid and Name; a failed lookup
		/// leaves Guid.Empty and returns null.
		/// </summary>
		public string CheckUserAccount(IDBContext dbContext, out Guid userPRMUid)
		{
			userPRMUid = Guid.Empty;
			string userName = "";
			//method is secure and does not need outside access for unauthenticated users
			using (DataSet ds = CallValidateUser(dbContext))
			{
				if (ds == null)
				{
					return null;
				}
				if (ds.Tables.Count == 2 &&
					ds.Tables[1].Rows.Count == 1 &&
					(int)ds.Tables[1].Rows[0]["UserPRMCount"] == 0)
				{
					userPRMUid = KnownUser.FirstUser;
					SecurityManager.SessionSetData("UserPRMUid", KnownUser.FirstUser);
				}
				else if (ds.Tables.Count >= 2 && ds.Tables[1].Rows.Count >= 1)
				{
					userPRMUid = (Guid)ds.Tables[1].Rows[0]["PersonUid"];
					userName = ds.Tables[1].Rows[0]["Name"] as string;

				}
			}
			return userName;
		}

		/// <summary>
		/// Always returns a Root/Login document; the defaults of an empty UserName and Licensed
		/// false stay when validation fails or PersonUid is Guid.Empty. On success, access control
		/// is loaded for the person and the SID attribute holds the PersonUid as text.
		/// </summary>
		public string CheckUserAccountMobile( IDBContext dbContext)
		{
			Guid userPRMUid = Guid.Empty;
			XmlDocument doc = new XmlDocument();
			XmlElement root = doc.CreateElement("Root");
			doc.AppendChild(root);
			XmlElement loginEle = doc.CreateElement("Login");
			doc.DocumentElement.AppendChild(loginEle);
			loginEle.SetAttribute("UserName", "");
			loginEle.SetAttribute("Licensed", "false");
			using (DataSet ds = CallValidateUser(dbContext))
			{
				if (ds != null && ds.Tables.Count >= 2 && ds.Tables[1].Rows.Count >= 1)
				{
					Guid personUid = (Guid)ds.Tables[1].Rows[0]["PersonUid"];
					if (personUid != Guid.Empty)
					{
						LoadAccessControl accessControl = new LoadAccessControl();
						accessControl.LoadAccessControlServer(dbContext, personUid, true, true);
						loginEle.SetAttribute("SID", personUid.ToString());
						loginEle.SetAttribute("UserName", ds.Tables[1].Rows[0]["Name"] as string);
						bool? licensed = ds.Tables[1].Rows[0]["DralanoMobileLicense"] as bool?;
						// A DBNull column gives null through the as cast and so "false"; true is
						// lowercased to "true" to match that default.
						loginEle.SetAttribute("Licensed", licensed == null ? "false" : licensed.ToString().ToLower());
					}
				}
			}
			return doc.OuterXml;
		}

		/// <summary>
		/// True only when a non-empty PersonUid is found and access control is loaded; it differs
		/// from the mobile path in the last flag passed to LoadAccessControlServer.
		/// </summary>
		public bool CheckUserAccountSiteMaster(IDBContext dbContext)
		{
			bool success = false;
			using (DataSet ds = CallValidateUser(dbContext))
			{
				if (ds != null && ds.Tables.Count >= 2 && ds.Tables[1].Rows.Count >= 1)
				{
					Guid personUid = (Guid)ds.Tables[1].Rows[0]["PersonUid"];
					if (personUid != Guid.Empty)
					{
						LoadAccessControl accessControl = new LoadAccessControl();
						accessControl.LoadAccessControlServer(dbContext, personUid, true, false);
						success = true;
					}
				}
			}
			return success;
		}
		/// <summary>
		/// Executes the task.
		/// </summary>
		/// <param name="dbContext">The database context.</param>
		/// <param name="parameters">The parameters.</param>
		/// <returns></returns>
		public override object Start(IDBContext dbContext, params Object[] parameters)
		{
			// The parameters are not used; Start just runs Execute.
			return this.Execute(dbContext);
		}
	}
}
