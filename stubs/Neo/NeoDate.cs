// Stand-in for the unpublished "Neo" object-relational library: only the members this project calls.
using System;

namespace Neo.Core
{
	/// <summary>
	/// A date as the database stores it; DateTime.MinValue means no value.
	/// </summary>
	[Serializable]
	public class NeoDate
	{
		public NeoDate(DateTime dateTime)
		{
			DateTime = dateTime;
		}

		public DateTime DateTime { get; }

		public bool HasValue => DateTime != DateTime.MinValue;

		public int Year => DateTime.Year;

		public int Month => DateTime.Month;

		public int Day => DateTime.Day;

		public static NeoDate Null => new NeoDate(DateTime.MinValue);
	}
}
