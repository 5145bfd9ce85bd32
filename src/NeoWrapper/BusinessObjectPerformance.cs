/*
 * Records per-workstation totals of call counts and durations for named business objects in a
 * database table, writing them on a background thread. The constructor chooses the SQL library by
 * whether a server name is given, makes sure the database and table exist, and then starts the
 * worker. Log adds a record to the shared queue under a lock and signals the event; the worker
 * wakes, resets the event, opens a connection and drains the queue. Each item is written in its
 * own transaction, by a select-then-write path for the Ce library and a single IF EXISTS batch
 * otherwise. Setting Cancel or calling Dispose sets the flag and wakes the worker.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;
using System.Threading;
using cyviRix.Framework.DB;
using cyviRix.Framework.Exceptions;

namespace cyviRix.Framework.NeoWrapper
{
    public class BusinessObjectPerformance : IDisposable
    {
        protected string serverName;

        protected string databaseName;

        /// <summary>
        /// Chosen once in the constructor; its concrete type also selects the write path in
        /// ProcessQueue and whether table creation adds the extended property.
        /// </summary>
        protected PrmSqlLib sqlLib;

        /// <summary>
        /// Shared by callers of Log and the worker thread; both Log and the dequeue-and-write step
        /// lock on it.
        /// </summary>
        protected Queue<Performance> queue;

        /// <summary>
        /// Starts unsignaled; Log and Dispose set it, and the worker resets it each time it wakes.
        /// </summary>
        protected ManualResetEvent manualResetEvent;

        /// <summary>
        /// The worker tests this only at the top of its loop, after it has drained the queue.
        /// </summary>
        protected bool cancel;

        /// <summary>
        /// Used in every statement here and as the prefix of the key column, giving
        /// BusinessObjectPerformanceUid.
        /// </summary>
        private const string performanceTableName = "BusinessObjectPerformance";

        public BusinessObjectPerformance(string serverName, string databaseName)
        {
            this.serverName = serverName;
            this.databaseName = databaseName;

            // Create the connection
            if (string.IsNullOrEmpty(serverName))
            {
                // A null or empty server name selects the Ce library, built from the database name
                // alone.
                sqlLib = new PrmSqlLibCe(databaseName);
            }
            else
            {
                sqlLib = new PrmSqlLibSe(serverName, databaseName);
            }

            // Create the table
            CreateBusinessObjectPerformance();

            // The table is created before the queue and thread exist, so if creation throws, the
            // constructor fails and no worker is started.
            queue = new Queue<Performance>();
            manualResetEvent = new ManualResetEvent(false);

            // Start the queue processing thread
            Thread thread = new Thread(new ThreadStart(ProcessQueue));
            thread.Priority = ThreadPriority.BelowNormal;
            thread.IsBackground = true;
            // A background thread does not keep the process alive at exit.
            thread.Start();
        }

        protected void ProcessQueue()
        {
            while (!cancel)
            {
                // Wait for something to be pushed onto the queue
                manualResetEvent.WaitOne();

                // Reset comes before draining, so an item logged during the drain is either
                // written in this pass or sets the event again and causes another pass.
                manualResetEvent.Reset();

                // A fresh connection is opened per batch and closed once the queue is empty. A failed
                // batch is logged and loses only the item being written; the thread goes on.
                try
                {
                    using (DbConnection connection = sqlLib.CreateConnection())
                    {
                        connection.Open();

                        // Each write runs while holding the queue lock, so Log calls block until
                        // the current row has been written.
                        while (queue.Count > 0)
                        {
                            lock (queue)
                            {
                                Performance performance = queue.Dequeue();

                                if (sqlLib is PrmSqlLibCe)
                                {
                                    WriteLogCe(connection, performance.BusinessObject, performance.Duration, performance.IsCache);
                                }
                                else
                                {
                                    WriteLog(connection, performance.BusinessObject, performance.Duration, performance.IsCache);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // After a failure, items still queued stay there until the next Log or Dispose
                    // signals the event.
                    cyviRix.Framework.Util.Logging.LogException("BusinessObjectPerformance", e);
                }

            }
        }

        /// <summary>
        /// Looks for a row with the same name, machine name and cache flag, then adds to it or
        /// inserts one, all in one transaction. Example: logging "Order" with 120 inserts Count 1,
        /// Duration 120; logging it again with 80 gives Count 2, Duration 200.
        /// </summary>
        protected void WriteLogCe(DbConnection connection, string businessObject, long duration, bool isCache)
        {
            using (DbTransaction transaction = connection.BeginTransaction())
            {
                bool exists = false;

                using (DbCommand command = sqlLib.CreateCommand())
                {
                    command.Connection = connection;
                    command.Transaction = transaction;
                    command.CommandText = string.Format("SELECT * FROM {0} WHERE Name=@name AND Workstation=@workstation AND IsCache=@iscache", 
                        performanceTableName);
                    command.Parameters.Add(sqlLib.CreateParameter("name", businessObject));
                    command.Parameters.Add(sqlLib.CreateParameter("workstation", Environment.MachineName));
                    command.Parameters.Add(sqlLib.CreateParameter("iscache", isCache));

                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        // True when at least one matching row exists; the row's contents are not
                        // read.
                        exists = reader.Read();
                    }

                }

                StringBuilder sb = new StringBuilder();

                if (exists)
                {
                    // Adds to every row that matches the three keys, not just the first.
                    sb.AppendFormat("UPDATE {0} SET [Count] = [Count] + 1, [Duration] = [Duration] + @duration WHERE Name=@name AND Workstation=@workstation AND IsCache=@iscache", performanceTableName).AppendLine();
                }
                else
                {
                    sb.AppendFormat("INSERT [{0}] (IsCache, Workstation, Name, Duration, Count)", performanceTableName).AppendLine();
                    sb.AppendLine("VALUES(@iscache, @workstation, @name, @duration, 1)");
                }

                using (DbCommand command = sqlLib.CreateCommand())
                {
                    command.Connection = connection;
                    command.Transaction = transaction;
                    command.CommandText = sb.ToString();
                    // The second command needs its own parameters; the duration parameter is only
                    // used by this statement.
                    command.Parameters.Add(sqlLib.CreateParameter("name", businessObject));
                    command.Parameters.Add(sqlLib.CreateParameter("workstation", Environment.MachineName));
                    command.Parameters.Add(sqlLib.CreateParameter("iscache", isCache));
                    command.Parameters.Add(sqlLib.CreateParameter("duration", duration));
                    command.ExecuteNonQuery();
                }

                // Commit makes the check and the write a single unit on this connection.
                transaction.Commit();
            }
        }

        /// <summary>
        /// Does the same check and update or insert as WriteLogCe, but as one T-SQL batch sent in a
        /// single command.
        /// </summary>
        protected void WriteLog(DbConnection connection, string businessObject, long duration, bool isCache)
        {
            using (DbTransaction transaction = connection.BeginTransaction())
            {
                StringBuilder sb = new StringBuilder();

                // Check and see if the record already exists
                sb.AppendFormat("IF EXISTS(SELECT * FROM {0} WHERE Name=@name AND Workstation=@workstation AND IsCache=@iscache)", performanceTableName).AppendLine();
                sb.AppendLine("BEGIN");
                sb.AppendFormat("\tUPDATE {0} SET [Count] = [Count] + 1, [Duration] = [Duration] + @duration WHERE Name=@name AND Workstation=@workstation AND IsCache=@iscache", performanceTableName).AppendLine();
                sb.AppendLine("END");
                sb.AppendLine("ELSE");
                sb.AppendLine("BEGIN");
                sb.AppendFormat("\tINSERT [{0}] (IsCache, Workstation, Name, Duration,Count)", performanceTableName).AppendLine();
                sb.AppendLine("\tVALUES(@iscache, @workstation, @name, @duration, 1)");
                sb.AppendLine("END");

                using (DbCommand command = sqlLib.CreateCommand())
                {
                    command.Connection = connection;
                    command.Transaction = transaction;
                    command.CommandText = sb.ToString();
                    command.Parameters.Add(sqlLib.CreateParameter("name", businessObject));
                    command.Parameters.Add(sqlLib.CreateParameter("iscache", isCache));
                    command.Parameters.Add(sqlLib.CreateParameter("workstation", Environment.MachineName));
                    command.Parameters.Add(sqlLib.CreateParameter("duration", duration));
                    // Parameters are bound by name, so their order here differs from WriteLogCe
                    // without effect.
                    command.ExecuteNonQuery();
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// Makes sure the database exists, then creates the table only if INFORMATION_SCHEMA lists
        /// no table with this name.
        /// </summary>
        protected void CreateBusinessObjectPerformance()
        {
            // Make sure the database is created
            sqlLib.CreateDatabase();

            using (DbConnection connection = sqlLib.CreateConnection())
            {
                connection.Open();

                using (DbCommand command = sqlLib.CreateCommand())
                {
                    command.Connection = connection;
                    command.CommandText = "SELECT * FROM INFORMATION_SCHEMA.Tables WHERE TABLE_NAME=@name";
                    command.Parameters.Add(sqlLib.CreateParameter("name", performanceTableName));

                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        // If the table already exists...
                        if (reader.Read())
                        {
                            // An existing table is kept as it is; its columns are not compared
                            // with the definition below.
                            return;
                        }
                    }
                }

                // Create the table
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("\tCREATE TABLE [{0}](", performanceTableName).AppendLine();
                sb.AppendFormat("\t\t{0}Uid UNIQUEIDENTIFIER DEFAULT(NEWID()),", performanceTableName).AppendLine();
                sb.AppendLine("\t\tIsCache BIT NOT NULL,");
                sb.AppendLine("\t\tWorkstation NVARCHAR(255),");
                sb.AppendLine("\t\tName NVARCHAR(255),");
                // Both totals default to 0, though every insert here supplies them explicitly.
                sb.AppendLine("\t\tDuration BIGINT DEFAULT(0),");
                sb.AppendLine("\t\tCount INT DEFAULT(0)");
                sb.AppendLine(")");
                sb.AppendLine();

                // Only the Se library gets the extended-property statement, appended to the same
                // batch as CREATE TABLE.
                if (sqlLib is PrmSqlLibSe)
                {
                    sb.AppendFormat("\tEXEC sys.sp_addextendedproperty @name=N'Replication.NeverReplicate', @value=N'true' , @level0type=N'SCHEMA',@level0name=N'dbo', @level1type=N'TABLE',@level1name=N'{0}'", performanceTableName).AppendLine();
                }

                sb.AppendLine();

                // Create the command
                using (DbCommand command = sqlLib.CreateCommand())
                {
                    command.Connection = connection;
                    command.CommandText = sb.ToString();
                    command.ExecuteNonQuery();
                }
            }
        }

        #region Public Functions

        /// <summary>
        /// Flag used to cancel queue processing thread
        /// </summary>
        public bool Cancel
        {
            get 
            { 
                return cancel; 
            }
            set 
            { 
                cancel = value; 
            }
        }

        /// <summary>
        /// Log a performance value
        /// </summary>
        /// <param name="businessObject"></param>
        /// <param name="duration"></param>
        public void Log(string businessObject, long duration, bool isCache)
        {
            // Only the name is checked; any duration, including negative or zero, is queued as
            // given.
            if (string.IsNullOrEmpty(businessObject))
            {
                throw new DeveloperException("The businessObject should never be empty");
            }

            // Same lock object the worker holds while dequeuing and writing.
            lock (queue)
            {
                Performance performance = new Performance(businessObject, duration, isCache);
                queue.Enqueue(performance);
            }

            // Signal the event
            manualResetEvent.Set();
        }

        #endregion

        public void Dispose()
        {
            cancel = true;
            // The worker wakes and drains the queue one more time before it sees the flag and
            // leaves its loop.
            manualResetEvent.Set();
        }

        /// <summary>
        /// Holds the values from one Log call; they are set in the constructor and exposed
        /// read-only.
        /// </summary>
        protected class Performance
        {
            protected string businessObject;
            protected long duration;
            protected bool isCache;

            public Performance(string businessObject, long duration, bool isCache)
            {
                this.businessObject = businessObject;
                this.duration = duration;
                this.isCache = isCache;
            }

            public string BusinessObject
            {
                get { return businessObject; }
            }

            public long Duration
            {
                get { return duration; }
            }

            public bool IsCache
            {
                get { return isCache; }
            }
        }
    }
}
