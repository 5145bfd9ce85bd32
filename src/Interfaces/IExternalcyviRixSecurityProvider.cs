using cyviRix.Framework.Security;

namespace cyviRix.Framework.Interfaces
{
    /// <summary>
    /// A sign-in provider that SecurityManager loads by name (Active Directory, Windows NT).
    /// </summary>
    public interface IExternalcyviRixSecurityProvider
    {
        bool Logon(ref UserCredentials userCred);

        void Logoff();

        /// <summary>
        /// Days until the user's password expires, or -1 when it never does.
        /// </summary>
        int GetPasswordExpiration(string domainName, string userName);

        UserDirectoryEntry[] cyviRixDirectorySearch(UserDirectoryEntry searchParms);
    }
}
