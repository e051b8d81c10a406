namespace BravoLin.Models
{
	/// <summary>The result of an API call: the reply text, its data, or the error.</summary>
	public class RsApi<T>
	{
		public string Output { get; set; }
		public bool IsError { get; set; }
		public string ErrMsg { get; set; }
		public int ErrCode { get; set; }
		public T Data { get; set; }
		public object EntityId { get; set; }
	}
}
