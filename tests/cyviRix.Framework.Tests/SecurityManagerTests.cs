using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using cyviRix.Framework.Context;
using cyviRix.Framework.Interfaces;
using cyviRix.Framework.Net;
using cyviRix.Framework.NeoWrapper;
using cyviRix.Framework.Security;
using cyviRix.Framework.Service;
using Framework.Activation;
using Framework.WCFExtensions;
using Xunit;

namespace cyviRix.Framework.Tests
{
    /// <summary>
    /// The shared "Server" collection gives these tests one ServerFixture and keeps them from
    /// running in parallel. They change static state such as the security provider, the runtime
    /// context and the client session id.
    /// </summary>
    [Collection("Server")]
    public class SecurityManagerTests
    {
        private readonly ServerFixture _server;

        public SecurityManagerTests(ServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// Integrated logons succeed only with "domain password" and always return the fixed SID.
        /// Directory searches record the entry the server passes and echo it back as the single
        /// result.
        /// </summary>
        private class RecordingProvider : IExternalcyviRixSecurityProvider
        {
            public UserDirectoryEntry Searched;
            public bool Logon(ref UserCredentials userCred) { userCred.SID = "S-1-5-21-7"; return userCred.Password == "domain password"; }
            public void Logoff() { }
            public int GetPasswordExpiration(string domainName, string userName) => 3;
            public UserDirectoryEntry[] cyviRixDirectorySearch(UserDirectoryEntry searchParms) { Searched = searchParms; return new[] { searchParms }; }
        }

        /// <summary>
        /// The Base64 HMAC-SHA256 of the challenge under "test secret"; the tests expect the server
        /// to accept it only as the response for that exact challenge.
        /// </summary>
        public static string ReplicationResponse(string challenge)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes("test secret")))
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(challenge)));
        }

        /// <summary>
        /// Logs on through the client helper from workstation "ws1" against the fixture database.
        /// The tests then check the client's current session on the server.
        /// </summary>
        private bool Logon(UserCredentials.CredentialTypes type, string userName, string password, out UserCredentials cred)
        {
            cred = new UserCredentials { CredentialType = type, UserName = userName, Password = password, Hostname = "ws1", DbContextString = ServerFixture.Database.ToString() };
            return SecurityManagerClient.Logon(_server.Server, ref cred);
        }

        private static SessionState.SessionData Session(string id) => SecurityManager.GetSessionState(id);

        /// <summary>
        /// Adds a UserPRM row whose PasswordHash is the lowercase hex SHA-256 of the UTF-8
        /// password, computed by PostgreSQL. The SID ends in a new GUID, so every call yields a
        /// unique user.
        /// </summary>
        public static string AddUser(string name, string password = "pw")
        {
            string sid = "S-1-5-21-" + Guid.NewGuid().ToString("N");
            ServerFixture.Sql("INSERT INTO UserPRM (PersonUid, Name, SID, PasswordHash) VALUES (@Uid, @Name, @Sid, encode(sha256(convert_to(@Password, 'UTF8')), 'hex'))",
                "@Uid", Guid.NewGuid(), "@Name", name, "@Sid", sid, "@Password", password);
            return sid;
        }

        [Fact]
        public void DatabaseSignInFillsTheSessionAndAWrongPasswordIsAudited()
        {
            string name = "user" + Guid.NewGuid().ToString("N");
            string sid = AddUser(name);
            string session = ServerFixture.NewSession();
            Assert.True(Logon(UserCredentials.CredentialTypes.InputCredentialUsernamePassword, name, "pw", out var cred));
            Assert.Equal(sid, cred.SID);
            Assert.Equal(sid, Session(session)["UserSID"]);
            Assert.Equal(name, Session(session)["UserName"]);
            Assert.Equal("Online", Session(session)["State"]);
            // The session list shows a line starting "User: <name> - Online" for the signed-in
            // session.
            Assert.Contains(SecurityManager.SessionDataList(), line => line.StartsWith("User: " + name + " - Online"));

            // The failed attempt runs in a fresh session so it cannot change the one just checked.
            ServerFixture.NewSession();
            Assert.False(Logon(UserCredentials.CredentialTypes.InputCredentialUsernamePassword, name, "wrong", out _));
            Assert.Equal("The user " + name + " failed authentication", ServerFixture.WaitForAudit(name + " failed"));
        }

        [Fact]
        public void ChallengeResponseSignsInWithTheSessionsResponseOnly()
        {
            string session = ServerFixture.NewSession();
            // The server's session id equals the id the client sends, and this id is the challenge
            // the response is computed from.
            Assert.Equal(session, WCFConnectionCache.Invoke<ISecurityManager, string>(s => s.GetSessionId(), ServerFixture.BaseAddress));
            Assert.True(Logon(UserCredentials.CredentialTypes.InputCredentialChallengeResponse, "peer", ReplicationResponse(session), out _));
            // A successful challenge-response logon signs the session in as the system user.
            Assert.Equal(KnownUser.SystemUser, Session(session)["UserPRMUid"]);

            string other = ServerFixture.NewSession();
            // A response computed for the first session is refused in another one, which stays
            // with an empty SID and no user uid.
            Assert.False(Logon(UserCredentials.CredentialTypes.InputCredentialChallengeResponse, "peer", ReplicationResponse(session), out _));
            Assert.Equal("", Session(other)["UserSID"]);
            Assert.Null(Session(other)["UserPRMUid"]);
        }

        [Fact]
        public void ReplicationAdminSignInRecordsTheCacheMachineStatus()
        {
            string url = "http://cache-" + Guid.NewGuid().ToString("N");
            ServerFixture.Sql("INSERT INTO ListCacheMachine (URL) VALUES (@Url)", "@Url", url);
            string session = ServerFixture.NewSession();
            // For a replication-admin logon, the user name is the cache machine's URL, and the
            // machine's Status row records the outcome. Only the suffix of the status is checked.
            Assert.True(Logon(UserCredentials.CredentialTypes.InputCredentialChallengeResponseReplicationAdmin, url, ReplicationResponse(session), out _));
            Assert.EndsWith(" - Logon Successful", (string)ServerFixture.Sql("SELECT Status FROM ListCacheMachine WHERE URL = @Url", "@Url", url));

            ServerFixture.NewSession();
            Assert.False(Logon(UserCredentials.CredentialTypes.InputCredentialChallengeResponseReplicationAdmin, url, "forged", out _));
            Assert.EndsWith(" - Logon Failed", (string)ServerFixture.Sql("SELECT Status FROM ListCacheMachine WHERE URL = @Url", "@Url", url));
        }

        [Fact]
        public void SidReplicationTakesTheVouchedSidAndLogoffSetsTheSessionOffline()
        {
            string session = ServerFixture.NewSession();
            var cred = new UserCredentials { CredentialType = UserCredentials.CredentialTypes.InputCredentialSIDReplication, UserName = "replicated", SID = "S-1-5-21-99" };
            // Without the challenge response in Password, the SID replication logon is refused.
            Assert.False(SecurityManagerClient.Logon(_server.Server, ref cred));
            cred.Password = ReplicationResponse(session);
            Assert.True(SecurityManagerClient.Logon(_server.Server, ref cred));
            // Once the response is accepted, the session takes the SID that the caller supplied.
            Assert.Equal("S-1-5-21-99", Session(session)["UserSID"]);
            SecurityManagerClient.Logoff(_server.Server);
            Assert.Equal("Offline", Session(session)["State"]);
        }

        [Fact]
        public void IntegratedSignInGoesThroughTheProviderAndWarnsOfPasswordExpiry()
        {
            // The static provider and warning window are swapped for the test and restored in
            // finally, so later tests in the collection see the defaults.
            var saved = SecurityManager.securityProviderExt;
            var provider = new RecordingProvider();
            SecurityManager.securityProviderExt = provider;
            ServerRuntimeContext.CurrentRuntimeContext.PasswordExpirationWarning = 14;
            try
            {
                string session = ServerFixture.NewSession();
                Assert.True(Logon(UserCredentials.CredentialTypes.Integrated, "jdoe", "domain password", out var cred));
                // With 14 days of warning configured and the provider reporting 3 days left, the
                // logon returns 3.
                Assert.Equal(3, cred.PasswordExpirationInDays);
                Assert.Equal("S-1-5-21-7", Session(session)["UserSID"]);

                // The upsert keeps the test repeatable. The server is expected to copy this
                // parameter into the entry's SearchOU before handing it to the provider.
                ServerFixture.Sql("INSERT INTO ListProductParameter (ParameterName, StringValue) VALUES ('DirectorySearchOU', 'OU=Staff') ON CONFLICT (ParameterName) DO UPDATE SET StringValue = 'OU=Staff'");
                var found = SecurityManagerClient.cyviRixDirectorySearch(_server.Server, new UserDirectoryEntry { AccountName = "jd*" });
                Assert.Equal("OU=Staff", provider.Searched.SearchOU);
                Assert.Equal("jd*", Assert.Single(found).AccountName);
            }
            finally
            {
                ServerRuntimeContext.CurrentRuntimeContext.PasswordExpirationWarning = 0;
                SecurityManager.securityProviderExt = saved;
            }
        }

        [Fact]
        public void WindowsProviderSignInFailsWithoutAWindowsIdentity()
        {
            ServerFixture.NewSession();
            // With the default provider, an integrated logon here fails, and the error reaches the
            // client as a FaultException.
            Assert.ThrowsAny<FaultException>(() => Logon(UserCredentials.CredentialTypes.Integrated, "jdoe", "x", out _));
        }

        [Fact]
        public void DirectorySearchWithoutArgumentsAbortsTheCall()
        {
            ServerFixture.NewSession();
            // The server aborts the channel; Mono's client reports that as a NullReferenceException.
            Assert.ThrowsAny<Exception>(() => SecurityManagerClient.cyviRixDirectorySearch(new PRMServerContext(ServerFixture.BaseAddress, null), null));
        }

        [Fact]
        public void LogonMobileNeedsThePortAndHandsBackASignedToken()
        {
            string session = ServerFixture.NewSession();
            var user = Guid.NewGuid();
            // While MobileAPIPort is 0, LogonMobile returns false.
            Assert.False(WCFConnectionCache.Invoke<ISecurityManager, bool>(s => s.LogonMobile(user, "ws1", ServerFixture.Database, false, out _, out _, out _, out _, out _), ServerFixture.BaseAddress));

            ServerRuntimeContext.CurrentRuntimeContext.MobileAPIPort = 8443;
            ServerRuntimeContext.CurrentRuntimeContext.MobileAPIKey = "key";
            try
            {
                // The call returns the configured port, the SSL flag, the key and the caller's
                // session id. It also returns a token whose claims carry the user uid and that
                // same session id.
                SecurityManagerClient.LogonMobile(_server.Server, user, "ws1", ServerFixture.Database, true, out int port, out bool ssl, out string token, out string sessionId, out string key);
                Assert.Equal(8443, port);
                Assert.False(ssl);
                Assert.Equal(session, sessionId);
                Assert.Equal("key", key);
                JwtSecurityToken jwt = new JwtSecurityTokenHandler().ReadJwtToken(token);
                Assert.Equal("HS256", jwt.Header.Alg);
                Assert.Equal(user.ToString(), jwt.Claims.First(c => c.Type == "userUid").Value);
                Assert.Equal(session, jwt.Claims.First(c => c.Type == "remoteSessionId").Value);
            }
            finally
            {
                // Only the port is reset, and that alone brings back the refusal for an
                // unconfigured port.
                ServerRuntimeContext.CurrentRuntimeContext.MobileAPIPort = 0;
            }
        }

        [Fact]
        public void SetUserPRMLocalDataUpdatesTheSessionUsersRow()
        {
            string name = "user" + Guid.NewGuid().ToString("N");
            string sid = AddUser(name);
            ServerFixture.NewSession();
            Assert.True(Logon(UserCredentials.CredentialTypes.InputCredentialUsernamePassword, name, "pw", out _));
            // Stores the local SID and login on the UserPRM row of the session's signed-in user,
            // found by that user's SID.
            Assert.True(WCFConnectionCache.Invoke<ISecurityManager, bool>(s => s.SetUserPRMLocalData(ServerFixture.Database, "S-1-5-21-LOCAL", "HOST\\" + name), ServerFixture.BaseAddress));
            Assert.Equal("HOST\\" + name, ServerFixture.Sql("SELECT LocalLogin FROM UserPRM WHERE SID = @Sid AND LocalSID = 'S-1-5-21-LOCAL'", "@Sid", sid));
        }

        [Fact]
        public void HttpSessionIdSignInIsFollowedByTasks()
        {
            string session = ServerFixture.NewSession();
            var cred = new UserCredentials { CredentialType = UserCredentials.CredentialTypes.InputCredentialSIDReplication, UserName = "web", SID = "S-1-5-21-WEB", Password = ReplicationResponse(session) };
            try
            {
                Assert.True(SecurityManagerClient.Logon(_server.Server, ref cred, useHTTPSessionID: true));
            }
            finally
            {
                // The flag is static and would make every later request carry the HTTP header too,
                // so it is cleared even if the logon throws.
                ExceptionMarshallingMessageInspector.UseHTTPSessionID = false;
            }
            Assert.Equal("S-1-5-21-WEB", Session(session)["UserSID"]);

            // A web client that sends the session id in the HTTP header alone.
            var factory = new ChannelFactory<ISyncTaskManager>(WCFConnectionCache.CreateBinding(), WCFConnectionCache.GetEndpointAddress(typeof(ISyncTaskManager), ServerFixture.BaseAddress));
            WCFConnectionCache.AddServiceKnownTypes(factory.Endpoint);
            ISyncTaskManager channel = factory.CreateChannel();
            // Outgoing message properties set inside this scope apply to calls made on this
            // channel within it.
            using (new OperationContextScope((IContextChannel)channel))
            {
                var http = new HttpRequestMessageProperty();
                http.Headers["CustomSessionId"] = session;
                OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = http;
                // SessionProbeTask returns "SID|user name" of the session the server finds. A
                // match shows that the HTTP header alone identified the signed-in session.
                Assert.Equal("S-1-5-21-WEB|web", channel.StartTask(ServerFixture.Database, typeof(SessionProbeTask).AssemblyQualifiedName, new object[0]));
            }
            factory.Close();
        }

        [Fact]
        public void DirectorySearchFiltersByMailAndBinaryGuidUnderTheDomainsOUs()
        {
            // SearchOU lists two OUs separated by ";". The domain supplies the dc parts of the
            // directory path.
            var search = new UserDirectoryEntry { Email = "jdoe@corp.example", Guid = "0f8fad5b-d9cb-469f-a165-70867728950e", SearchOU = "Staff;Doctors", Domain = "corp.example" };
            // No directory answers here, so each search fails with the path and filter it reached.
            string Trail(string provider) => Assert.ThrowsAny<Exception>(() => ((IExternalcyviRixSecurityProvider)TypeResolver.CreateInstance(
                "cyviRix.Framework.Security." + provider + ", cyviRix.Framework")).cyviRixDirectorySearch(search)).Message;
            // The mail term ends in "*" for a prefix match. In the GUID term, the first three
            // groups of the GUID appear byte-reversed and the last two in order, as this expected
            // constant shows.
            const string filter = "(mail=jdoe@corp.example*)(objectGUID=\\5b\\ad\\8f\\0f\\cb\\d9\\9f\\46\\a1\\65\\70\\86\\77\\28\\95\\0e))";
            Assert.EndsWith(filter, Trail("cyviRixSecurityProviderAD"));
            string trail = Trail("cyviRixSecurityProviderADPlus");
            Assert.StartsWith("Active Directory Error: Directory Path: LDAP://ou=Staff,dc=corp,dc=example :", trail);
            Assert.EndsWith(filter, trail);

            ServerRuntimeContext.CurrentRuntimeContext.ServerSecurityContext.Domain = "corp.example";
            try
            {
                search.SearchOU = null;
                Assert.StartsWith("Active Directory Error: Directory Path: LDAP://" + Environment.UserDomainName + " :", Trail("cyviRixSecurityProviderADPlus"));
            }
            finally
            {
                ServerRuntimeContext.CurrentRuntimeContext.ServerSecurityContext.Domain = null;
            }
        }

        /// <summary>
        /// Derives from SecurityManager only so the test can call clearTimer_Elapsed directly
        /// instead of waiting for the timer.
        /// </summary>
        private class ClearTimer : SecurityManager
        {
            public static void Elapse() => clearTimer_Elapsed(null, null);
        }

        [Fact]
        public void ClearTimerDisconnectsIdleSessionsAndDropsOfflineOnes()
        {
            // Four sessions: online without a refresh time, online but idle for 31 minutes,
            // disconnected for just over 5 hours, and offline.
            string recent = Guid.NewGuid().ToString(), idle = Guid.NewGuid().ToString(), stale = Guid.NewGuid().ToString(), offline = Guid.NewGuid().ToString();
            SecurityManager.SessionSetData(recent, "State", "Online");
            SecurityManager.SessionSetData(idle, "State", "Online");
            SecurityManager.SessionSetData(idle, "Refresh", DateTime.Now.AddMinutes(-31));
            SecurityManager.SessionSetData(stale, "State", "Disconnected");
            SecurityManager.SessionSetData(stale, "Refresh", DateTime.Now.AddHours(-5).AddMinutes(-1));
            SecurityManager.SessionSetData(offline, "State", "Offline");

            // One tick disconnects the idle online session and takes the stale disconnected one
            // offline. It removes the offline session and leaves the recent one alone.
            ClearTimer.Elapse();
            Assert.Equal("Online", Session(recent)["State"]);
            Assert.Equal("Disconnected", Session(idle)["State"]);
            Assert.Equal("Offline", Session(stale)["State"]);
            Assert.Null(Session(offline));
            Assert.False(SecurityManager.SessionState.ContainsKey(offline));

            // The stale session went offline on the first tick, so the second tick removes it.
            ClearTimer.Elapse();
            Assert.Null(Session(stale));
        }
    }
}
