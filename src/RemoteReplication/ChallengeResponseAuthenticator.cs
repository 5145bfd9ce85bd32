using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;
using cyviRix.Framework.Security;

namespace cyviRix.Net.RemoteReplication.ProtocolProcessor
{
    /// <summary>
    /// Signs in a replication peer: the challenge is the caller's session id (what GetSessionId
    /// returns), and the response in Password is the Base64 HMAC-SHA256 of it keyed with the
    /// setting ChallengeResponseSecret. Without a secret every response is refused.
    /// </summary>
    public static class ChallengeResponseAuthenticator
    {
        public static bool Logon(ref UserCredentials userCred)
        {
            string secret = ConfigurationManager.AppSettings["ChallengeResponseSecret"];
            string challenge = SecurityManager.GetRemoteSessionId();
            if (string.IsNullOrEmpty(secret) || string.IsNullOrEmpty(challenge) || userCred.Password == null)
            {
                return false;
            }
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
            {
                string expected = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(challenge)));
                return expected == userCred.Password;
            }
        }
    }
}
