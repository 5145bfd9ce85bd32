// Stand-in for the unpublished "Neo" object-relational library: only the members this project calls.
using System;
using System.Data;

namespace Neo.Core
{
	/// <summary>
	/// A unit of work on one database: the rows it loads are kept in its DataSet.
	/// </summary>
	public class ObjectContext : IObjectStore, IDisposable
	{
		public ObjectContext(string server, string database)
		{
			DbDataStore = new DbDataStore(server, database);
		}

		public DbDataStore DbDataStore { get; }

		public DataSet DataSet { get; private set; } = new DataSet();

		/// <summary>
		/// Runs the stored procedure with its "@name", value pairs and loads its result sets.
		/// </summary>
		public void GetObjects(string procedure, params object[] nameValuePairs)
		{
			DataSet = DbDataStore.FetchDataSet(procedure, nameValuePairs);
		}

		public object ExecuteScalar(DbObjectContextCommand command)
		{
			return DbDataStore.ExecuteScalar(command);
		}

		public int ExecuteNonQuery(DbObjectContextCommand command)
		{
			return DbDataStore.ExecuteNonQuery(command);
		}

		public void Dispose()
		{
			DataSet.Dispose();
		}
	}
}
