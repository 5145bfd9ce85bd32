/*
 * Data contracts that carry sign-in input from client to server, along with directory search
 * criteria and results. UserCredentials is passed by ref through Logon, so one object holds both
 * what the client sends (credential type, name, password, domain, database) and what the
 * authenticators write back, such as SID. DatabaseAuthenticator reads DbContextString, UserName
 * and Password. UserDirectoryEntry serves both as the search parameters and as each result of
 * cyviRixDirectorySearch.
 */
using System.Runtime.Serialization;

namespace cyviRix.Framework.Security
{
    /// <summary>
    /// What a client signs in with, and what the server fills in on success.
    /// </summary>
    [DataContract]
    public class UserCredentials
    {
        /// <summary>
        /// Each value carries EnumMember so that the data contract serializer can send it.
        /// </summary>
        [DataContract]
        public enum CredentialTypes
        {
            [EnumMember] Integrated,
            [EnumMember] InputCredentialUsernamePassword,
            [EnumMember] InputCredentialChallengeResponse,
            [EnumMember] InputCredentialChallengeResponseReplicationAdmin,
            [EnumMember] InputCredentialSIDReplication
        }

        [DataMember]
        public CredentialTypes CredentialType { get; set; }

        [DataMember]
        public string UserName { get; set; }

        /// <summary>
        /// ChallengeResponseAuthenticator compares this with the expected Base64 HMAC, so there it
        /// holds a response rather than a password.
        /// </summary>
        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public string Domain { get; set; }

        [DataMember]
        public string SID { get; set; }

        [DataMember]
        public string Hostname { get; set; }

        [DataMember]
        public string ConnectionURI { get; set; }

        /// <summary>
        /// The practice database, in DBContext's string form.
        /// </summary>
        [DataMember]
        public string DbContextString { get; set; }

        [DataMember]
        public int PasswordExpirationInDays { get; set; }

        [DataMember]
        public string PasswordExpirationException { get; set; }
    }

    [DataContract]
    public class UserDirectoryEntry
    {
        [DataMember] public string Guid { get; set; }
        [DataMember] public string AccountName { get; set; }
        [DataMember] public string SID { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public string FirstName { get; set; }
        [DataMember] public string LastName { get; set; }
        [DataMember] public string Email { get; set; }
        [DataMember] public string PhoneNumber { get; set; }
        [DataMember] public string SearchOU { get; set; }
        [DataMember] public string Domain { get; set; }
    }
}
