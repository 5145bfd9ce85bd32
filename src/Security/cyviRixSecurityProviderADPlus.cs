using System;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using System.ServiceModel;
using System.Text;
using log4net;
using cyviRix.Framework.Context;
using cyviRix.Framework.Interfaces;

namespace cyviRix.Framework.Security
{
    /// <summary>
    /// Implements the cyviRixSecurityProvider for Active Directory plus
    /// </summary>
    class cyviRixSecurityProviderADPlus : IExternalcyviRixSecurityProvider
    {

        protected ILog logger = cyviRix.Framework.Util.Logging.MyLogger;

        #region IcyviRixSecurityProvider Members

        /// <summary>
        /// Logon through Active Directory and fill out user credentials
        /// </summary>
        /// <param name="userCred">User credentials coming in and fill out with more information</param>
        /// <returns>True if the logon was successful and false if not</returns>
        public bool Logon(ref UserCredentials userCred)
        {
           bool ret = false;

           // Relies on the WCF call carrying a Windows identity; with no security context
           // ServiceSecurityContext.Current is null and this throws.
           WindowsIdentity wi = ServiceSecurityContext.Current.WindowsIdentity;

           if (wi != null)
           {
               // The user name and the SID always come from the Windows identity, whatever user
               // name the caller supplied.
               userCred.UserName = wi.Name;
               userCred.SID = wi.User.ToString();

               // Assume that the windows security has authenticate the account.
               ret = true;
           }

           return ret;
        }

        /// <summary>
        /// Logout
        /// </summary>
        public void Logoff()
        {
            // Not used.
        }

        /// <summary>
        /// Calculate how many days before the password will expire
        /// </summary>
        /// <param name="domainName">Domain Name</param>
        /// <param name="userName">User Name</param>
        /// <returns>Negative number if the user us done already.Positive number is days till expiration.Use -1 if password never expire</returns>
        /// 
        public int GetPasswordExpiration(string domainName, string userName)
        {
            // Default domain isn't specified.
            using (PrincipalContext principalContext = new PrincipalContext(ContextType.Domain,
                string.IsNullOrEmpty(domainName) ? Environment.UserDomainName : domainName))
            {
                if (principalContext == null)
                {
                    throw new cyviRix.Framework.Exceptions.DeveloperException("The Domain Prinicipal could not be created");
                }

                // FindByIdentity accepts several identity forms, such as a SAM account name or a
                // UPN, for userName.
                using (UserPrincipal user = UserPrincipal.FindByIdentity(principalContext, userName))
                {
                    if (user == null)
                    {
                        throw new cyviRix.Framework.Exceptions.DeveloperException("The User Prinicipal could not be created");
                    }

                    if (user.PasswordNeverExpires)
                    {
                        return -1;
                    }

                    DirectoryEntry de = user.GetUnderlyingObject() as DirectoryEntry;
                    if (de == null)
                    {
                        throw new cyviRix.Framework.Exceptions.DeveloperException("The Directory Entry could not be created");
                    }

                    // PasswordExpirationDate is read through the ADSI COM interface, as the
                    // managed principal does not expose it.
                    ActiveDs.IADsUser adsUser = de.NativeObject as ActiveDs.IADsUser;
                    if (adsUser == null)
                    {
                        throw new cyviRix.Framework.Exceptions.DeveloperException("The IADsUser could not be created");
                    }

                    DateTime expirationDateTime = adsUser.PasswordExpirationDate;
                    // Compared with local time; the fractional day is truncated, so 2.9 days left
                    // returns 2.
                    TimeSpan diff = expirationDateTime.Subtract(DateTime.Now);
                    return (int)diff.TotalDays;
                }
            }
        }

