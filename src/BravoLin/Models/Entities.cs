using System;

namespace BravoLin.Models
{
	public class ObsalinLogin
	{
		public ObsalinTenantUser Entity { get; set; }
	}

	public class Channel
	{
		public long Id { get; set; }
		public string Kd { get; set; }
		public string Kt { get; set; }
		public string St { get; set; }
		public string VersionName { get; set; }
	}

	public class ObsalinHost
	{
		public int Id { get; set; }
		public string Key { get; set; }
		public int? Status { get; set; }
		public string Version { get; set; }
		public int TenantCount { get; set; }
		public int ChatManagerCount { get; set; }
		public int ChatSessionCount { get; set; }
	}

	public class ObsalinTenantUser
	{
		public long? TenantId { get; set; }
		public long? UserId { get; set; }
		public string Username { get; set; }
		public string PasswordHash { get; set; }
		public string TnNm { get; set; }
		public int? Level { get; set; }
		public string LevelNm { get; set; }
		public DateTime? ExpireDate { get; set; }
		public DateTime? Date { get; set; }
	}

	public class TenantDetail
	{
		public long TenantId { get; set; }
		public string TnNm { get; set; }
	}

	public class Account
	{
	}

	/// <summary>A process the host started for a tenant.</summary>
	public class ObsalinHostProcess
	{
		public long TenantId { get; set; }
		public string TennantName { get; set; }
		public int ProcessId { get; set; }
	}

	/// <summary>What a ChatManager process is started with (Base64 of its JSON).</summary>
	public class ChatManagerConfigs
	{
		public string UserName { get; set; }
		public string Password { get; set; }
		public string BaseUrl { get; set; }
		public int Agent_Port { get; set; }
		public string ObsalinWaUrl { get; set; }
		public string Rabbit_Domain { get; set; }
		public string Rabbit_HostName { get; set; }
	}

	/// <summary>What a ChatSession process is started with (Base64 of its JSON).</summary>
	public class ChatSessionConfig
	{
		public string Username { get; set; }
		public string Password { get; set; }
		public string BaseUrl { get; set; }
		public string Rabbit_HostName { get; set; }
	}

	/// <summary>A command on the host queue: Source names the kind of Data.</summary>
	public class RabbitMsg<T>
	{
		public string Source { get; set; }
		public string Cmd { get; set; }
		public T Data { get; set; }
	}
}
