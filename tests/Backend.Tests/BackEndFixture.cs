using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BravoLin;
using BravoLin.Models;
using Xunit;

namespace Backend.Tests
{
	/// <summary>Starts the back end's replacement on a free loopback port for the tests.</summary>
	public class BackEndFixture : IDisposable
	{
		public readonly string Url;
		private readonly Process backEnd;

		public BackEndFixture() : this($"http://127.0.0.1:{FreePort()}/") { }

		internal BackEndFixture(string url, string data = "data.json")
		{
			Url = url;
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			backEnd = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(dir, "BackEnd.exe")}\" {Url} \"{Path.Combine(dir, data)}\"")
			{ UseShellExecute = false, RedirectStandardOutput = true });
			backEnd.StandardOutput.ReadLine();
			new Thread(() => backEnd.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
		}

		public static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public void SignOut(string baseUrl = null)
		{
			ChatM.Cfg = new HostConfig { Id = 7, Key = "host-key-7", Username = "host-admin", Password = "host-secret", BaseUrl = baseUrl ?? Url };
			ChatM.ApiSession = new ApiSession();
			ChatM.CurrentUser = null;
		}

		public void Dispose() => backEnd.Kill();
	}

	[CollectionDefinition("BackEnd")]
	public class BackEndCollection : ICollectionFixture<BackEndFixture> { }
}
