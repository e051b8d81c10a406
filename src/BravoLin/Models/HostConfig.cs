namespace BravoLin.Models
{
	/// <summary>The host's settings, read from config.json. The password is stored plain.</summary>
	public class HostConfig
	{
		public int Id { get; set; }
		public string Key { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }
		public string BaseUrl { get; set; }
		public string Rabbit_HostName { get; set; }
		public int Rabbit_Port { get; set; }
		public string Rabbit_UserName { get; set; }
		public string Rabbit_Password { get; set; }
		public string Rabbit_Domain { get; set; }
		public string Whatsapp_Domain { get; set; }
		public string ChatManagerPath { get; set; }
		public string ChatSessionPath { get; set; }
		public bool LoadChatSession { get; set; }
		public int Cashier_Port { get; set; }
	}
}