        /// <summary>
        /// Get a user from a matching set of parameters 
        /// </summary>
        /// <param name="searchParms">User Directory Entry holding the search values</param>
        /// <returns></returns>
        public UserDirectoryEntry[] cyviRixDirectorySearch(UserDirectoryEntry searchParms)
        {
            // Collects a trail of the paths, filter and steps reached, so a failure message shows
            // how far the search got.
            string path = "Directory Path: ";
            DirectoryEntry directoryEntry;
            try
            {
                UserDirectoryEntry[] directoryEntries = new UserDirectoryEntry[] { };
                string searchOU = searchParms.SearchOU;

                // One LDAP path per semicolon-separated OU under the domain, each searched in turn
                // and the results appended; the domain itself when no OU is given.
                string[] directoryPaths = GetSearchPaths("LDAP://", searchParms.Domain, searchOU);

                foreach (string directoryPath in directoryPaths)
                {
                    path += directoryPath;
                    using (directoryEntry = new DirectoryEntry(directoryPath))
                    {
                        path += " :DirectoryEntry ok ";

                        using (DirectorySearcher searcher = new DirectorySearcher(directoryEntry))
                        {
                            path += " :DirectorySearcher ok ";

                            // Get the filter objecClass=user and objectCategory=person filter.
                            StringBuilder filter = new StringBuilder("(&(objectClass=user)(objectCategory=person)");

                            if (!string.IsNullOrEmpty(searchParms.AccountName))
                            {
                                // Each criterion is a prefix match and all are ANDed; escaping
                                // keeps a user-typed '*' or ')' literal.
                                filter.AppendFormat("(sAMAccountName={0}*)", EscapeLdapFilterValue(searchParms.AccountName));
                            }
                            if (!string.IsNullOrEmpty(searchParms.LastName))
                            {
                                filter.AppendFormat("(sn={0}*)", EscapeLdapFilterValue(searchParms.LastName));
                            }
                            if (!string.IsNullOrEmpty(searchParms.FirstName))
                            {
                                filter.AppendFormat("(givenName={0}*)", EscapeLdapFilterValue(searchParms.FirstName));
                            }
                            if (!string.IsNullOrEmpty(searchParms.Email))
                            {
                                filter.AppendFormat("(mail={0}*)", EscapeLdapFilterValue(searchParms.Email));
                            }
                            if (!string.IsNullOrEmpty(searchParms.Guid))
                            {
                                // Guid and SID are matched exactly; objectGUID is binary, so the
                                // Guid's bytes are given, each escaped as \xx.
                                filter.AppendFormat("(objectGUID={0})", string.Concat(Array.ConvertAll(new Guid(searchParms.Guid).ToByteArray(), b => "\\" + b.ToString("x2"))));
                            }
                            if (!string.IsNullOrEmpty(searchParms.SID))
                            {
                                filter.AppendFormat("(objectSID={0})", EscapeLdapFilterValue(searchParms.SID));
                            }

                            // Close parentheses
                            filter.Append(")");

                            path = path + " filter: " + filter.ToString();

                            // Set the active directory filter.
                            searcher.Filter = filter.ToString();
                            searcher.SearchScope = SearchScope.Subtree;

                            // Execute the query.
                            using (SearchResultCollection results = searcher.FindAll())
                            {
                                path += " :SearchResultCollection ok ";

                                // Allocate an intermediate array to hold the search results
                                UserDirectoryEntry[] directorySearchEntries = new UserDirectoryEntry[results.Count];
                                int numberOfResults = 0;

                                // Loop thru the list of users 
                                foreach (SearchResult searchResult in results)
                                {
                                    // Get the user information.
                                    directorySearchEntries[numberOfResults] = new UserDirectoryEntry();
                                    directorySearchEntries[numberOfResults].LastName = GetProperty(searchResult, "sn");
                                    directorySearchEntries[numberOfResults].FirstName = GetProperty(searchResult, "givenName");
        
                                    // Make sure the user has a last name or first name
                                    if (String.IsNullOrEmpty(directorySearchEntries[numberOfResults].LastName) &&
                                        String.IsNullOrEmpty(directorySearchEntries[numberOfResults].FirstName))
                                    {
                                        // Zero out the user
                                        directorySearchEntries[numberOfResults] = null;
                                    }
                                    else
                                    {
                                        directorySearchEntries[numberOfResults].AccountName = GetProperty(searchResult, "sAMAccountName");
                                        directorySearchEntries[numberOfResults].Email = GetProperty(searchResult, "mail");
                                        directorySearchEntries[numberOfResults].PhoneNumber = GetProperty(searchResult, "telephonenumber");
                                        directorySearchEntries[numberOfResults].Description = GetProperty(searchResult, "description");
                                        directorySearchEntries[numberOfResults].Guid = GetProperty(searchResult, "objectGUID");
                                        directorySearchEntries[numberOfResults].SID = GetProperty(searchResult, "objectSid");

                                        if (logger.IsDebugEnabled)
                                        {
                                            StringBuilder debugText = new StringBuilder(searchResult.Path);
                                            debugText.AppendLine();
                                            debugText.AppendFormat("AccountName {0}, LastName {1}, FirstName {2}, Email {3}, PhoneNumber {4}, Description {5}, SID {6}, Guid {7} ", 
                                                         directorySearchEntries[numberOfResults].AccountName,
                                                         directorySearchEntries[numberOfResults].LastName, 
                                                         directorySearchEntries[numberOfResults].FirstName, 
                                                         directorySearchEntries[numberOfResults].Email,
                                                         directorySearchEntries[numberOfResults].PhoneNumber, 
                                                         directorySearchEntries[numberOfResults].Description,
                                                         directorySearchEntries[numberOfResults].SID, 
                                                         directorySearchEntries[numberOfResults].Guid);
                                            debugText.AppendLine();
                                            logger.Debug(debugText);
                                        }
                                        numberOfResults++;
                                    }
                                }

                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug(path);
                                }

                                // Aggregate the search results

                                int i = directoryEntries.Length;
                                // Grows the result by only the kept entries, so the trailing
                                // unused slots of the intermediate array are never copied.
                                Array.Resize<UserDirectoryEntry>(ref directoryEntries, numberOfResults + directoryEntries.Length);
                                // Copy the list from this search path
                                Array.Copy(directorySearchEntries, 0, directoryEntries, i, numberOfResults);
                            }
                        }
                    }
                }

                return directoryEntries;
            }
            catch (Exception e)
            {
                Util.Logging.LogException(path, e);
                // Any failure, including a bad path or filter, surfaces as a SecurityException
                // whose message holds the trail built so far.
                throw new System.Security.SecurityException("Active Directory Error: " + path, e);
            }
        }

