// Stand-in for the unpublished "Neo" object-relational library: only the members this project calls.
using System.Data;

namespace Neo.Core
{
	/// <summary>
	/// A store whose loaded rows are held in a DataSet.
	/// </summary>
	public interface IObjectStore
	{
		DataSet DataSet { get; }
	}
}
