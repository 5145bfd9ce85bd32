// Stand-in for the unpublished "Neo" object-relational library: only the members this project calls.
// It works over Npgsql on PostgreSQL, the replacement for SQL Server here.
using System;
using System.Configuration;
using System.Data;
using System.Linq;
using Npgsql;

namespace Neo.Core
{
	/// <summary>
	/// Runs commands and stored procedures on one database. A stored procedure is a PostgreSQL
	/// function returning SETOF refcursor; each cursor becomes one DataTable, in order. The role and
	/// password come from the settings DatabaseUser and DatabasePassword.
	/// </summary>
	public class DbDataStore
	{
		private readonly string _connectionString;

		public DbDataStore(string server, string database)
		{
			_connectionString = new NpgsqlConnectionStringBuilder
			{
				Host = server,
				Database = database,
				Username = ConfigurationManager.AppSettings["DatabaseUser"],
				Password = ConfigurationManager.AppSettings["DatabasePassword"],
				Enlist = false // each command commits on its own; Mono would enlist it in an ambient transaction
			}.ConnectionString;
		}

		public DataSet FetchDataSet(string procedure, object[] nameValuePairs)
		{
			var names = Enumerable.Range(0, nameValuePairs.Length / 2).Select(i => (string)nameValuePairs[2 * i]);
			var call = new DbObjectContextCommand("SELECT * FROM " + procedure + "(" + string.Join(", ", names) + ")");
			for (int i = 0; i + 1 < nameValuePairs.Length; i += 2)
				call.AddParameter((string)nameValuePairs[i], nameValuePairs[i + 1]);

			var dataSet = new DataSet();
			using (var connection = Open())
			using (var transaction = connection.BeginTransaction())
			{
				var cursors = new System.Collections.Generic.List<string>();
				using (var reader = Command(connection, call).ExecuteReader())
					while (reader.Read())
						cursors.Add(reader.GetString(0));
				foreach (string cursor in cursors)
				{
					var table = dataSet.Tables.Add();
					using (var reader = Command(connection, new DbObjectContextCommand("FETCH ALL FROM \"" + cursor.Replace("\"", "\"\"") + "\"")).ExecuteReader())
						table.Load(reader);
				}
				transaction.Commit();
			}
			return dataSet;
		}

		public object ExecuteScalar(DbObjectContextCommand command)
		{
			using (var connection = Open())
				return Command(connection, command).ExecuteScalar();
		}

		public int ExecuteNonQuery(DbObjectContextCommand command)
		{
			using (var connection = Open())
				return Command(connection, command).ExecuteNonQuery();
		}

		private NpgsqlConnection Open()
		{
			var connection = new NpgsqlConnection(_connectionString);
			connection.Open();
			return connection;
		}

		private static NpgsqlCommand Command(NpgsqlConnection connection, DbObjectContextCommand command)
		{
			var npgsqlCommand = new NpgsqlCommand(command.Sql, connection);
			foreach (var parameter in command.Parameters)
				npgsqlCommand.Parameters.AddWithValue(parameter.Key, parameter.Value);
			return npgsqlCommand;
		}
	}
}
