using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using BravoLin;
using JalteVik.Helper;
using Xunit;

namespace Backend.Tests
{
	public class UpdateTests : IDisposable
	{
		private readonly string root = Path.Combine(Path.GetTempPath(), "update-" + Guid.NewGuid().ToString("N"));

		public UpdateTests()
		{
			ChatM.PathRoot = ChatM.PathBin = root;
			ChatM.PathUpdate = Path.Combine(root, "Update");
			Directory.CreateDirectory(ChatM.PathUpdate);
		}

		public void Dispose() => Directory.Delete(root, true);

		internal static string Zip(string path, string entry, string text)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
			using (StreamWriter writer = new StreamWriter(zip.CreateEntry(entry).Open()))
				writer.Write(text);
			return path;
		}

		/// <summary>Serves one file once on a loopback URL.</summary>
		private static string Serve(string file, out Task served)
		{
			string url = $"http://127.0.0.1:{BackEndFixture.FreePort()}/";
			var listener = new HttpListener();
			listener.Prefixes.Add(url);
			listener.Start();
			served = Task.Run(() =>
			{
				HttpListenerContext context = listener.GetContext();
				byte[] bytes = File.ReadAllBytes(file);
				context.Response.ContentLength64 = bytes.Length;
				context.Response.OutputStream.Write(bytes, 0, bytes.Length);
				context.Response.Close();
				listener.Stop();
			});
			return url + Path.GetFileName(file);
		}

		[Fact]
		public async Task DownloadZIP_ExtractsOverFolder_FalseWhenDownloadFails()
		{
			string folder = Path.Combine(root, "Agent");
			Directory.CreateDirectory(folder);
			File.WriteAllText(Path.Combine(folder, "version"), "1.0");
			string url = Serve(Zip(Path.Combine(root, "served", "Agent.zip"), "version", "2.0"), out Task served);
			Assert.True(await ChatM.DownloadZIP(url, Path.Combine(root, "Agent.zip"), folder));
			Assert.Equal("2.0", File.ReadAllText(Path.Combine(folder, "version")));
			Assert.False(await ChatM.DownloadZIP($"http://127.0.0.1:{BackEndFixture.FreePort()}/none.zip", Path.Combine(root, "none.zip"), folder));
		}

		[Fact]
		public void HostUpdate_DownloadsOrTakesPresentZip_ThenApplies()
		{
			var update = new AutoUpdate();
			string url = Serve(Zip(Path.Combine(root, "served", "ObsalinHostv2.0.zip"), "new.txt", "v2"), out Task served);
			var completed = new ManualResetEventSlim();
			update.PerformDownloadUpdate(url, null, (sender, e) => completed.Set());
			Assert.True(completed.Wait(20000));
			Assert.True(File.Exists(Path.Combine(ChatM.PathUpdate, "ObsalinHostv2.0.zip")));

			completed.Reset();
			update.PerformDownloadUpdate("http://127.0.0.1:1/ObsalinHostv2.0.zip", null, (sender, e) => completed.Set());
			Assert.True(completed.IsSet);

			string applied = null;
			update.ApplyUpdate("2.0", (isError, message) => applied = message);
			Assert.Equal("Extraction complete.", applied);
		}

		[Fact]
		public void NewerHostVersion_ZipPresent_HostStopsAllRunsTheUpdaterAndExits()
		{
			string data = Path.Combine(root, "data.json");
			File.WriteAllText(data, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"))
				.Replace("\"Kd\": \"ObsalinHost\", \"Kt\": \"App\", \"St\": \"Active\", \"VersionName\": \"1.0.0.0\"", "\"Kd\": \"ObsalinHost\", \"Kt\": \"App\", \"St\": \"Active\", \"VersionName\": \"1.0.10.0\""));
			using (var host = new HostFixture("Updating ObsalinHost from v1.0.0.0 to v1.0.10.0", data: data))
			{
				Assert.True(host.host.WaitForExit(30000), host.Log);
				Assert.Contains("ApplyUpdate 1.0.10.0 : Extraction complete.", host.Log);
				// The updater extracted the new settings over the folder and started the host from it again.
				Assert.True(HostFixture.WaitFor(() => host.Count("Login failed, relogin") == 1, 20), host.Log);
				Assert.Single(host.Processes("ObsalinHost.exe"));
				Assert.Equal(0, host.Running("Bin/Obsalin"));
			}
		}
	}
}
