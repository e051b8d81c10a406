// Stand-in for the Serenity.Services request and reply types (the package is not served here).
// Only the members that BravoLin.Api reads or sets; the shapes follow Serenity's JSON.
using System.Collections.Generic;

namespace Serenity.Services
{
	public class ServiceError
	{
		public string Code { get; set; }
		public string Message { get; set; }
	}

	public class ServiceResponse
	{
		public ServiceError Error { get; set; }
	}

	public class ListResponse<T> : ServiceResponse
	{
		public List<T> Entities { get; set; }
	}

	public class RetrieveResponse<T> : ServiceResponse
	{
		public T Entity { get; set; }
	}

	public class SaveResponse : ServiceResponse
	{
		public object EntityId { get; set; }
	}

	public class ListRequest
	{
		public int Skip { get; set; }
		public int Take { get; set; }
		public bool ExcludeTotalCount { get; set; }
		public Dictionary<string, object> EqualityFilter { get; set; }
	}

	public class SaveRequest<T>
	{
		public object EntityId { get; set; }
		public T Entity { get; set; }
	}

	public class RetrieveRequest
	{
		public object EntityId { get; set; }
	}
}
