using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Continua.Shared
{
	public interface IPageableEnumeration<T> : IEnumerable<T>
	{
		List<T> Items { get; }

		int TotalCount { get; }

		int PageSize { get; }

		int PageNo { get; }

		bool IsTotalCountCorrect { get; }

		int HashCode { get; }
	}

	/// <summary>
	/// One page of a list, with the size of the whole list.
	/// </summary>
	[DataContract(Name = "PageableEnumerationOf{0}")]
	public class PageableEnumeration<T> : IPageableEnumeration<T>
	{
		public PageableEnumeration()
		{
			Items = new List<T>();
			IsTotalCountCorrect = true;
		}

		public PageableEnumeration(IEnumerable<T> items, int totalCount, int pageSize, int pageNo)
		{
			Items = items == null ? new List<T>() : items.ToList();
			TotalCount = totalCount;
			PageSize = pageSize;
			PageNo = pageNo;
			IsTotalCountCorrect = true;
		}

		public PageableEnumeration(IEnumerable<T> items, int totalCount, Paging paging)
			: this(items, totalCount, paging.PageSize, paging.Page)
		{
		}

		public static PageableEnumeration<T> Empty
		{
			get { return new PageableEnumeration<T>(); }
		}

		[DataMember]
		public List<T> Items { get; set; }

		[DataMember]
		public int TotalCount { get; set; }

		[DataMember]
		public int PageSize { get; set; }

		[DataMember]
		public int PageNo { get; set; }

		[DataMember]
		public bool IsTotalCountCorrect { get; set; }

		/// <summary>
		/// Set by the server from the page's content, so that a poller can tell whether anything changed.
		/// </summary>
		[DataMember]
		public int HashCode { get; set; }

		public IEnumerator<T> GetEnumerator()
		{
			return Items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
