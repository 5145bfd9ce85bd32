// Stand-in for the unpublished "Neo" object-relational library: only the members this project calls.
using System;
using System.Collections.Generic;

namespace Neo.Core
{
	/// <summary>
	/// An SQL text with its named parameters, run by an ObjectContext.
	/// </summary>
	public class DbObjectContextCommand
	{
		public DbObjectContextCommand(string sql)
		{
			Sql = sql;
		}

		public string Sql { get; }

		public List<KeyValuePair<string, object>> Parameters { get; } = new List<KeyValuePair<string, object>>();

		public void AddParameter(string name, object value)
		{
			Parameters.Add(new KeyValuePair<string, object>(name, value ?? DBNull.Value));
		}
	}
}
