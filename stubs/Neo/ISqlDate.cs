// Stand-in for the unpublished "Neo" object-relational library: only the members this project calls.
namespace Neo.Framework
{
	/// <summary>
	/// Marks a type that is stored as an SQL date.
	/// </summary>
	public interface ISqlDate
	{
	}
}
