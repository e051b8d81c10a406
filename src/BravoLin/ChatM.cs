using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using BravoLin.Models;
using BravoLin.Models.WebsocketChatSession;
using RabbitMQ.Client;
using Serilog;

namespace BravoLin
{
	/// <summary>
	/// State shared by the host and the API calls: the settings read from config.json, the signed-in
	/// session, the RabbitMQ connection, the folders and the processes started for the tenants.
	/// </summary>
	public static class ChatM
	{
		public static HostConfig Cfg;
		public static ApiSession ApiSession;
		public static ObsalinTenantUser CurrentUser;

		public static string Rabbit_HostName => Cfg.Rabbit_HostName;
		public static int Rabbit_Port => Cfg.Rabbit_Port;
		public static string Rabbit_UserName => Cfg.Rabbit_UserName;
		public static string Rabbit_Password => Cfg.Rabbit_Password;
		public static IConnection _connection;
		public static IModel _channel;

		public static string Version;
		public static string Name;
		public static string PathBin;
		public static string PathRoot;
		public static string PathSession;
		public static string PathLogs;
		public static string PathConfig;
		public static string PathUpdate;

		public static List<ObsalinHostProcess> HostProcesses = new List<ObsalinHostProcess>();
		public static List<ObsalinHostProcess> HostProcessesSession = new List<ObsalinHostProcess>();

		/// <summary>
		/// Downloads the zip at url to zipPath and extracts it over folder. False on any error.
		/// </summary>
		public static async Task<bool> DownloadZIP(string url, string zipPath, string folder)
		{
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(zipPath));
				using (HttpClient http = new HttpClient())
				using (HttpResponseMessage response = await http.GetAsync(url))
				{
					response.EnsureSuccessStatusCode();
					File.WriteAllBytes(zipPath, await response.Content.ReadAsByteArrayAsync());
				}
				ZipFileHelper.ExtractOverwrite(zipPath, folder);
				Log.Information("Downloaded {0} into {1}", url, folder);
				return true;
			}
			catch (System.Exception ex)
			{
				Log.Error("DownloadZIP {0} Error, {1}", url, ex.Message);
				return false;
			}
		}
	}
}
