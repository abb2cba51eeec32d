using System.Runtime.Serialization;

namespace Continua.Shared
{
	/// <summary>
	/// Which page of a list a service call returns, and how the list is sorted and filtered.
	/// </summary>
	[DataContract]
	public class Paging
	{
		public const int DefaultPageSize = 20;

		public Paging()
			: this(1, DefaultPageSize)
		{
		}

		public Paging(int page = 1, int pageSize = DefaultPageSize, string sort = null, string filter = null, bool showPinned = false)
		{
			Page = page;
			PageSize = pageSize;
			Sort = sort;
			Filter = filter;
			ShowPinned = showPinned;
		}

		/// <summary>
		/// The first page. A new instance each time, as callers change it.
		/// </summary>
		public static Paging Default
		{
			get { return new Paging(); }
		}

		/// <summary>
		/// Every item on one page (a page size of -1 means no paging).
		/// </summary>
		public static Paging None
		{
			get { return new Paging(1, -1); }
		}

		[DataMember]
		public int Page { get; set; }

		[DataMember]
		public int PageSize { get; set; }

		[DataMember]
		public string Sort { get; set; }

		[DataMember]
		public string Filter { get; set; }

		[DataMember]
		public bool ShowDisabledConfigs { get; set; }

		[DataMember]
		public bool ShowPinned { get; set; }

		public bool IsPaged
		{
			get { return PageSize > 0; }
		}

		public int SkipCount
		{
			get { return IsPaged ? (Page - 1) * PageSize : 0; }
		}
	}
}
