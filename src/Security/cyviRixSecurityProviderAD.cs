using System;
using System.Text;
using System.ServiceModel;
using System.Security.Principal;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using cyviRix.Framework.Interfaces;
using cyviRix.Framework.Util;
using cyviRix.Framework.Exceptions;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Microsoft.Win32.SafeHandles;

namespace cyviRix.Framework.Security
{
	/// <summary>
	/// Authenticates a user against the domain and reads directory data through LDAP. Logon tries
	/// the caller's WCF Windows identity first, then the supplied credentials.
	/// </summary>
	class cyviRixSecurityProviderAD : IExternalcyviRixSecurityProvider
	{
		protected log4net.ILog logger = Logging.MyLogger;
		
		#region WinAPI specific

		private enum LogonProviders : uint
		{
			Default = 0,
			WinNT35 = 1,
			WinNT40 = 2,
			WinNT50 = 3
		}
		private enum LogonTypes : uint
		{
			Interactive = 2,
			Network = 3,
			Batch = 4,
			Service = 5,
			Unlock = 7,
			NetworkCleartext = 8,
			NewCredentials = 9
		}

		[DllImport("advapi32.dll", EntryPoint = "LogonUser", SetLastError = true)]
		static extern bool LogonUser(
			String principal,
			String authority,
			String password,
			LogonTypes logonType,
			LogonProviders logonProvider,
			out IntPtr token);

