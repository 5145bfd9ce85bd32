/*
 * Implements the external security provider using the Windows identity of the current WCF service
 * call and the WinNT directory provider of the user's domain. Logon copies the name and SID from
 * that identity, password expiry is always reported as -1, and Logoff does nothing. Directory
 * search either looks up one account by name or lists every User entry in the domain, filling only
 * account name, SID, Guid and description and leaving the name, email and phone fields empty.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ServiceModel;
using System.Security.Principal;
using cyviRix.Framework.Interfaces;
using System.DirectoryServices;
using cyviRix.Framework.Util;
using cyviRix.Framework.Exceptions;
using System.Diagnostics;

namespace cyviRix.Framework.Security
{
	class cyviRixSecurityProviderNT : IExternalcyviRixSecurityProvider
	{
		protected static log4net.ILog logger = Logging.MyLogger;
		#region IExternalcyviRixSecurityProvider Members

		/// <summary>
		/// Success depends only on the service call carrying a Windows identity; the password in
		/// userCred is not read, and any user name passed in is replaced by the identity's name.
		/// </summary>
		public bool Logon(ref UserCredentials userCred)
		{
			bool success = false;
			WindowsIdentity wi = ServiceSecurityContext.Current.WindowsIdentity;
			if (wi != null)
			{
				userCred.UserName = wi.Name;
				userCred.SID = wi.User.ToString();
				success = true;
			}
			return success;
		}

		public void Logoff()
		{
		}

		public int GetPasswordExpiration(String domainName, String userName)
		{
			// -1 is the value the AD provider returns for a password that never expires.
			return -1;
		}


		public UserDirectoryEntry[] cyviRixDirectorySearch(UserDirectoryEntry searchParms)
		{
			// A domain stored in the session comes first; the process's own domain is used when
			// none is stored.
			string domain = SecurityManager.SessionGetData("UserDomain") as string;
			if (string.IsNullOrEmpty(domain))
			{
				domain = Environment.UserDomainName;
			}
			
			try
			{				
				string currentDomain = string.Format("WinNT://{0}", domain);
				using (DirectoryEntry de = new DirectoryEntry(currentDomain))
				{
					List<UserDirectoryEntry> entries = new List<UserDirectoryEntry>();
					int result = 0;
					if (!string.IsNullOrEmpty(searchParms.AccountName))
					{
						try
						{
							// Looks for an exact account name with any "*" removed, so a prefix
							// like "smi*" becomes the exact name "smi". When the name is not found
							// or a property read fails, no user is returned.
							using (DirectoryEntry child = de.Children.Find(searchParms.AccountName.Replace("*", "")))
							{
								if (child != null)
								{
									entries.Add(new UserDirectoryEntry());
									entries[result].Guid = child.Guid.ToString();
									entries[result].AccountName = child.Properties["Name"].Value.ToString();
									entries[result].SID = new SecurityIdentifier((byte[])child.Properties["objectSid"].Value, 0).ToString();
									entries[result].Description = child.Properties["Description"].Value.ToString();
									entries[result].LastName = "";
									entries[result].FirstName = "";
									entries[result].Email = "";
									entries[result].PhoneNumber = "";
									return entries.ToArray();
								}
							}
						}
						catch (Exception)
						{
							return new UserDirectoryEntry[0];
						}
					}// else get them all
					// Reached with no account name, or when the lookup gave no entry: every child
					// whose schema class is User is listed, and other entries are skipped but
					// still disposed.
					foreach (DirectoryEntry child in de.Children)
					{
						string schemaClassName = child.SchemaClassName;
						if (schemaClassName == "User")
						{
							if (logger.IsDebugEnabled)
							{
								StringBuilder dbg = new StringBuilder(child.Name + " " + child.Username);
								foreach (string propertyName in child.Properties.PropertyNames)
								{
									foreach (Object propertyValue in child.Properties[propertyName])
									{
										dbg.AppendLine("  name=" + propertyName + "  value=" + propertyValue);
									}
								}
								logger.Debug(dbg);
							}
							entries.Add(new UserDirectoryEntry());
							entries[result].Guid = child.Guid.ToString();
							entries[result].AccountName = child.Properties["Name"].Value.ToString();
							entries[result].SID = new SecurityIdentifier((byte[])child.Properties["objectSid"].Value, 0).ToString();
							entries[result].Description = child.Properties["Description"].Value.ToString();
							entries[result].LastName = "";
							entries[result].FirstName = "";
							entries[result].Email = "";
							entries[result].PhoneNumber = "";
							// Must advance with each entries.Add, because the fields above are set
							// through entries[result].
							result++;
						}
						child.Dispose();
					}
					return entries.ToArray();
				}
			}
			catch (Exception e)
			{
				// Any failure, including a null property value in a single entry, ends the whole
				// listing with a SecurityException that carries the original error as its inner
				// exception.
				throw new System.Security.SecurityException("Active Directory Error: ", e);
			}
		}
		#endregion
	}
}
