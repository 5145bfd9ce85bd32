/*
 * Runs server tasks over WCF against the hosts that the shared "Server" collection fixture opened,
 * and checks each task's result, the session state it leaves and the audit rows it writes. Most
 * tests start a new session and sign it in with a SID-replication credential, often after
 * inserting a UserPRM row with a GUID-based SID so rows never clash on the shared database. The
 * three task classes run inside the service operation to expose ValidateUserTask's checks, the
 * session's identity and constructor injection. Audit checks poll through WaitForAudit because
 * those rows arrive asynchronously.
 */
using System;
using System.Data;
using System.ServiceModel;
using System.ServiceModel.Channels;
using cyviRix.Framework.CustomAttributes;
using cyviRix.Framework.Interfaces;
using cyviRix.Framework.Net;
using cyviRix.Framework.NeoWrapper;
using cyviRix.Framework.Security;
using cyviRix.Framework.Service;
using cyviRix.Framework.Util;
using Framework.WCFExtensions;
using Xunit;

namespace cyviRix.Framework.Tests
{
    /// <summary>
    /// Calls ValidateUserTask's checks inside a service operation, as the task service runs it.
    /// </summary>
    public class CheckAccountTask : SecuredSyncTask
    {
        /// <summary>
        /// Joins five check results with "|", and each null name becomes "(null)" so positions stay
        /// fixed. For example, a licensed person named "licensed" gives
        /// "licensed|&lt;uid&gt;|licensed|True|&lt;Root&gt;…&lt;/Root&gt;".
        /// </summary>
        public override object Start(IDBContext dbContext, params object[] parameters)
        {
            var task = new ValidateUserTask();
            string name = task.CheckUserAccount(dbContext, out Guid uid);
            return string.Join("|", name ?? "(null)", uid, task.CheckUserAccountExternal(dbContext) ?? "(null)",
                task.CheckUserAccountSiteMaster(dbContext), task.CheckUserAccountMobile(dbContext));
        }
    }

    public class SessionProbeTask : SecuredSyncTask
    {
        public override object Start(IDBContext dbContext, params object[] parameters)
        {
            // With no parameters it returns "SID|name" of the signed-in session; otherwise
            // parameters[0] must be a Guid. The cast to object is needed because the two branches
            // have different types.
            return parameters.Length == 0 ? SecurityManager.GetSessionUserSID() + "|" + SecurityManager.GetSessionUserName()
                : (object)SecurityManager.GetConnectedPersonUid(dbContext.Server, dbContext.Database, (Guid)parameters[0]);
        }
    }

    /// <summary>
    /// The attribute makes the task creator build this type through the WCF composition root, which
    /// passes the IDBContext to the constructor. Start ignores its own dbContext argument and
    /// returns the injected one's Database.
    /// </summary>
    [WcfDependencyInjection]
    public class InjectedTask : SecuredSyncTask, IDisposable
    {
        public InjectedTask(IDBContext dbContext) { DbContext = dbContext; }
        public IDBContext DbContext { get; }
        public bool Disposed { get; private set; }
        public void Dispose() => Disposed = true;
        public override object Start(IDBContext dbContext, params object[] parameters) => DbContext.Database;
    }

    [Collection("Server")]
    public class TaskServiceTests
    {
        private readonly ServerFixture _server;