        /// <summary>
        /// Method used to take the search results and get a property from it
        /// </summary>
        /// <param name="searchResult"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        private string GetProperty(SearchResult searchResult,
                                  string name)
        {
            string returnValue = null;
            // Only the first value of a multi-valued attribute is returned; a missing attribute
            // gives null.
            if (searchResult.Properties[name] != null && searchResult.Properties[name].Count > 0)
            {
                if (name == "objectSid")
                {
                    // objectSid and objectGUID come back as raw bytes and are converted to their
                    // usual string forms.
                    returnValue = new SecurityIdentifier((byte[])searchResult.Properties[name][0], 0).ToString();
                }
                else if (name == "objectGUID")
                {
                    returnValue = new Guid((byte[])searchResult.Properties[name][0]).ToString();
                }
                else
                {
                    returnValue = searchResult.Properties[name][0].ToString();
                }
            }

            return returnValue;
        }
        #endregion

        /// <summary>
        /// Escapes the characters that have a meaning inside an LDAP search filter.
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
                    case '*':
                        escaped.Append("\\2a");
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
        /// Get the domain name
        /// </summary>
        private string GetDomainName(string userDomain)
        {
            string domain = "";
            ServerRuntimeContext context = ServerRuntimeContext.CurrentRuntimeContext;
            if (context != null)
                domain = context.ServerSecurityContext.Domain;

            if (string.IsNullOrEmpty(domain))
            {
                if (string.IsNullOrEmpty(userDomain))
                    userDomain = Environment.UserDomainName;

                domain = userDomain;
            }

            return domain;
        }

        private string GetContainerName(string userDomain)
        {
            //get domain
            string domain = "";
            ServerRuntimeContext context = ServerRuntimeContext.CurrentRuntimeContext;
            if (context != null)
                domain = context.ServerSecurityContext.Domain;

            if (string.IsNullOrEmpty(domain))
            {
                if (string.IsNullOrEmpty(userDomain))
                    userDomain = Environment.UserDomainName;

                domain = userDomain;
            }

            return domain;
        }

        /// <summary>
        /// Method used to build an ldap string to search active directory.
        /// </summary>
        /// <param name="ldap">LDAP protocol.</param>
        /// <param name="userDomain">Domain name of the user</param>
        /// <param name="searchOU">The OUs to search, split by ;</param>
        /// <returns>An array of Ldaps if the list is split by ;</returns>
        private string[] GetSearchPaths(string ldap, string userDomain, string searchOU)
        {
            string domain = "";
            ServerRuntimeContext context = ServerRuntimeContext.CurrentRuntimeContext;
            if (context != null) 
                domain = context.ServerSecurityContext.Domain;

            if (string.IsNullOrEmpty(domain))
            {
                if (string.IsNullOrEmpty(userDomain))
                    userDomain = Environment.UserDomainName;

                if (string.IsNullOrEmpty(searchOU))
                    return new string[] { string.Format("{0}{1}", ldap, userDomain) };
                domain = userDomain;
            }

            // With a server domain but no OU, the path falls back to the process's own domain name
            // rather than the server domain.
            if (string.IsNullOrEmpty(searchOU))
            {
                return new string[] { string.Format("{0}{1}", ldap, Environment.UserDomainName) };
            }

            string[] searchPaths = searchOU.Split(';');
            string[] ldaps = new string[searchPaths.Length];
            int i = 0;

            foreach (string ou in searchPaths)
            {
                // Add the OU
                string path = string.Format("ou={0}", ou);

                // add the domain
                string[] domains = domain.Split('.');
                foreach (string dc in domains)
                {
                    path = string.Format("{0},dc={1}", path, dc);
                }

                ldaps[i++] = string.Format("{0}{1}", ldap, path);
            }

            return ldaps;
        }
    }
}
