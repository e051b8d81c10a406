namespace BravoLin.Models.WebsocketChatSession
{
	/// <summary>A message between the host and a chat session (sent as Base64 of its JSON).</summary>
	public class MessageChatSession
	{
		public long tenantId { get; set; }
		public string cmd { get; set; }
		public string data { get; set; }
	}
}
