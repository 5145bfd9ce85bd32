/*
 * Client-side wrappers that call the server's ISecurityManager through WCFConnectionCache at the
 * server's URI. Logon first sets the channel credential according to the credential type, then
 * calls the server and retries once on a communication error. Its result is kept in
 * LogonSuccessful, which decides whether Logoff contacts the server. LogonMobile follows the same
 * two-attempt pattern, while directory search, logoff and SetUserPRMLocalData each make a single
 * call.
 */
using System.Net;
using Neo.Core;
using cyviRix.Framework;
using cyviRix.Framework.Context;
using cyviRix.Framework.Interfaces;
using cyviRix.Framework.Util;
using cyviRix.Framework.Net;
using Framework.Activation;
using System;

namespace cyviRix.Framework.Security
{
    public static class SecurityManagerClient
    {
        private static log4net.ILog logger = cyviRix.Framework.Util.Logging.MyLogger;

        /// <summary>
        /// Holds the result of the most recent Logon call that returned; a Logon that throws leaves
        /// the previous value in place.
        /// </summary>
        public static bool LogonSuccessful { get; private set; }

        public static UserDirectoryEntry[] cyviRixDirectorySearch(PRMServerContext server, UserDirectoryEntry udeSearch)
        {
            return WCFConnectionCache.Invoke<ISecurityManager, UserDirectoryEntry[]>(
                (service) => service.cyviRixDirectorySearch(server.PrmDatabase, udeSearch), 
                server.GetURI);
        }

        public static bool Logon(ServerContext server, ref UserCredentials userCred, bool useHTTPSessionID = false, System.Net.NetworkCredential transportCredential = null)
        {
            // The saved credential is first reset to an empty NetworkCredential, so a previous
            // logon's credential is not carried over. Integrated logon puts the user's name,
            // password and domain on the channel. The three input-credential types use
            // transportCredential only when one is given, and every other type keeps the empty
            // credential.
            ChannelLib.SavedClientCredential = new NetworkCredential();
            switch (userCred.CredentialType)
            {
                case UserCredentials.CredentialTypes.Integrated:
                    ChannelLib.SavedClientCredential = new NetworkCredential(userCred.UserName, userCred.Password, userCred.Domain);
                    break;
                case UserCredentials.CredentialTypes.InputCredentialChallengeResponseReplicationAdmin:
                case UserCredentials.CredentialTypes.InputCredentialUsernamePassword:
                case UserCredentials.CredentialTypes.InputCredentialChallengeResponse:
                    if (transportCredential != null)
                        ChannelLib.SavedClientCredential = transportCredential;

                    break;
            }
            if (useHTTPSessionID)
            {
                // Turned on only when requested; passing false leaves the current setting as it
                // is.
                global::Framework.WCFExtensions.ExceptionMarshallingMessageInspector.UseHTTPSessionID = true;
            }

            WCFClientChannel<ISecurityManager> client = null;

            try
            {
                // At most two attempts. If the first throws a CommunicationException that
                // WCFConnectionCache.AutoRetry accepts, that client is closed and a fresh one is
                // tried. Any other failure, or a second failure, is rethrown.
                for (int iResend = 0; iResend < 2; iResend++)
                {
                    try
                    {
                        client = WCFConnectionCache.GetClient<ISecurityManager>(server.GetURI);
                        LogonSuccessful = client.Call.Logon(ref userCred);
                        return LogonSuccessful;
                    }
                    catch (System.ServiceModel.CommunicationException ce)
                    {
                        if (iResend == 0 && WCFConnectionCache.AutoRetry(ce))
                        {
                            // Close this connection
                            if (client != null)
                            {
                                WCFConnectionCache.DisposeAndCloseClient(client);
                                client = null;
                            }
                            continue;
                        }

                        throw;
                    }
                }

                return false;
            }
            finally
            {
                // Closes the client on every exit, including the successful return and a rethrown
                // exception.
                if (client != null)
                {
                    WCFConnectionCache.DisposeAndCloseClient(client);
                }
            }
        }

        /// <summary>
        /// Request port, jsonWebToken, and json api key.
        /// </summary>
        /// <param name="server">server</param>
        /// <param name="userUid">PRM UserPRM table primary key</param>
        /// <param name="workstation">user workstation</param>
        /// <param name="dbContext">dbContext (optional)</param>
        /// <param name="isReplicationDb">is this replication DB</param>
        /// <param name="port">port used (out)</param>
        /// <param name="ssl">if https is used (out)</param>
        /// <param name="jsonWebToken">Json Web Token for mobile api (out)</param>
        /// <param name="sessionID">Session ID (out)</param>
        /// <param name="mobileAPIKey">Json API key (out)</param>
        public static void LogonMobile(ServerContext server, Guid userUid, string workstation, IDBContext dbContext, bool isReplicationDb, out int port, out bool ssl, out string jsonWebToken, out string sessionID, out string mobileAPIKey)
        {
            WCFClientChannel<ISecurityManager> client = null;
            try
            {
                for (int iResend = 0; iResend < 2; iResend++)
                {
                    try
                    {
                        client = WCFConnectionCache.GetClient<ISecurityManager>(server.GetURI);
                        client.Call.LogonMobile(userUid, workstation, dbContext, isReplicationDb, out port, out ssl, out jsonWebToken, out sessionID, out mobileAPIKey);
                        return;
                    }
                    catch (System.ServiceModel.CommunicationException)
                    {
                        // Unlike Logon, any CommunicationException on the first attempt leads to a
                        // retry, without asking AutoRetry.
                        if (iResend == 0)
                        {
                            // Close this connection
                            if (client != null)
                            {
                                WCFConnectionCache.DisposeAndCloseClient(client);
                                client = null;
                            }
                            continue;
                        }

                        throw;
                    }
                }

                port = 0;
                ssl = false;
                jsonWebToken = null;
                sessionID = null;
                mobileAPIKey = null;
            }
            finally
            {
                if (client != null)
                {
                    WCFConnectionCache.DisposeAndCloseClient(client);
                }
            }
        }

        public static void Logoff(ServerContext server)
        {
            // Logoff is sent only after a successful logon, and any exception is logged and
            // swallowed, so this method does not throw.
            if (LogonSuccessful)
            {
                try
                {
                    WCFConnectionCache.Invoke<ISecurityManager>(
                        (service) => { service.Logoff(); },
                        server.GetURI);
                }
                catch (System.Exception e)
                {
                    Logging.LogException("Logoff error", e);
                }
            }
        }

        public static bool SetUserPRMLocalData(PRMServerContext server)
        {
            using (var client = WCFConnectionCache.GetClient<ISecurityManager>(server.GetURI))
            {
                // Sends the current process's Windows user SID and account name as the local SID
                // and login. The server matches the row by the session's SID and returns true only
                // when exactly one row was updated.
                return client.Call.SetUserPRMLocalData(server.PrmDatabase, System.Security.Principal.WindowsIdentity.GetCurrent().User.ToString(), System.Security.Principal.WindowsIdentity.GetCurrent().Name);
            }
        }
    }
}
