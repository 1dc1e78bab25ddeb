/*
 * Generic page of result rows plus paging counters, used as a response Tag.
 */
using System.Collections.Generic;


namespace pu_mock
{
	public class DataResults<TType>
	{
		public IList<TType> Rows { get; set; }
		public long TotalPages { get; set; }
		public int CurrentPage { get; set; }
		public long TotalRecords { get; set; }
	}
}
