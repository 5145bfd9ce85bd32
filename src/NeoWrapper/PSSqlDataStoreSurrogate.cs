/*
 * Wraps the Neo SQL data store so that each save checks edit locks and optimistic concurrency
 * before writing. SaveChanges opens a fresh connection and then runs the same steps in order: it
 * checks the locks named in the DataSet's "VerifyLock" extended property, compares each modified
 * row's LastModifiedDate with the server copy for the tables named in "VerifyRowUnchanged", calls
 * the base save, and reads the new server dates back into the returned SyncRowData. One
 * DataStoreContext is shared by the store, its implementation factory and the lock checks. Tables
 * are ordered for saving by Sequence attributes read from the ReplicationRuleConfig XML.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using System.Xml;

using System.Data;
using System.Data.SqlClient;

using Neo.Core;
using Neo.SqlClient;
using Neo.Core.Util;
using Neo.Database;
using cyviRix.Framework.DB;
using cyviRix.Framework.Context;
using cyviRix.Framework.Locking;
using cyviRix.Framework.Xml;
using cyviRix.Framework.Exceptions;
using cyviRix.Framework.Interfaces;

#endregion Using Directives

namespace cyviRix.Framework.NeoWrapper
{
    /// <summary>
    /// A SqlDataStore bound to one server and database, whose saves fail with SaveException when a
    /// lock was taken by someone else or a row was changed on the server since it was read.
    /// </summary>
    public class PSSqlDataStoreSurrogate : SqlDataStore, ISqlDataStore
    {
        #region Constructors

        /// <summary>
        /// implFactoryType must have a public parameterless constructor, because
        /// Activator.CreateInstance builds the factory from it; clientInformation is only passed on
        /// to the connection string and to clones.
        /// </summary>
        public PSSqlDataStoreSurrogate( string dbServer, string db, Type implFactoryType, string clientInformation = null)
            :base (true)
        {
            this.dbServer = dbServer;
            this.db = db;
            this.clientInformation = clientInformation;
            // Neo reaches the database only through this factory, so connections, commands and
            // parameters made later all come from it.
            implFactory = (Neo.Database.IDbImplementationFactory)Activator.CreateInstance(implFactoryType);

            // The context is built from the same server and database names that feed the
            // connection string, so both point at one database.
            if (context == null)
            {
                context = new DataStoreContext(dbServer, db);
            }

            // The connection string is built once here and reused by every connection this store
            // opens, including the separate one in VerifyRowUnchanged.
            connectionString = SqlLib.GetConnectionString(dbServer, db, clientInformation);

            // Provide Context to ImplFactory so it can be used for updates
            IAMSSqlImplFactory factory = implFactory as IAMSSqlImplFactory;
            if (factory != null)
            {
                factory.Context = context;
            }

            // At creation of surrogate provide useful context about current User
            userPRMUid = ServerRuntimeContext.CurrentUser;

            // set uncommited state
            this.enableUncommittedReads = ServerRuntimeContext.EnableUncommittedReads;

            if (DbDataStore.traceDataStore.IsTraceInformationEnabled)
            {
                DbDataStore.traceDataStore.TraceInformation("Created PSSqlDataStoreSurrogate for User Uid " + userPRMUid + " server: " + dbServer + " database: " + db);
            }
        }

        #endregion Constructors

        #region DataStore Overrides

        /// <summary>
        /// Commit outstanding transactions
        /// </summary>
        public override void CommitTransaction()
        {
            // Commits only if a transaction is open; the field is cleared so a later commit cannot
            // commit the same transaction twice.
            if (transaction != null)
            {
                transaction.Commit();
                transaction = null;
            }

            // The connection and the rows processed in this unit of work are released on every
            // commit, including one with no transaction.
            Close();

            processedRows = null;
        }

        /// <summary>
        /// Gets the Database name. This must be provided at 
        /// the creation of the surrogate.
        /// </summary>
        public override string Database
        {
            get
            {
                return db;
            }
        }

        /// <summary>
        /// Gets the database server
        /// </summary>
        public override string DatabaseServer
        {
            get
            {
                return dbServer;
            }
        }

        /// <summary>
        /// The setter does more than store the value: it also hands the new context to the factory,
        /// so the factory and the lock checks keep using the same context.
        /// </summary>
        public DataStoreContext Context
        {
            get
            {
                return context;
            }

            set
            {
                context = value;

                // Provide Context to ImplFactory so it can be used for updates
                IAMSSqlImplFactory factory = implFactory as IAMSSqlImplFactory;
                if (factory != null)
                {
                    factory.Context = context;
                }
            }
        }

        /// <summary>
        /// The changesOnly argument is not passed on: the base save is always called with true. Any
        /// exception from the lock or row checks stops the save before the base writes anything,
        /// and the finally block closes the connection in every case.
        /// </summary>
        public override SyncRowData SaveChanges(DataSet ds, IDataStoreCommand[] dataStoreCommands = null, ICollection<ObjectId> deletedOids = null, int timeout = 30, bool changesOnly = true)
        {                        
            // Open Connection, closing the one before
            Close();
            // The connection opened earlier is closed first, so each save starts on a new
            // connection made by the factory.
            connection = implFactory.CreateConnection(connectionString);
            try
            {
                EnsureOpen();

                // Validate Locks
                ValidateLock(ds);

                // Verify row still unchanged on server
                VerifyRowUnchanged(ds);

                SyncRowData syncData = base.SaveChanges(ds, dataStoreCommands, deletedOids, timeout, true);

                // Runs only after the base save succeeds, so the dates it reads are the ones the
                // save just wrote.
                UpdateRowChanges(ds, syncData);

                return syncData;
            }
            finally
            {
                Close();
            }
        }

        /// <summary>
        /// Copies the tables into a list before sorting because a DataTableCollection cannot be
        /// sorted in place; tables that OrderTables ranks as equal may come out in any relative
        /// order.
        /// </summary>
        public override List<DataTable> GetOrderedTableList(DataTableCollection dtc)
        {
            List<DataTable> tables = new List<DataTable>();
            foreach (DataTable dt in dtc)
            {
                tables.Add(dt);
            }

            tables.Sort(OrderTables);

            return tables;
        }

        /// <summary>
        /// Make a copy of the DataStore instance making sure surrogates are cloned correctly
        /// </summary>
        public override object Clone()
        {
            // The clone gets the same server, database, factory type and client information; the
            // uncommitted-read setting is read again from ServerRuntimeContext rather than copied.
            PSSqlDataStoreSurrogate ps = new PSSqlDataStoreSurrogate(this.dbServer, this.db, implFactory.GetType(), this.clientInformation);
            ps.userPRMUid = this.userPRMUid;
            // Assigned through the property rather than the field, so the clone's new factory also
            // receives the shared context.
            ps.Context = this.context;

            return ps;
        }

        #endregion DataStore Overrides

        #region Class Methods

        /// <summary>
        /// The "VerifyLock" value may be a collection of LockInfo or a single LockInfo; without
        /// that property nothing is checked.
        /// </summary>
        protected void ValidateLock(DataSet ds)
        {
            if (! ds.ExtendedProperties.Contains("VerifyLock") ) 
            {
                return;
            }

            // If the property holds null, this is null and the else branch passes null to the
            // overload below, which returns at once.
            IEnumerable lil = ds.ExtendedProperties["VerifyLock"] as IEnumerable;
            if( lil != null )
            {
                foreach(LockInfo li in lil)
                {
                    ValidateLock(li);
                }
            }
            else
            {
                LockInfo li = (LockInfo)ds.ExtendedProperties["VerifyLock"];
                ValidateLock(li);
            }
        }
        /// <summary>
        /// Asks the LockManager how the lock stands now, using this store's context. The save is
        /// refused only if the lock is still valid and is held by another LockBy, or if both sides
        /// carry a non-empty LockInstance and they differ. If the current lock is no longer valid,
        /// nothing is thrown.
        /// </summary>
        protected void ValidateLock(ILockInfo li)
        {
            if( li == null )
            {
                return;
            }
            ILockManager lm = new LockManager();
            ILockInfo liverify = lm.IsLocked(li, context);

            // Check if lock was brokendown
            if (liverify.ValidLock)
            {
                // Example: the user read the row while holding the lock, and the lock is now valid
                // for a different LockBy, so SaveException names that holder.
                if (liverify.LockBy != li.LockBy)
                {
                    throw new SaveException(liverify.LockBy, true);
                }

                // Allow to overwrite with a new instance, but don't allow null to by pass.
                if (li.LockInstance != Guid.Empty && liverify.LockInstance != Guid.Empty && liverify.LockInstance != li.LockInstance)
                {
                    throw new SaveException(liverify.LockBy, true);
                }
           }
        }


        /// <summary>
        /// "VerifyRowUnchanged" holds either one table name or a collection of names. A lone string
        /// is excluded from the collection branch because a string is itself IEnumerable: "Orders"
        /// would be walked character by character, and those chars cannot be cast to string.
        /// </summary>
        protected void VerifyRowUnchanged(DataSet ds)
        {
            if (!ds.ExtendedProperties.Contains("VerifyRowUnchanged"))
            {
                return;
            }

            IEnumerable tableNames = ds.ExtendedProperties["VerifyRowUnchanged"] as IEnumerable;
            if (tableNames != null && !(tableNames is string))
            {
                foreach (string tableName in tableNames)
                {
                    VerifyRowUnchanged(ds, tableName);
                }
            }
            else
            {
                string tableName = (string)ds.ExtendedProperties["VerifyRowUnchanged"];
                VerifyRowUnchanged(ds, tableName);
            }
        }

        protected void VerifyRowUnchanged(DataSet ds, string tableName)
        {
            if (!ds.Tables.Contains(tableName))
            {
                return;
            }

            DataTable dt = ds.Tables[tableName];

            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("SELECT LastModifiedDate, LastModifiedByUid FROM [{0}] WHERE ", tableName.Replace("]", "]]"));
            for (int i = 0; i < dt.PrimaryKey.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append(" AND ");
                }

                sb.AppendFormat("[{0}] = @pkvalue{1}", dt.PrimaryKey[i].ColumnName.Replace("]", "]]"), i);
            }

            // Reads through its own SqlConnection built from the stored connection string, not
            // through the store's connection.
            using (SqlConnection conn = new SqlConnection(connectionString))
            using (IDbCommand command = conn.CreateCommand())
            {
                conn.Open();

                command.CommandText = sb.ToString();
                command.Transaction = transaction;

                foreach (DataRow row in dt.Rows)
                {
                    // Only modified rows are checked; added and deleted rows are not compared with
                    // the server.
                    if (row.RowState == DataRowState.Modified)
                    {
                        command.Parameters.Clear();
                        for (int i = 0; i < dt.PrimaryKey.Length; i++)
                        {
                            command.Parameters.Add(implFactory.CreateParameter(dt.PrimaryKey[i], "@pkvalue" + i, row[dt.PrimaryKey[i]]));
                        }

                        if (DbDataStore.traceDataStore.IsTraceInformationEnabled)
                        {
                            DbDataStore.traceDataStore.TraceInformation("VerifyRowUnchanged {0}",
                                DataSetTracing.CommandToString(command, DataSetTracing.CommandFormat.All));
                        }

                        using (IDataReader reader = command.ExecuteReader())
                        {
                            // No server row for this key means nothing on the server can conflict,
                            // so the row passes.
                            if (!reader.Read())
                            {
                                // If no row here we are fine to save
                                if(DbDataStore.traceDataStore.IsTraceInformationEnabled)
                                {
                                    DbDataStore.traceDataStore.TraceInformation("No row was found on the server so row unchanged");
                                }
                                continue;
                            }

                            // If dates are unchanged then we are fine to save
                            if (reader.IsDBNull(0))
                            {
                                // Both dates null counts as unchanged. A null server date against
                                // a date held in memory is a conflict, reported with the server's
                                // LastModifiedByUid, or Guid.Empty if that is null.
                                if (row["LastModifiedDate"] == DBNull.Value || row["LastModifiedDate"] == null)
                                {
                                    if (DbDataStore.traceDataStore.IsTraceInformationEnabled)
                                    {
                                        DbDataStore.traceDataStore.TraceInformation("LastModifiedDate is NULL so row unchanged");
                                    }
                                    continue;
                                }

                                // The row has a date in memory only, so it was changed on the server
                                throw new SaveException(reader.IsDBNull(1) ? Guid.Empty : reader.GetGuid(1), false);
                            }

                            DateTime dbLastModifiedDate = reader.GetDateTime(0);
                            
                            if(DbDataStore.traceDataStore.IsTraceInformationEnabled)
                            {
                                DbDataStore.traceDataStore.TraceInformation("LastModifiedDate on server is {0} and memory is {1}", dbLastModifiedDate, row["LastModifiedDate"]);
                            }
                            // Dates within one second count as equal. Example: server 10:00:00.400
                            // and memory 10:00:01.300 differ by 900 ms and pass; memory
                            // 10:00:01.500 differs by 1100 ms and throws. A null memory date
                            // against a server date always throws.
                            if (row["LastModifiedDate"] == DBNull.Value || Math.Abs(dbLastModifiedDate.Subtract((DateTime)row["LastModifiedDate"]).TotalMilliseconds) > 1000)
                            {
                                Guid dbLastModified = reader.IsDBNull(1) ? Guid.Empty : reader.GetGuid(1);
                                throw new SaveException(dbLastModified, false);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same "VerifyRowUnchanged" property as the check before the save, so dates are
        /// read back only for tables that were checked.
        /// </summary>
        protected void UpdateRowChanges(DataSet ds, SyncRowData srd)
        {
            if (!ds.ExtendedProperties.Contains("VerifyRowUnchanged"))
            {
                return;
            }

            IEnumerable tableNames = ds.ExtendedProperties["VerifyRowUnchanged"] as IEnumerable;
            if (tableNames != null && !(tableNames is string))
            {
                foreach (string tableName in tableNames)
                {
                    UpdateRowChanges(ds, srd, tableName);
                }
            }
            else
            {
                string tableName = (string)ds.ExtendedProperties["VerifyRowUnchanged"];
                UpdateRowChanges(ds, srd, tableName);
            }
        }

        /// <summary>
        /// After the save, each added or modified row's current server LastModifiedDate is recorded
        /// in the SyncRowData under that row's primary key values. A later save can then compare
        /// against the new date instead of the stale one.
        /// </summary>
        protected void UpdateRowChanges(DataSet ds, SyncRowData srd, string tableName)
        {
            if (!ds.Tables.Contains(tableName))
            {
                return;
            }

            DataTable dt = ds.Tables[tableName];

            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("SELECT LastModifiedDate FROM [{0}] WHERE ", tableName.Replace("]", "]]"));
            for (int i = 0; i < dt.PrimaryKey.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append(" AND ");
                }

                sb.AppendFormat("[{0}] = @pkvalue{1}", dt.PrimaryKey[i].ColumnName.Replace("]", "]]"), i);
            }

            // Open Connection
            EnsureOpen();
            // Runs on the store's own connection and transaction, after EnsureOpen has reopened it
            // if needed.
            using (IDbCommand command = connection.CreateCommand())
            {
                command.CommandText = sb.ToString();
                command.Transaction = transaction;

                foreach (DataRow row in dt.Rows)
                {
                    if (row.RowState == DataRowState.Modified || row.RowState == DataRowState.Added)
                    {
                        command.Parameters.Clear();
                        for (int i = 0; i < dt.PrimaryKey.Length; i++)
                        {
                            command.Parameters.Add(implFactory.CreateParameter(dt.PrimaryKey[i], "@pkvalue" + i, row[dt.PrimaryKey[i]]));
                        }

                        // ExecuteScalar gives null if no server row matches and DBNull if the date
                        // is null; either is recorded as it is.
                        object LastModifiedDate = command.ExecuteScalar();
                        srd.AddRowData(tableName, (object[])ObjectHelper.GetPrimaryKeyValue(row), "LastModifiedDate", LastModifiedDate);
                    }
                }

            }
            // Closes the connection here; the finally block in SaveChanges closes it again
            // afterwards.
            Close();
        }

        /// <summary>
        /// Comparison for sorting. A table with no entry in the replication XML sorts after every
        /// table that has one, and two such tables compare by name. Among configured tables, a
        /// non-zero Sequence comes first in ascending order, and a missing Sequence (read as 0)
        /// comes last.
        /// </summary>
        protected int OrderTables(DataTable a, DataTable b)
        {
            string path = string.Format("//tables/table[@name='{0}']", a.TableName);
            XmlElement ela = (XmlElement)ReplicationRuleConfig.XmlDocument.SelectSingleNode(path);
            
            path = string.Format("//tables/table[@name='{0}']", b.TableName);
            XmlElement elb = (XmlElement)ReplicationRuleConfig.XmlDocument.SelectSingleNode(path);

            if (ela == null  && elb == null)
            {
                return string.Compare(a.TableName, b.TableName);
            }

            if (ela == null)
            {
                return 1;
            }

            if (elb == null)
            {
                return -1;
            }

            int aseq = XmlUtil.GetAttributeValue<int>(ela, "Sequence", 0);
            int bseq = XmlUtil.GetAttributeValue<int>(elb, "Sequence", 0);

            // A zero (empty) sequence sorts after every other, so the order stays transitive
            if ((aseq == 0) != (bseq == 0))
            {
                // Example: Sequence 3 against 0 returns -1, so table a goes first; 0 against 3
                // returns 1.
                return aseq == 0 ? 1 : -1;
            }

            // If aseq is less and is not zero 
            if (aseq < bseq && aseq != 0)
            {
                // Past the zero check, both values are non-zero or both are zero. Example: 2
                // against 5 returns -1, 5 against 2 returns 1, and 0 against 0 or 4 against 4
                // returns 0.
                return -1;
            }

            // if aseq is greater and bseq is not 0 (empty)
            if (aseq > bseq && bseq != 0)
            {
                return 1;
            }

            // Custom sorting rules don't cover this rule, use base sorting 
            return 0;
        }

        #endregion  Class Methods

        #region Class Members

        /// <summary>
        /// Shared with the factory through the Context setter and passed to every lock check.
        /// </summary>
        protected DataStoreContext context;
        protected string db;
        protected string dbServer;

        /// <summary>
        /// Taken from ServerRuntimeContext when the store is built and copied on Clone; in this
        /// class it is used only in the trace message.
        /// </summary>
        private Guid userPRMUid;
        protected string clientInformation;

        #endregion Class Members
    }
}
