/*
 * Loads the access-control rows for a user while running as KnownUser.ReadOnlyAnonymousUser, and
 * returns them wrapped in a PrmDataSetSerializer with business objects turned on. Start unpacks
 * the task parameters and passes identityVerified as false, so the uid is first checked against
 * the session's SID through SecurityManager.GetConnectedPersonUid. The checked uid is then saved
 * in the session as UserPRMUid. For a login call, the rows are scanned for a "logon" entry, and an
 * audit entry records whether the user was allowed or denied.
 */
using System;
using System.Data;
using cyviRix.Framework.NeoWrapper;
using cyviRix.Framework.Interfaces;
using cyviRix.Framework.Service;
using Neo;
using Neo.Core;

namespace cyviRix.Framework.Security
{
    /// <summary>
    /// This class can be used to get the access control list that the currently logged in user is allowed to.
    /// </summary>
    public class LoadAccessControl : SecuredSyncTask
    {
        protected static log4net.ILog logger = cyviRix.Framework.Util.Logging.MyLogger;
        public LoadAccessControl()
        {
        }

        public PrmDataSetSerializer LoadAccessControlServer(IDBContext dbCtx, Guid userPRMUid, bool forLogin, bool identityVerified)
        {
            using (new KnownUserCall(KnownUser.ReadOnlyAnonymousUser))
            {
                using (ObjectContext objectContext = dbCtx.GetObjectContext(this.GetType().ToString(), true))
                {
                    if (!identityVerified)
                    {
                        // A uid that the session SID does not own comes back as Guid.Empty, and
                        // the query below then runs for Guid.Empty. With no SID in the session,
                        // this call throws NotAuthenticatedException.
                        userPRMUid = SecurityManager.GetConnectedPersonUid(objectContext, userPRMUid);
                    }
                    objectContext.GetObjects("LoadAccessControl", "@UserPRMUid", userPRMUid);
                    using (DataSet ds = ((IObjectStore)objectContext).DataSet)
                    {
                        if (logger.IsDebugEnabled)
                        {
                            if (ds.Tables.Count > 0)
                                logger.Debug("LoadAccessControl loaded SACList for " + userPRMUid + " rowcount: " + ds.Tables[0].Rows.Count);
                            else
                                logger.Debug("LoadAccessControl FAILED to load SACList for " + userPRMUid + " rowcount was zero. ");
                        }
                        bool allowedToLogon = false;
                        // When the query returned no table, a new empty DataTable is iterated, so
                        // allowedToLogon stays false and a login is audited as denied.
                        foreach (DataRow row in (ds.Tables.Count > 0 ? ds.Tables[0] : new DataTable()).Rows)
                        {
                            if ((string)row["ObjectName"] == "logon")
                            {
                                // Only the first "logon" row counts; any permission other than
                                // Disabled allows logon.
                                allowedToLogon = (SecurityMaskValues)row["permission"] != SecurityMaskValues.Disabled;
                                break;
                            }
                        }
                        if (forLogin)
                        {
                            // Without a verified identity, the message names the session user
                            // through GetSessionUserName, which throws when no user name is
                            // stored.
                            SecurityAudit.WriteAuditEntry(dbCtx, userPRMUid, string.Format("The user {0} was {1} login", (identityVerified ? userPRMUid.ToString() : SecurityManager.GetSessionUserName()), (allowedToLogon ? "allowed" : "denied")), SecurityManager.GetConnectedUri());
                        }
                        if (!identityVerified)
                            SecurityManager.SessionSetData("UserPRMUid", userPRMUid);

                        PrmDataSetSerializer serializer = new PrmDataSetSerializer((IObjectStore)objectContext, false);
                        serializer.UseBusinessObjects = true;
                        return serializer;
                    }
                }
            }
        }

        public override object Start(cyviRix.Framework.Interfaces.IDBContext dbContext, params object[] parameters)
        {
            // parameters[0] must be a Guid; a second element, when present, must be a bool and
            // marks a login call.
            Guid userPRMUid = (Guid)parameters[0];
            bool forLogin = false;
            if (parameters.Length > 1)
            {
                forLogin = (bool)parameters[1];
            }
            return LoadAccessControlServer(dbContext, userPRMUid, forLogin, false);
        }
    }
}