		[DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
		static extern bool CloseHandle(IntPtr handle);

		#endregion

		#region Error Strings

		//The user's password must be changed before logging on the first time.
		public const int ERROR_PASSWORD_MUST_CHANGE = 1907;

		//Logon failure: unknown user name or bad password. 
		public const int ERROR_LOGON_FAILURE = 1326;

		//Logon failure: user account restriction. Possible reasons are blank passwords not allowed, 
		//logon hour restrictions, or a policy restriction has been enforced.
		public const int ERROR_ACCOUNT_RESTRICTION = 1327;

		//Logon failure: the user account is disabled. 
		public const int ERROR_ACCOUNT_DISABLED = 1331;

		//Logon failure: account logon time restriction violation. 
		public const int ERROR_INVALID_LOGON_HOURS = 1328;

		//There are currently no logon servers available to service the logon request. 
		public const int ERROR_NO_LOGON_SERVERS = 1311;

		//Logon failure: user not allowed to log on to this computer. 
		public const int ERROR_INVALID_WORKSTATION = 1329;

		//Logon failure: the referenced account is currently locked out and may not be logged on to
		public const int ERROR_ACCOUNT_LOCKED_OUT = 1909;

		//Logon failure: the user account has expired
		public const int ERROR_ACCOUNT_EXPIRED = 1793;

		//Logon failure: the specified account password has expired
		public const int ERROR_PASSWORD_EXPIRED = 1330;

		#endregion

		#region IExternalcyviRixSecurityProvider Members

		public bool Logon(ref UserCredentials userCred)
		{
			bool success = false;
			string log = "";
			bool logonUserRequired = false;
			try
			{
				log = "Logon start - get wi2. ";
				// The null-conditional handles calls with no WCF security context, such as
				// in-process hosting. The fallback below runs in that case.
				WindowsIdentity ident = ServiceSecurityContext.Current?.WindowsIdentity;
				if (ident == null)
				{
					log += "wi2 is null. ";
					// This code allows us to try to login with active directory credentials when the browser and service are on the same computer.
					using (PrincipalContext ctx = new PrincipalContext(ContextType.Domain, userCred.Domain))
					{
						log += "pc created for domain:" + userCred.Domain + ". ";
						if (ctx.ValidateCredentials(userCred.UserName, userCred.Password, ContextOptions.Negotiate))
						{
							log += "ValidateCredentials for user:" + userCred.UserName + ". ";
							// The identity is built from a UPN of the form user@domain. This
							// constructor needs a domain that supports S4U, and it throws
							// otherwise, which sends control to the LogonUser path.
							ident = new WindowsIdentity(userCred.UserName + "@" + userCred.Domain);
						}
					}
				}

				// The SID is what later identifies the user in the practice database. The user
				// name comes from the identity too, whatever name the caller supplied.
				if (ident != null)
				{
					log += "wi2 is NOT null. ";
					userCred.UserName = ident.Name;
					userCred.SID = ident.User.ToString();
					success = true;
				}
			}
			catch (Exception ex)
			{
				// Only an exception triggers LogonUser. Credentials that ValidateCredentials
				// simply rejected return false without a second attempt.
				logonUserRequired = true;
				log += "Exception: " + ex.ToString() + ". ";
				Trace.WriteLine(string.Format("{0} {1}", DateTime.Now, log));
				Logging.LogException("cyviRixSecurityProviderAD:Logon", ex);
			}
			
			if (logonUserRequired)
			{
				// The way we log in with IIS is using LogonUser.
				// This fails if we make the above call to try to login with active directory credentials when the browser and service are on the same computer.
				// The recommended approach is to create a "windows service login" instead of obtaining the credentials in the browser
				// But this was done in Framework version 3 so today we use LogonUser here in order to work seamlessly while supporting IIS
				log += Environment.NewLine+ "trying LogonUser. " ;
				IntPtr token = IntPtr.Zero; // This needs to be closed with CloseHandle.
				try
				{
					// A Network logon only checks the credentials and returns an impersonation
					// token. The token is used here only to read the SID.
					if (!LogonUser(userCred.UserName, userCred.Domain, userCred.Password, LogonTypes.Network, LogonProviders.Default, out token))
					{
						// Read this immediately after the failed call, before any other P/Invoke
						// overwrites it. Compare it with the ERROR_* constants above.
						int err = Marshal.GetLastWin32Error();
						log += String.Format("LogonUser error. {0} ", err);
					}
					else
					{
						log += "LogonUser success! ";
						using (WindowsIdentity ident = new WindowsIdentity(token))
						if (ident != null)
						{
							log += "WILogonUser is NOT null. ";
							if (string.IsNullOrEmpty(userCred.UserName))
							{
								userCred.UserName = ident.Name;
							}
							userCred.SID = ident.User.ToString();
							success = true;
						}
					}
				}
				catch (Exception e)
				{
					log += "LogonUser Exception: " + e.Message + ".";
					Trace.WriteLine(String.Format("{0} {1}", DateTime.Now, log));

					throw; // rethrow to pass integer error code onto client
				}
				finally
				{
					// Runs on every path. When LogonUser failed, token is still IntPtr.Zero and
					// the close just fails quietly.
					CloseHandle(token);
				}
			}
			if (logger.IsDebugEnabled) logger.Debug(log);
			return success;
		}

		public void Logoff()
		{
		}

		/// <summary>
		/// Returns the whole days left until the password expires, truncated toward zero, or -1
		/// when it never expires. For example, 2.9 days left gives 2, and an expiry 0.5 days ago
		/// gives 0. An already expired password can also give -1 or less, so -1 is not a unique
		/// marker.
		/// </summary>
		public int GetPasswordExpiration(String domainName, String userName)
		{
			// An empty domain falls back to the domain of the service's own account.
			using (PrincipalContext ctx = new PrincipalContext(ContextType.Domain, string.IsNullOrEmpty(domainName) ? Environment.UserDomainName : domainName))
			{
				if (ctx == null)
				{
					throw new DeveloperException("The Domain Prinicipal could not be created");
				}
				using (UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(ctx, userName))
				{
					if (userPrincipal == null)
					{
						throw new DeveloperException("The User Prinicipal could not be created");
					}
					if (userPrincipal.PasswordNeverExpires == true)
					{
						return -1;
					}
					DirectoryEntry directoryEntry = userPrincipal.GetUnderlyingObject() as DirectoryEntry;
					if (directoryEntry == null)
					{
						throw new DeveloperException("The Directory Entry could not be created");
					}
					ActiveDs.IADsUser iADsUser = directoryEntry.NativeObject as ActiveDs.IADsUser;
					if (iADsUser == null)
					{
						throw new DeveloperException("The IADsUser could not be created");
					}
					// IADsUser reports the expiry in local time, so it is compared with
					// DateTime.Now rather than UtcNow.
					DateTime dateTime = iADsUser.PasswordExpirationDate;
					TimeSpan timeSpan = dateTime.Subtract(DateTime.Now);
					return (int)timeSpan.TotalDays;
				}
			}
		}

		/// <summary>
		/// Builds an AND filter from every non-empty field. Text fields match by prefix (value*),
		/// and Guid and SID must match exactly. With all fields empty, every person object in the
		/// domain is returned.
		/// </summary>
		public UserDirectoryEntry[] cyviRixDirectorySearch(UserDirectoryEntry searchParms)
		{
			DirectoryEntry de;
			string log = "Directory Path: ";
			try
			{
				string domain = SecurityManager.SessionGetData("UserDomain") as string;
				if (string.IsNullOrEmpty(domain))
				{
					domain = Environment.UserDomainName;
				}
				string currentDomain = string.Format("LDAP://{0}", domain);
				log += currentDomain;
				// The domain stored in the session during sign-in takes precedence over the
				// service's own domain.
				using (de = new DirectoryEntry(currentDomain))
				{
					log += " :DirectoryEntry ok ";
					using (DirectorySearcher search = new DirectorySearcher(de))
					{
						log += " :DirectorySearcher ok ";
						StringBuilder sb = new StringBuilder("(&(objectClass=user)(objectCategory=person)");
						if (!string.IsNullOrEmpty(searchParms.AccountName))
						{
							sb.AppendFormat("(sAMAccountName={0}*)", EscapeLdapFilterValue(searchParms.AccountName));
						}
						if (!string.IsNullOrEmpty(searchParms.LastName))
						{
							sb.AppendFormat("(sn={0}*)", EscapeLdapFilterValue(searchParms.LastName));
						}
						if (!string.IsNullOrEmpty(searchParms.FirstName))
						{
							sb.AppendFormat("(givenName={0}*)", EscapeLdapFilterValue(searchParms.FirstName));
						}
						if (!string.IsNullOrEmpty(searchParms.Email))
						{
							sb.AppendFormat("(mail={0}*)", EscapeLdapFilterValue(searchParms.Email));
						}
						if (!string.IsNullOrEmpty(searchParms.Guid))
						{
							// objectGUID is a binary attribute in the directory, so the Guid's bytes
							// are given, each escaped as \xx.
							sb.AppendFormat("(objectGUID={0})", string.Concat(Array.ConvertAll(new Guid(searchParms.Guid).ToByteArray(), b => "\\" + b.ToString("x2"))));
						}
						if (!string.IsNullOrEmpty(searchParms.SID))
						{
							sb.AppendFormat("(objectSID={0})", EscapeLdapFilterValue(searchParms.SID));
						}

						sb.Append(")");
						log += " filter: " + sb.ToString();
						search.Filter = sb.ToString();
						search.SearchScope = SearchScope.Subtree;
						using (SearchResultCollection results = search.FindAll())
						{
							log += " :SearchResultCollection ok ";
							// Sized to the raw hit count. Entries with neither first nor last name
							// are skipped without advancing the index, and the array is trimmed
							// afterwards, so no null gaps remain.
							UserDirectoryEntry[] entries = new UserDirectoryEntry[results.Count];
							int result = 0;
							foreach (SearchResult sr in results)
							{
								entries[result] = new UserDirectoryEntry();
								entries[result].LastName = GetProperty(sr, "sn");
								entries[result].FirstName = GetProperty(sr, "givenName");
								if (string.IsNullOrEmpty(entries[result].LastName) && string.IsNullOrEmpty(entries[result].FirstName))
								{
									// The next result overwrites this slot, because result is not
									// incremented.
									entries[result] = null;
									continue;
								}
								else
								{
									entries[result].AccountName = GetProperty(sr, "sAMAccountName");
									entries[result].Email = GetProperty(sr, "mail");
									entries[result].PhoneNumber = GetProperty(sr, "telephonenumber");
									entries[result].Description = GetProperty(sr, "description");
									entries[result].Guid = GetProperty(sr, "objectGUID");
									entries[result].SID = GetProperty(sr, "objectSid");
								}
								if (logger.IsDebugEnabled)
								{
									StringBuilder dbg = new StringBuilder(sr.Path);
									dbg.AppendLine();
									dbg.AppendFormat("AccountName {0}, LastName {1}, FirstName {2}, Email {3}, PhoneNumber {4}, Description {5}, SID {6}, Guid {7} ",
										entries[result].AccountName,
										entries[result].LastName,
										entries[result].FirstName,
										entries[result].Email,
										entries[result].PhoneNumber,
										entries[result].Description,
										entries[result].SID,
										entries[result].Guid);
									dbg.AppendLine();
									logger.Debug(dbg);
								}
								result++;
							}
							Array.Resize(ref entries, result);
							if (logger.IsDebugEnabled) logger.Debug(log);
							return entries;
						}
					}
				}
			}
			catch (Exception e)
			{
				Logging.LogException(log, e);
				// Every directory failure surfaces as an ApplicationException that carries the
				// path and filter built so far.
				throw new ApplicationException("Active Directory Error: " + log, e);
			}
		}

		/// <summary>
		/// Escapes the characters that would otherwise change the structure of the LDAP filter,
		/// using the \XX hex form (RFC 4515). "*" is left as is, so a wildcard in user input still
		/// widens the prefix match.
		/// </summary>
		private static string EscapeLdapFilterValue(string value)
		{
			StringBuilder escaped = new StringBuilder();
			foreach (char ch in value)
			{
				switch (ch)
				{
					case '\\':
						escaped.Append("\\5c");
						break;
					case '(':
						escaped.Append("\\28");
						break;
					case ')':
						escaped.Append("\\29");
						break;
					case '\0':
						escaped.Append("\\00");
						break;
					default:
						escaped.Append(ch);
						break;
				}
			}
			return escaped.ToString();
		}

		/// <summary>
		/// Returns null when the attribute is absent. Binary objectSid and objectGUID values are
		/// converted to their string forms, S-1-... and the GUID format respectively.
		/// </summary>
		private string GetProperty(SearchResult searchResult, string name)
		{
			string s = null;
			if (searchResult.Properties[name] != null && searchResult.Properties[name].Count > 0)
			{
				if (name == "objectSid")
				{
					s = new SecurityIdentifier((byte[])searchResult.Properties[name][0], 0).ToString();
				}
				else if (name == "objectGUID")
				{
					s = new Guid((byte[])searchResult.Properties[name][0]).ToString();
				}
				else
				{
					s = searchResult.Properties[name][0].ToString();
				}
			}
			return s;
		}
		#endregion
	}
}
