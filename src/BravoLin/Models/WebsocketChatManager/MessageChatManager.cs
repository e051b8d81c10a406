namespace BravoLin.Models.WebsocketChatManager
{
	/// <summary>A message between the host and a chat manager (sent as Base64 of its JSON).</summary>
	public class MessageChatManager
	{
		public long tenantId { get; set; }
		public string cmd { get; set; }
		public string data { get; set; }
	}
}
