namespace BravoLin.Models.Rabbit
{
	/// <summary>A message on the server queue from the product's other services.</summary>
	public class ReceivedModel
	{
		public bool error { get; set; }
		public string type { get; set; }
		public string from { get; set; }
		public string from_uid { get; set; }
		public string body { get; set; }
		public string body2 { get; set; }
		public string trans_id { get; set; }
		public string order_id { get; set; }
		public string device { get; set; }
		public string device_name { get; set; }
		public string area { get; set; }
		public string area_name { get; set; }
		public string status { get; set; }
		public string note { get; set; }
	}

	/// <summary>What a cashier sends over its socket, and what it is sent to close a bill.</summary>
	public class CashierMessage
	{
		public string command { get; set; }
		public string orderId { get; set; }
		public string paymentType { get; set; }
	}
}
