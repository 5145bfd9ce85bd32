/*
 * Keeps per-session data in a static SessionState keyed by a session id that each call carries in
 * a "CustomSessionId" message or HTTP header, and serves the WCF security contract on top of it.
 * Logon chooses an authenticator by credential type and, on success, fills the session's user
 * name, SID, domain, host, IP, state and timestamps; later calls read these back through
 * SessionGetData, and GetSessionUserSID and GetSessionUserName throw when they are empty. Init
 * selects the external provider used by the fallback logon, Logoff and directory search, and
 * starts a one-minute timer that ages sessions from Online to Disconnected to Offline and then
 * removes them. VerifyAuthenticated refreshes a session's Refresh time and Online state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Runtime.InteropServices;
using cyviRix.Framework.Interfaces;
using cyviRix.Framework.Context;
using cyviRix.Framework.Exceptions;
using cyviRix.Framework.NeoWrapper;
using Neo.Core;
using System.Transactions;
using System.Web;
using System.Security.Principal;
using System.ServiceModel.Channels;
// TypeResolver is needded only for SecurityManager.Init
using Framework.Activation;
using System.Timers;
using Neo;
using log4net;
using cyviRix.Framework.Util;
using cyviRix.Net.RemoteReplication.ProtocolProcessor;

namespace cyviRix.Framework.Security
{
    /// <summary>
    /// One service instance serves all callers, and all session data lives in static fields, so
    /// every caller shares the same session map.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, AddressFilterMode = AddressFilterMode.Any)]
    public class SecurityManager : ISecurityManager
    {
        [NonSerialized()]
        protected static log4net.ILog logger = cyviRix.Framework.Util.Logging.MyLogger;

        /// <summary>
        /// Set by Init; used by the fallback branch of Logon, by Logoff and by directory search,
        /// and left null if Init could not create the provider.
        /// </summary>
        [NonSerialized()]
        public static IExternalcyviRixSecurityProvider securityProviderExt;

        /// <summary>
        /// Maps session id to SessionData; it is written by SessionSetData, read by the Session*
        /// helpers and pruned by clearTimer_Elapsed.
        /// </summary>
        [NonSerialized()]
        static SessionState _sessionState = new SessionState();
        [NonSerialized()]
        static System.Timers.Timer clearTimer;
        [NonSerialized()]
        static IMobileApiService _mobileApiService;

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool ConvertStringSidToSid(string StringSid, out System.IntPtr ptrSid);

        public static void Init(string securityProviderAQN)
        {
            if (logger.IsInfoEnabled)
            {
                logger.Info("Loading IExternalcyviRixSecurityProvider from: " + securityProviderAQN);
            }

            try
            {
                // A null or empty name selects the built-in cyviRixSecurityProviderAD class.
                // Otherwise TypeResolver creates the named type, and a type that does not
                // implement the interface leaves the field null through the as cast.
                if (string.IsNullOrEmpty(securityProviderAQN))
                {
                    securityProviderExt = new cyviRixSecurityProviderAD();
                }
                else
                {
                    securityProviderExt = TypeResolver.CreateInstance(securityProviderAQN) as IExternalcyviRixSecurityProvider;
                }
            }
            catch (Exception e)
            {
                cyviRix.Framework.Util.Logging.LogException("SecurityInit() error loading IExternalcyviRixSecurityProvider", e);
            }

            if (securityProviderExt == null)
            {
                cyviRix.Framework.Util.Logging.LogMessage(logger, "Unable to load the IExternalcyviRixSecurityProvider from : " + securityProviderAQN, null);
            }

            // The period is 1 * 60 * 1000 = 60000 ms, so clearTimer_Elapsed runs once a minute.
            clearTimer = new System.Timers.Timer(1 * 60 * 1000);
            clearTimer.Elapsed += new ElapsedEventHandler(clearTimer_Elapsed);
            clearTimer.Start();
        }

        /// <summary>
        /// Until this is called, LogonMobile finds no service and returns false.
        /// </summary>
        public static void Init(IMobileApiService mobileApiService)
        {
            _mobileApiService = mobileApiService;
        }

        /// <summary>
        /// Returns Guid.Empty when the call has no session id, when the session is unknown, or when
        /// no UserPRMUid has been stored for it.
        /// </summary>
        public static Guid GetSessionUserPRMUid()
        {
            Guid userPrmUid = Guid.Empty;
            object objUserPRMUid = SessionGetData("UserPRMUid");
            if (objUserPRMUid != null)
            {
                userPrmUid = (Guid)objUserPRMUid;
            }
            return userPrmUid;
        }

        /// <summary>
        /// The SOAP header named CustomSessionId in the empty namespace takes precedence, and the
        /// HTTP request header of the same name is read only when it is absent. Outside an
        /// OperationContext, or when neither header is present, the result is null.
        /// </summary>
        public static string GetRemoteSessionId()
        {
            string sessionID = null;
            OperationContext context = OperationContext.Current;
            string headerName = "CustomSessionId";
            if (context != null)
            {
                MessageHeaders headers = context.IncomingMessageHeaders;
                int headerIndex = headers.FindHeader(headerName, "");
                if (headerIndex == -1 && WebOperationContext.Current != null)
                {
                    sessionID = WebOperationContext.Current.IncomingRequest.Headers.Get(headerName);
                }
                if (headerIndex != -1)
                {
                    sessionID = headers.GetHeader<string>(headerIndex);
                }
            }
            return sessionID;
        }

        public static void SessionSetData(string key, object value)
        {
            string id = GetRemoteSessionId();
            SessionSetData(id, key, value);
        }

        public static void SessionSetData(string id, string key, object value)
        {
            // Writing requires a session id, so a call without the CustomSessionId header fails
            // here rather than storing data under an empty key.
            if (string.IsNullOrEmpty(id))
            {
                throw new System.ApplicationException("Attempt to set Session Data while not connected.");
            }


            // The first write for an id creates the record with empty strings for the descriptive
            // fields, Refresh set to now and SessionID set to the id. The timer and
            // SessionDataList can therefore read those keys at once. The requested key is then
            // written, overwriting any earlier value.
            SessionState.SessionData dataObj = _sessionState.GetSessionData(id);
            if (dataObj == null)
            {
                dataObj = new SessionState.SessionData();
                dataObj["UserName"] = "";
                dataObj["UserSID"] = "";
                dataObj["UserDomain"] = "";
                dataObj["Hostname"] = "";
                dataObj["IP"] = "";
                dataObj["State"] = "";
                dataObj["Date"] = "";
                dataObj["Refresh"] = DateTime.Now;
                dataObj["SessionID"] = id;
                _sessionState.SetSessionData(id, dataObj);
            }
            dataObj[key] = value;
        }

        /// <summary>
        /// Unlike SessionSetData, a missing session id or unknown session returns null instead of
        /// throwing.
        /// </summary>
        public static object SessionGetData(string key)
        {
            string sessionID = GetRemoteSessionId();
            if (string.IsNullOrEmpty(sessionID))
            {
                return null;
            }
            SessionState.SessionData obj = _sessionState.GetSessionData(sessionID);
            if (obj == null)
            {
                return null;
            }
            return obj[key];
        }

        /// <summary>
        /// Takes the id directly rather than from the call's headers; a null or empty id gives
        /// null, and an unknown id gives whatever GetSessionData returns for it.
        /// </summary>
        public static SessionState.SessionData GetSessionState(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            return _sessionState.GetSessionData(id);
        }

        /// <summary>
        /// Builds one summary line per stored session from its UserName, State, Date, Refresh,
        /// Hostname and IP entries; records created by SessionSetData have all of these keys from
        /// the start.
        /// </summary>
        public static List<string> SessionDataList()
        {
            List<string> userList = new List<string>();
            List<SessionState.SessionData> sessions = _sessionState.GetSessionDataList();
            foreach (SessionState.SessionData data in sessions)
            {
                userList.Add(String.Format("User: {0} - {1}  Date {2}  Refresh {3}  Hostname: {4}  IP: {5}"
                    , data["UserName"]
                    , data["State"]
                    , data["Date"]
                    , data["Refresh"]
                    , data["Hostname"]
                    , data["IP"]));
            }
            return userList;
        }

        /// <summary>
        /// Each tick moves every session through its states. An Offline session is removed. One not
        /// refreshed for over 5 * 60 = 300 minutes is marked Offline and removed on a later tick.
        /// An Online one idle over 30 minutes becomes Disconnected. Example: Refresh at 9:00 gives
        /// Disconnected at the first tick after 9:30, Offline at the first tick after 14:00, and
        /// removal at the tick after that.
        /// </summary>
        static protected void clearTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var clone = _sessionState.GetSessionList();
            foreach (string sessionid in clone.Keys)
            {
                var obj = clone[sessionid];
                string objectState = obj["State"] as string;
                if (!string.IsNullOrEmpty(objectState) && objectState == "Offline")
                {
                    _sessionState.RemoveSessionData(sessionid);
                    continue;
                }
                // Refresh is a DateTime whenever it was set through SessionSetData, because both
                // record creation and VerifyAuthenticated store DateTime.Now.
                if (obj["Refresh"] != null)
                {
                    DateTime sessionRefreshTime = (DateTime)obj["Refresh"];
                    if (DateTime.Now.CompareTo(sessionRefreshTime.AddMinutes(5 * 60)) > 0)
                    {
                        obj["State"] = "Offline";
                        continue;
                    }
                    if (DateTime.Now.CompareTo(sessionRefreshTime.AddMinutes(30)) > 0 && !string.IsNullOrEmpty(objectState) && objectState == "Online")
                    {
                        obj["State"] = "Disconnected";
                    }
                }
            }
        }

        /// <summary>
        /// Opens its own object context on the named server and database and delegates to the
        /// overload that takes an ObjectContext.
        /// </summary>
        public static Guid GetConnectedPersonUid(string dbserver, string db, Guid userPRMUid)
        {
            DBContext dbCtx = new DBContext(dbserver, db);
            using (ObjectContext objectContext = dbCtx.GetObjectContext("GetConnectedPersonUid", true))
            {
                return GetConnectedPersonUid(objectContext, userPRMUid);
            }
        }

        /// <summary>
        /// Returns the given person uid if it belongs to the SID of the session user, otherwise Guid.Empty.
        /// </summary>
        public static Guid GetConnectedPersonUid(ObjectContext objectContext, Guid userPRMUid)
        {
            // Find the SID
            string sid = GetSessionUserSID();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Trying to validate user " + userPRMUid.ToString() + " with SID " + sid);
            }

            // A row comes back only when the uid belongs to a UserPRM whose SID or LocalSid equals
            // the session SID, so a uid owned by another user yields no row. Because
            // GetSessionUserSID throws when the session has no SID, a caller that has not logged
            // on never reaches this query.
            DbObjectContextCommand dcmd = new DbObjectContextCommand("SELECT PersonUid FROM UserPRM WHERE (SID = @Sid OR LocalSid = @Sid ) AND PersonUid = @UserPRMUid");
            dcmd.AddParameter("@Sid", sid);
            dcmd.AddParameter("@UserPRMUid", userPRMUid);
            // When no row matches, ExecuteScalar gives null and the method returns Guid.Empty.
            object obj = objectContext.ExecuteScalar(dcmd);

            userPRMUid = Guid.Empty; // Restore the userPRMUid, unknown.
            if (obj != null)
            {
                userPRMUid = (Guid)obj;
            }
            return userPRMUid;
        }

        /// <summary>
        /// Returns at once outside a WCF operation, so non-service callers are never checked.
        /// </summary>
        public static void VerifyAuthenticated()
        {
            if (OperationContext.Current == null)
            {
                return;
            }
            // Check if we should set the authentication or not (called from a routine in a webservice for instance)
            object o;
            if (OperationContext.Current.RequestContext != null && OperationContext.Current.RequestContext.RequestMessage != null
             && OperationContext.Current.RequestContext.RequestMessage.Properties != null
             && OperationContext.Current.RequestContext.RequestMessage.Properties.TryGetValue("Prm_DoNotVerifyAuthenticate", out o)
             && o is bool
             && (bool)o)
            {
                return; // Skip the authentication.
            }

            if (OperationContext.Current != null && OperationContext.Current.IncomingMessageHeaders != null)
            {
                string sessionID = GetRemoteSessionId();
                // This runs only for a session id that has no stored session yet. If both PRM_SID
                // and PRM_UserName headers are present and the SID equals the SID of the call's
                // Windows identity, the session is created from those headers. Its first
                // SessionSetData write builds the record.
                if (!string.IsNullOrEmpty(sessionID) && GetSessionState(sessionID) == null)
                {
                    bool SIDHeaderPresent = OperationContext.Current.IncomingMessageHeaders.FindHeader("PRM_SID", "") >= 0;
                    bool UserNameHeaderPresent = OperationContext.Current.IncomingMessageHeaders.FindHeader("PRM_UserName", "") >= 0;
                    // Might be a websvc call, lets try to use their header identifiers, when the call's own
                    // Windows identity holds that SID.
                    if (SIDHeaderPresent && UserNameHeaderPresent)
                    {
                        string SID = OperationContext.Current.IncomingMessageHeaders.GetHeader<string>("PRM_SID", "");
                        string userName = OperationContext.Current.IncomingMessageHeaders.GetHeader<string>("PRM_UserName", "");
                        if (!string.IsNullOrEmpty(SID) && SID == ServiceSecurityContext.Current?.WindowsIdentity?.User?.Value)
                        {
                            SessionSetData(sessionID, "UserSID", SID);
                            SessionSetData(sessionID, "UserName", userName);
                            SessionSetData(sessionID, "IP", CallingClientIPAddress);
                        }
                    }
                }
            }
            // Called for its check alone: GetSessionUserName throws NotAuthenticatedException when
            // no user name is stored, so a session that never logged on stops here before Refresh
            // and State are touched.
            GetSessionUserName();
            // Moving Refresh to now restarts the timer's 30-minute and 300-minute counts, and
            // setting Online brings a Disconnected session back.
            SessionSetData("Refresh", DateTime.Now);
            SessionSetData("State", "Online");
        }

        public static string GetSessionUserSID()
        {
            string str = SessionGetData("UserSID") as string;
            // An empty string counts as missing, so a record holding only the defaults from
            // SessionSetData is treated as not logged in.
            if (string.IsNullOrEmpty(str))
            {
                throw new NotAuthenticatedException("The user is not logged in. Please restart the application and login.");
            }
            return str;
        }

        public static string GetSessionUserName()
        {
            string str = SessionGetData("UserName") as string;
            if (string.IsNullOrEmpty(str))
            {
                throw new NotAuthenticatedException("The user is not logged in. Please restart the application and login.");
            }
            return str;
        }

        // Direct owner reference or retrieving the DNS name for the remote requester
        public static string GetConnectedUri()
        {
            // Returns the session's Hostname entry, which Logon fills from the client-supplied
            // credentials, or "Unknown Hostname" when none was given; without a session the result
            // is null.
            return SessionGetData("Hostname") as string;
        }


        /// <summary>
        /// Exposes the whole session map keyed by session id, as returned by GetSessionList.
        /// </summary>
        public static Dictionary<string, SessionState.SessionData> SessionState
        {
            get
            {
                return _sessionState.GetSessionList();
            }
        }

        #region ISecurityManager Members

        string ISecurityManager.GetSessionId()
        {
            return GetRemoteSessionId();
        }

        /// <summary>
        /// The credential type chooses the authenticator. Username/password goes to
        /// DatabaseAuthenticator, the three challenge-response types go to
        /// ChallengeResponseAuthenticator, and any other type goes to the external provider.
        /// Hostname is stored before authenticating, so a session record exists even when logon
        /// fails, and a call without a session id throws before any check.
        /// </summary>
        bool ISecurityManager.Logon(ref UserCredentials userCred)
        {
            TraceSource trace = new TraceSource("Logon");
            bool success = false;

            // Set the custom properties
            SessionSetData("Hostname", (string.IsNullOrEmpty(userCred.Hostname) ? "Unknown Hostname" : userCred.Hostname));
            if (userCred.CredentialType == UserCredentials.CredentialTypes.InputCredentialUsernamePassword)
            {
                success = DatabaseAuthenticator.Logon(ref userCred);
                if (success)
                {
                    if (trace.Switch.ShouldTrace(TraceEventType.Information))
                    {
                        trace.TraceInformation("LogonDBAuth - User:{0}, Connection:{1}, IP:{2}", userCred.UserName, userCred.ConnectionURI, GetConnectedUri());
                    }
                }
            }
            else if (userCred.CredentialType == UserCredentials.CredentialTypes.InputCredentialChallengeResponseReplicationAdmin)
            {
                success = ChallengeResponseAuthenticator.Logon(ref userCred);
                if (success)
                {
                    if (trace.Switch.ShouldTrace(TraceEventType.Information))
                    {
                        trace.TraceInformation("LogonCRAuth - Connection:{0}, IP:{1}", userCred.ConnectionURI, GetConnectedUri());
                    }
                    // Replication-admin and plain challenge-response logons are bound to
                    // KnownUser.SystemUser as their PRM uid.
                    SessionSetData("UserPRMUid", KnownUser.SystemUser);
                }

                // When a database context string is given, the ListCacheMachine row whose URL
                // equals the user name gets a status whether logon succeeded or failed. The status
                // is the time in MM/dd/yyyy hh:mm:ss tt form, a 12-hour clock with AM/PM, followed
                // by " - Logon Successful" or " - Logon Failed".
                if (!string.IsNullOrEmpty(userCred.DbContextString))
                {
                    DBContext dbCtx = new DBContext(userCred.DbContextString);
                    using (var objectContext = dbCtx.GetObjectContext("SecurityManager::Logon", true))
                    {
                        var cmd = new DbObjectContextCommand("UPDATE ListCacheMachine SET Status = @flag WHERE URL = @username");
                        cmd.AddParameter("@username", userCred.UserName);
                        var statusMsg = System.DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss tt") + " - " + (success ? "Logon Successful" : "Logon Failed");
                        cmd.AddParameter("@flag", statusMsg);
                        objectContext.ExecuteNonQuery(cmd);
                    }
                }
            }
            else if (userCred.CredentialType == UserCredentials.CredentialTypes.InputCredentialChallengeResponse)
            {
                success = ChallengeResponseAuthenticator.Logon(ref userCred);
                if (success && trace.Switch.ShouldTrace(TraceEventType.Information))
                {
                    trace.TraceInformation("LogonCRAuth - Connection:{0}, IP:{1}", userCred.ConnectionURI, GetConnectedUri());
                }
                if (success)
                {
                    SessionSetData("UserPRMUid", KnownUser.SystemUser);
                }
            }
            else if (userCred.CredentialType == UserCredentials.CredentialTypes.InputCredentialSIDReplication)
            {
                // The replication peer vouches for the SID it hands on with its challenge response.
                success = ChallengeResponseAuthenticator.Logon(ref userCred);
                // Unlike the other challenge-response branches, no UserPRMUid is stored here; the
                // session SID comes from userCred.SID in the success block below.
                if (success && trace.Switch.ShouldTrace(TraceEventType.Information))
                {
                    trace.TraceInformation("LogonSIDAuth - Connection:{0}, IP:{1}", userCred.ConnectionURI, GetConnectedUri());
                }
            }
            else
            {
                // Handles every credential type not matched above, including Integrated.
                success = securityProviderExt.Logon(ref userCred);
                if (success)
                {
                    if (trace.Switch.ShouldTrace(TraceEventType.Information))
                    {
                        trace.TraceInformation("Logon - User:{0}, SID:{1}, Domain:{2}, IP:{3}", userCred.UserName, userCred.SID, userCred.Domain, GetConnectedUri());
                    }
                    try
                    {
                        // A PasswordExpirationWarning above zero enables the check. Days left from
                        // 0 up to the warning, inclusive, are reported, and anything else gives
                        // -1. For example, with a warning of 14, 10 days left reports 10, while 20
                        // days left or a negative value reports -1.
                        if (ServerRuntimeContext.CurrentRuntimeContext.PasswordExpirationWarning > 0)
                        {
                            int PasswordExpiration = securityProviderExt.GetPasswordExpiration(userCred.Domain, userCred.UserName);
                            if (trace.Switch.ShouldTrace(TraceEventType.Information))
                            {
                                trace.TraceInformation("Logon - User:{0} password expires in {1} day(s).  The warning is set to {2} day(s).", userCred.UserName, PasswordExpiration, ServerRuntimeContext.CurrentRuntimeContext.PasswordExpirationWarning);
                            }
                            if (PasswordExpiration >= 0 && PasswordExpiration <= ServerRuntimeContext.CurrentRuntimeContext.PasswordExpirationWarning)
                            {
                                userCred.PasswordExpirationInDays = PasswordExpiration;
                            }
                            else
                            {
                                userCred.PasswordExpirationInDays = -1;
                            }
                        }
                        else if (trace.Switch.ShouldTrace(TraceEventType.Information))
                        {
                            trace.TraceInformation("Logon - The warning is disabled and set to {0} day(s).", ServerRuntimeContext.CurrentRuntimeContext.PasswordExpirationWarning);
                        }

                    }
                    catch (Exception ex)
                    {
                        if (trace.Switch.ShouldTrace(TraceEventType.Information))
                        {
                            trace.TraceInformation("Logon - The warning is disabled because of {0}", ex.Message);
                        }
                        userCred.PasswordExpirationException = ex.Message;
                        userCred.PasswordExpirationInDays = -2; // If their even are errors in this, Do not fail this test due to this.
                    }
                }
            }
            // Empty credential fields are stored as "Unknown User", "Unknown SID", "" and "Unknown
            // Hostname". Because "Unknown SID" is not empty, GetSessionUserSID accepts it later.
            // Date records the logon time, while Refresh is the value that VerifyAuthenticated
            // moves and the timer ages.
            if (success)
            {
                string sessionID = GetRemoteSessionId();
                SessionSetData("UserName", (string.IsNullOrEmpty(userCred.UserName) ? "Unknown User" : userCred.UserName));
                SessionSetData("UserSID", (string.IsNullOrEmpty(userCred.SID) ? "Unknown SID" : userCred.SID));
                SessionSetData("UserDomain", (string.IsNullOrEmpty(userCred.Domain) ? "" : userCred.Domain));
                SessionSetData("Hostname", (string.IsNullOrEmpty(userCred.Hostname) ? "Unknown Hostname" : userCred.Hostname));
                SessionSetData("IP", CallingClientIPAddress);
                SessionSetData("State", "Online");
                SessionSetData("Date", DateTime.Now);
                SessionSetData("Refresh", DateTime.Now);
                SessionSetData("SessionID", sessionID);
            }
            else if (!string.IsNullOrEmpty(userCred.DbContextString))
            {
                var dbCtx = new DBContext(userCred.DbContextString);
                SecurityAudit.WriteAuditEntry(dbCtx, KnownUser.SystemUser, string.Format("The user {0} failed authentication", (string.IsNullOrEmpty(userCred.UserName) ? "unknown user" : userCred.UserName)), GetConnectedUri());
            }
            return success;
        }
        /// <summary>
        /// Gets the port, Json Web Token and api key for the mobile api.
        /// </summary>
        bool ISecurityManager.LogonMobile(Guid userUid, string workstation, IDBContext dbContext, bool isReplicationDb, out int port, out bool ssl, out string jsonWebToken, out string remoteSessionId, out string mobileAPIKey)
        {
            // A MobileAPIPort of 0, or no service passed to Init(IMobileApiService), disables
            // mobile logon: every out value is cleared and false is returned.
            if (ServerRuntimeContext.CurrentRuntimeContext.MobileAPIPort == 0 || _mobileApiService == null)
            {
                port = 0;
                ssl = false;
                jsonWebToken = null;
                remoteSessionId = null;
                mobileAPIKey = null;
                return false;
            }

            remoteSessionId = GetRemoteSessionId();
            port = ServerRuntimeContext.CurrentRuntimeContext.MobileAPIPort;
            ssl = ServerRuntimeContext.CurrentRuntimeContext.MobileAPISettings.Ssl;

            // The token is bound to the user, the caller's session id and the workstation, plus
            // the context's server and database when a context is given; a null dbContext passes
            // nulls for both.
            jsonWebToken = _mobileApiService.GetJsonWebToken(userUid, remoteSessionId, workstation, dbContext?.Server, dbContext?.Database, isReplicationDb);
            mobileAPIKey = ServerRuntimeContext.CurrentRuntimeContext.MobileAPIKey;
            
            return true;
        }

        void ISecurityManager.Logoff()
        {
            // Marking the session Offline lets the next timer tick remove it; a call without a
            // session id throws here before the provider's Logoff runs.
            SessionSetData("State", "Offline");
            securityProviderExt.Logoff();
        }

        UserDirectoryEntry[] ISecurityManager.cyviRixDirectorySearch(IDBContext dbContext, UserDirectoryEntry searchParms)
        {
            // A null context or search entry aborts the caller's channel instead of returning a
            // fault, and null is returned.
            if (dbContext == null || searchParms == null)
            {
                OperationContext.Current.Channel.Abort();
                return null;
            }
            // Should we set the SearchOU
            using (ObjectContext objectContext = dbContext.GetObjectContext("SecurityManager", true))
            {
                // A non-empty DirectorySearchOU product parameter replaces the SearchOU in the
                // caller's search entry before the provider runs the search.
                var dcmd = new DbObjectContextCommand("SELECT StringValue FROM ListProductParameter WHERE ParameterName = @ParameterName");
                dcmd.AddParameter("@ParameterName", "DirectorySearchOU");
                string strSearchOU = objectContext.ExecuteScalar(dcmd) as string;
                if (!string.IsNullOrEmpty(strSearchOU))
                {
                    searchParms.SearchOU = strSearchOU;
                }
            }
            return securityProviderExt.cyviRixDirectorySearch(searchParms);
        }

        /// <summary>
        /// Sets the LocalSID and LocalLogin on the server UserPRM, this will be used for replication
        /// which will be carried over to the client user prm for the replicated in user so that that
        /// user can connect to a replication server.
        /// </summary>
        /// <param name="dbContext"></param>
        /// <param name="localSID"></param>
        /// <param name="localLogin"></param>
        /// <returns></returns>
        public bool SetUserPRMLocalData(IDBContext dbContext, string localSID, string localLogin)
        {
            using (ObjectContext objectContext = dbContext.GetObjectContext("SetUserPRMLocalData", true))
            {
                // Rows are matched on the session's SID. The method returns true only when exactly
                // one row changed, so no match or several matches give false.
                DbObjectContextCommand dcmd = new DbObjectContextCommand("UPDATE UserPRM Set LocalLogin=@localLogin, LocalSID=@localSID WHERE SID = @Sid");
                dcmd.AddParameter("@localSID", localSID);
                dcmd.AddParameter("@localLogin", localLogin);
                dcmd.AddParameter("@Sid", GetSessionUserSID());
                return objectContext.ExecuteNonQuery(dcmd) == 1;
            }
        }
        #endregion

        // Grasp client ip address
        protected static string CallingClientIPAddress
        {
            get
            {
                string ip = "0.0.0.0";
                var context = OperationContext.Current;

                if (context != null)
                {
                    var messageProperties = context.IncomingMessageProperties;
                    if (messageProperties != null)
                    {
                        if (messageProperties.Keys.Contains(RemoteEndpointMessageProperty.Name))
                        {
                            var remoteEndpointProperty = messageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
                            if (remoteEndpointProperty != null)
                            {
                                ip = string.Format("{0}:{1}", remoteEndpointProperty.Address, remoteEndpointProperty.Port);
                            }
                        }

                        // For http requests, ASP.NET hosting adds ip address of host originating the request as a property
                        // In reverse proxy scenarios such as Azure load balancer, X-Forwarded-For header will contain the original request ip
                        if (ip == "0.0.0.0" && messageProperties.Keys.Contains(HttpRequestMessageProperty.Name))
                        {
                            var httpRequestProperty = messageProperties[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
                            if (httpRequestProperty != null)
                            {
                                if (httpRequestProperty.Headers["X-Forwarded-For"] != null)
                                {
                                    // The header value is taken whole, so a comma-separated chain
                                    // of addresses stays one string, and it carries no port.
                                    ip = httpRequestProperty.Headers["X-Forwarded-For"];
                                }
                            }
                        }

                        if (ip == "0.0.0.0")
                        {
                            foreach (string key in messageProperties.Keys)
                            {
                                System.Diagnostics.Trace.WriteLine("messageProperties.Key = " + key + " " + messageProperties[key].ToString());
                            }
                        }
                    }
                }
                return ip;
            }
        }
    }
}