        public TaskServiceTests(ServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// Names the task as "FullName, short assembly name", the partial assembly-qualified form
        /// that StartTask resolves. The call runs under whatever session id the last NewSession or
        /// SignIn set.
        /// </summary>
        private static object Run<TTask>(params object[] parameters)
        {
            return WCFConnectionCache.Invoke<ISyncTaskManager, object>(
                s => s.StartTask(ServerFixture.Database, typeof(TTask).FullName + ", " + typeof(TTask).Assembly.GetName().Name, parameters), ServerFixture.BaseAddress);
        }

        /// <summary>
        /// Each call starts a fresh session, so no state carries over from an earlier sign-in. The
        /// password is the replication response derived from that new session id.
        /// </summary>
        private void SignIn(string sid, string name = "probe")
        {
            string session = ServerFixture.NewSession();
            var cred = new UserCredentials { CredentialType = UserCredentials.CredentialTypes.InputCredentialSIDReplication, UserName = name, SID = sid, Password = SecurityManagerTests.ReplicationResponse(session) };
            Assert.True(SecurityManagerClient.Logon(_server.Server, ref cred));
        }

        /// <summary>
        /// A null license is passed through as the parameter value, and the new PersonUid is
        /// returned for later assertions.
        /// </summary>
        private static Guid AddPerson(string sid, string name, bool? license = null)
        {
            var uid = Guid.NewGuid();
            ServerFixture.Sql("INSERT INTO UserPRM (PersonUid, Name, SID, DralanoMobileLicense) VALUES (@Uid, @Name, @Sid, @License)",
                "@Uid", uid, "@Name", name, "@Sid", sid, "@License", license);
            return uid;
        }

        [Fact]
        public void ValidateUserTaskRunsByNameForAKnownSid()
        {
            string sid = "S-1-5-21-" + Guid.NewGuid().ToString("N");
            Guid uid = AddPerson(sid, "known");
            SignIn(sid);
            // This passes only the namespace-qualified name with no assembly part, and null
            // parameters. The result is expected to hold two tables: the person's uid in the first
            // and the name in the second.
            var result = (PrmDataSetSerializer)WCFConnectionCache.Invoke<ISyncTaskManager, object>(
                s => s.StartTask(ServerFixture.Database, "cyviRix.Framework.Security.ValidateUserTask", null), ServerFixture.BaseAddress);
            Assert.True(result.UseBusinessObjects);
            Assert.Equal(2, result.DataSet.Tables.Count);
            Assert.Equal(uid, result.DataSet.Tables[0].Rows[0]["PersonUid"]);
            Assert.Equal("known", result.DataSet.Tables[1].Rows[0]["Name"]);
        }

        [Fact]
        public void ValidateUserTaskAuditsAnUnknownSid()
        {
            string sid = "S-1-5-21-" + Guid.NewGuid().ToString("N");
            // An unrelated person is inserted so the table is not empty, which keeps the
            // first-user bootstrap path (see the next test) from running.
            AddPerson("S-1-5-21-other" + Guid.NewGuid().ToString("N"), "other");
            SignIn(sid, "stranger");
            Assert.Null(Run<ValidateUserTask>());
            // The audit is looked up by the unique SID, so rows from other tests or earlier runs
            // cannot match.
            Assert.Equal("Failed to validate stranger with sid " + sid, ServerFixture.WaitForAudit(sid));
        }

        [Fact]
        public void FirstUserIsBootstrappedOnAnEmptyUserTable()
        {
            // This empties the shared user table; the other tests insert their own rows, so they
            // do not depend on its contents.
            ServerFixture.Sql("DELETE FROM UserPRM");
            SignIn("S-1-5-21-first");
            Run<ValidateUserTask>();
            Assert.Equal(KnownUser.FirstUser, SecurityManager.GetSessionState(ExceptionMarshallingMessageInspector.SessionId)["UserPRMUid"]);
            // The name and external account come back as empty strings rather than null ("(null)"
            // would appear otherwise), so the output reads "|<FirstUser>||True|…".
            Assert.StartsWith("|" + KnownUser.FirstUser + "||True|", (string)Run<CheckAccountTask>());
        }

        [Fact]
        public void CheckUserAccountVariantsReportTheSessionsPerson()
        {
            string sid = "S-1-5-21-" + Guid.NewGuid().ToString("N");
            Guid uid = AddPerson(sid, "licensed", true);
            SignIn(sid);
            Assert.Equal(string.Join("|", "licensed", uid, "licensed", "True",
                "<Root><Login UserName=\"licensed\" Licensed=\"true\" SID=\"" + uid + "\" /></Root>"), Run<CheckAccountTask>());

            // An unknown SID gives null name and external account, Guid.Empty, False, and a Login
            // element with an empty UserName and no SID.
            SignIn("S-1-5-21-nobody" + Guid.NewGuid().ToString("N"));
            Assert.Equal(string.Join("|", "(null)", Guid.Empty, "(null)", "False", "<Root><Login UserName=\"\" Licensed=\"false\" /></Root>"), Run<CheckAccountTask>());
        }

        [Fact]
        public void LoadAccessControlAuditsAllowedAndDeniedLogons()
        {
            string sid = "S-1-5-21-" + Guid.NewGuid().ToString("N");
            Guid uid = AddPerson(sid, "acl");
            ServerFixture.Sql("INSERT INTO AccessControl (PersonUid, ObjectName, Permission) VALUES (@Uid, 'logon', @Permission), (@Uid, 'reports', 1)",
                "@Uid", uid, "@Permission", 1);
            // Each user name carries a GUID so that the LIKE search in WaitForAudit finds only
            // this sign-in's audit row.
            string allowed = "allowed" + Guid.NewGuid().ToString("N"), denied = "denied" + Guid.NewGuid().ToString("N");
            SignIn(sid, allowed);
            // The second argument true makes the task write the allowed or denied logon audit.
            // Both ACL rows come back.
            var acl = (PrmDataSetSerializer)Run<LoadAccessControl>(uid, true);
            Assert.Equal(2, acl.DataSet.Tables[0].Rows.Count);
            Assert.Equal("The user " + allowed + " was allowed login", ServerFixture.WaitForAudit(allowed));
            Assert.Equal(uid, SecurityManager.GetSessionState(ExceptionMarshallingMessageInspector.SessionId)["UserPRMUid"]);

            // The Disabled mask on every row for the person turns the next logon audit into a
            // denial.
            ServerFixture.Sql("UPDATE AccessControl SET Permission = @Permission WHERE PersonUid = @Uid", "@Uid", uid, "@Permission", (int)SecurityMaskValues.Disabled);
            SignIn(sid, denied);
            Run<LoadAccessControl>(uid, true);
            Assert.Equal("The user " + denied + " was denied login", ServerFixture.WaitForAudit(denied));

            SignIn("S-1-5-21-someone-else", "intruder");
            // A different SID asking for this uid gets no rows, and its session's UserPRMUid stays
            // Guid.Empty.
            acl = (PrmDataSetSerializer)Run<LoadAccessControl>(uid);
            Assert.Empty(acl.DataSet.Tables[0].Rows);
            Assert.Equal(Guid.Empty, SecurityManager.GetSessionState(ExceptionMarshallingMessageInspector.SessionId)["UserPRMUid"]);
        }

        [Fact]
        public void GetConnectedPersonUidAcceptsOnlyTheSessionsOwnPerson()
        {
            string sid = "S-1-5-21-" + Guid.NewGuid().ToString("N");
            Guid uid = AddPerson(sid, "connected");
            SignIn(sid);
            Assert.Equal(uid, Run<SessionProbeTask>(uid));
            // Asking for another person's uid returns Guid.Empty, even though that person exists.
            Assert.Equal(Guid.Empty, Run<SessionProbeTask>(AddPerson("S-1-5-21-x" + Guid.NewGuid().ToString("N"), "other")));
        }

        [Fact]
        public void TasksAreRefusedWithoutASignedInSession()
        {
            ServerFixture.NewSession();
            // The new session never signed in, so the call must fault.
            Assert.ThrowsAny<FaultException>(() => Run<SessionProbeTask>());
        }

        [Fact]
        public void VerifyAuthenticatedTakesPrmHeadersOnlyFromTheirWindowsIdentity()
        {
            ServerFixture.NewSession();
            // The OperationContextScope attaches the PRM_SID and PRM_UserName headers to this
            // client's outgoing message. Sent from the test process on an unsigned session, they
            // must not authenticate it.
            using (var client = WCFConnectionCache.GetClient<ISyncTaskManager>(ServerFixture.BaseAddress))
            using (new OperationContextScope((IContextChannel)client.Call))
            {
                OperationContext.Current.OutgoingMessageHeaders.Add(MessageHeader.CreateHeader("PRM_SID", "", "S-1-5-21-WEBSVC"));
                OperationContext.Current.OutgoingMessageHeaders.Add(MessageHeader.CreateHeader("PRM_UserName", "", "websvc"));
                Assert.ThrowsAny<FaultException>(() => client.Call.StartTask(ServerFixture.Database, typeof(SessionProbeTask).AssemblyQualifiedName, new object[0]));
            }
        }

        [Fact]
        public void CreatorBuildsAttributedTypesThroughTheWcfRootAndOthersDirectly()
        {
            var factory = CircularDependencyCompositionRootFactory.GetCompositionRoot().GetInstance<ISyncTaskInstanceCreatorFactory>();
            InjectedTask injected;
            using (var creator = factory.Create())
            {
                // The injected context must be the same instance that was passed in. Leaving the
                // creator's using block disposes the task, which the Disposed check after the
                // block confirms.
                injected = (InjectedTask)creator.Create(ServerFixture.Database, typeof(InjectedTask));
                Assert.Same(ServerFixture.Database, injected.DbContext);
                Assert.False(((SyncTaskInstanceCreator)creator).IsLegacyType);
            }
            Assert.True(injected.Disposed);

            using (var creator = factory.Create())
            {
                // A type without the attribute is built directly and is reported as legacy. Each
                // factory.Create returns a new creator.
                Assert.IsType<ValidateUserTask>(creator.Create(ServerFixture.Database, typeof(ValidateUserTask)));
                Assert.True(((SyncTaskInstanceCreator)creator).IsLegacyType);
                Assert.NotSame(creator, factory.Create());
            }
        }
    }
}
