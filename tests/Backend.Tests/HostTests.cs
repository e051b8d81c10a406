using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using BravoLin;
using BravoLin.Models;
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Xunit;

namespace Backend.Tests
{
	/// <summary>
	/// Starts ObsalinHost.exe as a user would (laid out in its own folder with its config.json pointed
	/// at the back end's replacement and the loopback broker, the stand-in programs beside it, from an
	/// unrelated working folder, as a shortcut or a system start may) and watches it through the
	/// stats it sends, its log, the broker and its WebSocket servers.
	/// </summary>
	public class HostFixture : IDisposable
	{
		public BackEndFixture BackEnd;
		public readonly string BaseUrl;
		public readonly string Root = Path.Combine(Path.GetTempPath(), "obsalin-" + Guid.NewGuid().ToString("N"));
		public readonly string Domain = "test" + Guid.NewGuid().ToString("N").Substring(0, 8);
		public readonly List<string> Output = new List<string>();
		public readonly int CashierPort = BackEndFixture.FreePort();
		public readonly Process host;

		public HostFixture() : this("RabbitMQ Connected") { }

		internal HostFixture(string startedWhen, bool backEndDown = false, string data = "data.json")
		{
			BaseUrl = $"http://127.0.0.1:{BackEndFixture.FreePort()}/";
			if (!backEndDown)
				BackEnd = new BackEndFixture(BaseUrl, data);
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			foreach (string folder in new[] { "ChatManager/Bin", "ChatSession/Bin", "ChatSession/Update", "Update" })
				Directory.CreateDirectory(Path.Combine(Root, folder));
			// The updaters, and the update of the chat sessions taken as downloaded.
			foreach (string folder in new[] { "ChatSession/Update", "Update" })
			{
				foreach (string file in new[] { "ObsalinUpdater.exe", "BravoLin.dll", "Serenity.dll" })
					File.Copy(Path.Combine(dir, file), Path.Combine(Root, folder, file));
			}
			UpdateTests.Zip(Path.Combine(Root, "ChatSession/Update/ObsalinChatSessionv1.0.10.0.zip"), "updated.txt", "1.0.10.0");
			foreach (string file in Directory.GetFiles(dir))
				File.Copy(file, Path.Combine(Root, Path.GetFileName(file)));
			File.Copy(Path.Combine(dir, "ObsalinChatManager.exe"), Path.Combine(Root, "ChatManager/Bin/ObsalinChatManager.exe"));
			File.Copy(Path.Combine(dir, "ObsalinChatManager.exe"), Path.Combine(Root, "ChatSession/Bin/ObsalinChatSession.exe"));
			var config = new HostConfig
			{
				Id = 7, Key = "host-key-7", Username = "host-admin", Password = "host-secret", BaseUrl = BaseUrl,
				Rabbit_HostName = "127.0.0.1", Rabbit_Port = 5672, Rabbit_UserName = "guest", Rabbit_Password = "guest",
				Rabbit_Domain = Domain, ChatManagerPath = Path.Combine(Root, "ChatManager/Bin/ObsalinChatManager.exe"),
				ChatSessionPath = Path.Combine(Root, "ChatSession/Bin/ObsalinChatSession.exe"), LoadChatSession = true,
				Cashier_Port = CashierPort
			};
			File.WriteAllText(Path.Combine(Root, "config.json"), JsonConvert.SerializeObject(config));
			// The host's update taken as downloaded: its settings name no back end, so the host it starts again waits to sign in.
			config.BaseUrl = "http://127.0.0.1:1/";
			UpdateTests.Zip(Path.Combine(Root, "Update/ObsalinHostv1.0.10.0.zip"), "config.json", JsonConvert.SerializeObject(config));
			host = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(Root, "ObsalinHost.exe")}\"")
			{ UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = dir, EnvironmentVariables = { ["OBSALIN_TEST"] = Root } });
			host.OutputDataReceived += (sender, e) => { lock (Output) Output.Add(e.Data); };
			host.BeginOutputReadLine();
			Assert.True(WaitFor(() => Log.Contains(startedWhen), 60), Log);
		}

		public string Log => !Directory.Exists(Path.Combine(Root, "Logs")) ? "" : string.Concat(Directory.GetFiles(Path.Combine(Root, "Logs")).Select(File.ReadAllText));

		public ObsalinHost Stats()
		{
			BackEnd.SignOut();
			new Api().AutoLogin().Wait();
			return new Api().GetDetail(7, "host-key-7").Result.Data;
		}

		/// <summary>
		/// Publishes to the host queue, or with a routing key through an exchange bound to the server
		/// queue, as the product's other services would.
		/// </summary>
		public void Publish(string json, string routingKey = null)
		{
			using (IConnection connection = new ConnectionFactory { HostName = "127.0.0.1" }.CreateConnection())
			using (IModel channel = connection.CreateModel())
			{
				if (routingKey == null)
				{
					channel.BasicPublish("", $"host-host-key-7-{Domain}", null, Encoding.UTF8.GetBytes(json));
					return;
				}
				channel.ExchangeDeclare("obsalin-test", "direct");
				channel.QueueBind($"server-host-key-7-{Domain}", "obsalin-test", routingKey);
				channel.BasicPublish("obsalin-test", routingKey, null, Encoding.UTF8.GetBytes(json));
			}
		}

		/// <summary>The ids of this host's processes and of those it started (a restarted host included) whose command line names <paramref name="name"/>.</summary>
		public List<string> Processes(string name) => Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(pid =>
		{
			// An exited process not yet reaped has an empty command line, and reading its environment fails.
			try { return File.ReadAllText($"/proc/{pid}/cmdline") is string line && line != "" && line.Contains(name) && File.ReadAllText($"/proc/{pid}/environ").Contains("OBSALIN_TEST=" + Root); }
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return false; }
		}).ToList();

		public int Running(string name) => Processes(name).Count;

		public int Count(string line) => Log.Split('\n').Count(x => x.Contains(line));

		public static bool WaitFor(Func<bool> condition, int seconds)
		{
			for (int i = 0; i < seconds * 4; i++, Thread.Sleep(250))
				if (condition()) return true;
			return condition();
		}

		public void Dispose()
		{
			string running = string.Join(" ", Processes(""));
			if (running != "")
				Process.Start("kill", "-9 " + running).WaitForExit();
			BackEnd?.Dispose();
		}
	}

	public class HostTests : IClassFixture<HostFixture>
	{
		private readonly HostFixture host;

		public HostTests(HostFixture host) => this.host = host;

		private void SendTenant(string cmd, long tenantId, DateTime expire, DateTime? date = null)
		{
			host.Publish(JsonConvert.SerializeObject(new RabbitMsg<ObsalinTenantUser>
			{
				Source = "tenant", Cmd = cmd,
				Data = new ObsalinTenantUser { TenantId = tenantId, UserId = tenantId - 90, Username = "u" + tenantId, TnNm = "T" + tenantId, ExpireDate = expire, Date = date }
			}));
		}

		[Fact]
		public void StartUp_SignsIn_FillsTenants_StartsProcessesOfUnexpiredTenants()
		{
			Assert.Contains("Tenant Warung Citra is Expired", host.Log);
			Assert.True(HostFixture.WaitFor(() => host.Stats().TenantCount == 3, 20));
			Assert.True(host.Running("ChatManager/Bin") >= 2);
			Assert.Contains("Running ChatSession tenant 102", host.Log);
		}

		[Fact]
		public void TenantCommands_FromHostQueue_StartAndStopProcesses()
		{
			host.Publish("not a command");
			SendTenant("add", 150, DateTime.UtcNow.AddDays(30));
			Assert.True(HostFixture.WaitFor(() => host.Log.Contains("Running ChatSession tenant 150"), 20), host.Log);
			SendTenant("remove", 150, DateTime.UtcNow.AddDays(30), DateTime.UtcNow.AddMinutes(1));
			Assert.True(HostFixture.WaitFor(() => host.Log.Contains("Stopping T150"), 20), host.Log);
			SendTenant("add", 151, DateTime.UtcNow.AddDays(-1));
			Assert.True(HostFixture.WaitFor(() => host.Log.Contains("Tenant T151 is Expired"), 20), host.Log);
			SendTenant("add", 152, DateTime.UtcNow.AddDays(30), DateTime.UtcNow.AddDays(-1));
			SendTenant("restart", 153, DateTime.UtcNow.AddDays(30));
			Assert.True(HostFixture.WaitFor(() => host.Log.Contains("Running tenant 153"), 20), host.Log);
			Assert.DoesNotContain("tenant 152", host.Log);
		}

		[Fact]
		public void ChatManagerSockets_ClosedOneRemoved_OpenOneGetsOrdersOfCashierCompanyAndAmsKeys()
		{
			string port = host.Output.ToList().First(x => x != null && x.StartsWith("Host port: ")).Split(' ')[2];
			var received = new List<string>();
			var sockets = new[] { 101, 102 }.Select(id =>
			{
				var socket = new WebSocketSharp.WebSocket($"ws://127.0.0.1:{port}/");
				socket.Connect();
				socket.Send(Convert.ToBase64String(Encoding.UTF8.GetBytes($"{{\"tenantId\":{id},\"cmd\":\"hello\",\"data\":\"\"}}")));
				Assert.True(HostFixture.WaitFor(() => host.Log.Contains($"ChatManager {id} : hello"), 10));
				return socket;
			}).ToList();
			// A socket left in the list after it closed would make the sends to it fail, and those after it be skipped.
			sockets[0].Close();
			sockets[1].OnMessage += (sender, e) => { lock (received) received.Add(e.Data); };
			host.Publish("{\"type\":\"payment\",\"order_id\":\"ORD-9\",\"from_uid\":\"u1\",\"status\":\"OK\"}", "cashier");
			host.Publish("{\"type\":\"order_detail\",\"order_id\":\"ORD-12\",\"from_uid\":\"u2\"}", "cashier");
			host.Publish("{\"type\":\"customer_coupon\",\"order_id\":\"ORD-10\",\"member_name\":\"Dewi\"}", "company");
			host.Publish("{\"type\":\"order_return\",\"order_id\":\"ORD-11\"}", "ams");
			Assert.True(HostFixture.WaitFor(() => received.Count >= 4, 10), host.Log);
			sockets[1].Close();
			var messages = received.Select(x => JsonConvert.DeserializeObject<Dictionary<string, object>>(Encoding.UTF8.GetString(Convert.FromBase64String(x)))).ToList();
			Assert.All(messages, x => Assert.Equal("orderMessage", x["cmd"]));
			string data = string.Join("\n", messages.Select(x => (string)x["data"]));
			Assert.Contains("ORD-9", data);
			Assert.Contains("Order detail", data);
			Assert.Contains("Member : Dewi.", data);
			Assert.Contains("Hapus transaksi AMS", data);
		}

		[Fact]
		public void ClosedOrder_GoesToTheCashierSocketThatSentIt()
		{
			var received = new List<string>();
			using (var socket = new WebSocketSharp.WebSocket($"ws://127.0.0.1:{host.CashierPort}/"))
			{
				socket.SetCookie(new WebSocketSharp.Net.Cookie("token", "till-1"));
				socket.OnMessage += (sender, e) => { lock (received) received.Add(e.Data); };
				socket.Connect();
				socket.Send("{\"command\":\"open_bill\",\"orderId\":\"ORD-7\"}");
				Assert.True(HostFixture.WaitFor(() => host.Log.Contains("Cashier till-1"), 10));
				host.Publish("{\"type\":\"payment\",\"order_id\":\"ORD-7\",\"device_name\":\"QRIS\",\"status\":\"OK\"}", "cashier");
				Assert.True(HostFixture.WaitFor(() => received.Count > 0, 10), host.Log);
			}
			Assert.Equal("{\"command\":\"close_bill\",\"orderId\":\"ORD-7\",\"paymentType\":\"QRIS\"}", received[0]);
		}

		/// <summary>Connects the sessions of tenants 101 (the parent, whose messages go to <paramref name="parent"/>) and 102.</summary>
		private static List<WebSocketSharp.WebSocket> Connect(string port, List<string> parent)
		{
			var sockets = new[] { 101, 102 }.Select(id =>
			{
				var socket = new WebSocketSharp.WebSocket($"ws://127.0.0.1:{port}/");
				socket.SetCookie(new WebSocketSharp.Net.Cookie("tenantId", id.ToString()));
				return socket;
			}).ToList();
			sockets[0].OnMessage += (sender, e) => { lock (parent) parent.Add(e.Data); };
			sockets.ForEach(x => x.Connect());
			return sockets;
		}

		[Fact]
		public void ChatSessions_AllConnected_ParentUpdatesAndSessionsStartAgain_NotAgainOnceCurrent()
		{
			List<string> output = host.Output.ToList();
			string port = output[output.FindIndex(x => x != null && x.StartsWith("Config: {\"Username\"")) + 1].Split(' ')[2];
			var parent = new List<string>();
			List<WebSocketSharp.WebSocket> sockets = Connect(port, parent);
			Assert.True(HostFixture.WaitFor(() => parent.Count > 0, 15), host.Log);
			Assert.Contains("updateInduk", Encoding.UTF8.GetString(Convert.FromBase64String(parent[0])));
			sockets[0].Send(Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"tenantId\":101,\"cmd\":\"updateInduk\",\"data\":\"1.0.10.0\"}")));
			Assert.True(HostFixture.WaitFor(() => host.Log.Contains("Done Updating ObsalinChatSession to v1.0.10.0"), 20), host.Log);
			Assert.Equal("1.0.10.0", File.ReadAllText(Path.Combine(host.Root, "ChatSession/updated.txt")));
			// The restart loop ends at the expired tenant, last in the list; other tests change that list.
			Assert.True(HostFixture.WaitFor(() => host.Count("Warung Citra is Expired") == 2, 20), host.Log);
			Assert.Equal(2, host.Count("Running ChatSession tenant 102"));
			sockets.ForEach(x => x.Close());
			// All connected again, now no older than the back end's version: nothing is sent.
			parent.Clear();
			sockets = Connect(port, parent);
			Assert.True(HostFixture.WaitFor(() => host.Count("Check Update ObsalinChatSession") >= 2, 10), host.Log);
			Thread.Sleep(1000);
			Assert.Empty(parent);
			sockets.ForEach(x => x.Close());
		}
	}

	public class OutageTests
	{
		private static void Broker(string command) => Process.Start("rabbitmqctl", command).WaitForExit();

		[Fact]
		public void BrokerDownAtStart_ReconnectsOnceUp_ThenHostDeleteKillsAllAndExits()
		{
			Broker("stop_app");
			try
			{
				using (var host = new HostFixture("RabbitMQ Disconnected"))
				{
					Broker("start_app");
					Assert.True(HostFixture.WaitFor(() => host.Log.Contains("RabbitMQ Reconnected"), 90), host.Log);
					host.Publish("{\"Source\":\"host\",\"Cmd\":\"update\",\"Data\":{\"Id\":7,\"Key\":\"host-key-7\",\"Status\":2}}");
					Assert.True(HostFixture.WaitFor(() => host.Running("Bin/Obsalin") == 0, 20));
					Assert.True(host.host.WaitForExit(20000));
				}
			}
			finally
			{
				Broker("start_app");
			}
		}

		[Fact]
		public void BackEndDownAtStart_SignInRetriedUntilItAnswers()
		{
			using (var host = new HostFixture("Login failed, relogin", backEndDown: true))
			{
				host.BackEnd = new BackEndFixture(host.BaseUrl);
				Assert.True(HostFixture.WaitFor(() => host.Log.Contains("Logged in as host-admin"), 45), host.Log);
				Assert.True(HostFixture.WaitFor(() => host.Log.Contains("Running tenant 101"), 10), host.Log);
				Assert.Equal(1, host.Count("Login failed, relogin"));
			}
		}
	}

	/// <summary>The host queue's consumer in the test process, on a queue of its own.</summary>
	public class ConsumerTests
	{
		private static string Tenant(string cmd, long tenantId, DateTime? date) => JsonConvert.SerializeObject(new RabbitMsg<ObsalinTenantUser>
		{ Source = "tenant", Cmd = cmd, Data = new ObsalinTenantUser { TenantId = tenantId, ExpireDate = DateTime.UtcNow.AddDays(30), Date = date } });

		/// <summary>Publishes the bodies to a new queue and takes them unsettled, as the broker hands them to a consumer.</summary>
		private static List<BasicGetResult> Deliveries(out string queue, params string[] bodies)
		{
			string name = queue = ChatM._channel.QueueDeclare().QueueName;
			foreach (string body in bodies)
				ChatM._channel.BasicPublish("", name, null, Encoding.UTF8.GetBytes(body));
			return bodies.Select(x => ChatM._channel.BasicGet(name, false)).ToList();
		}

		private static void Received(JalteVik.Form1 form, BasicGetResult delivery) =>
			typeof(JalteVik.Form1).GetMethod("MsgMgr_Received", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(form, new object[] { null, new BasicDeliverEventArgs("", delivery.DeliveryTag, false, "", "", null, delivery.Body) });

		/// <summary>Only the ten-minute loop sets the flag, so the test sets it by reflection.</summary>
		[Fact]
		public void TenantCommandsWhileChatManagersUpdate_AreNackedAloneAndRequeued_NotListed()
		{
			FieldInfo updating = typeof(JalteVik.Form1).GetField("IsUpdatingChatManager", BindingFlags.NonPublic | BindingFlags.Static);
			var tenants = (IList<ObsalinTenantUser>)typeof(JalteVik.Form1).GetField("ListTenantUsers", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			using (IConnection connection = new ConnectionFactory { HostName = "127.0.0.1" }.CreateConnection())
			using (var form = new JalteVik.Form1())
			{
				// A window handle, as the shown window has, for the consumer's Invoke.
				_ = form.Handle;
				ChatM._channel = connection.CreateModel();
				List<BasicGetResult> deliveries = Deliveries(out string queue, "not a command", Tenant("add", 160, DateTime.UtcNow.AddMinutes(1)), Tenant("add", 161, null));
				updating.SetValue(null, true);
				try
				{
					Received(form, deliveries[1]);
					Received(form, deliveries[2]);
				}
				finally
				{
					updating.SetValue(null, false);
				}
				// The delivery still in flight meanwhile is settled after the nacks.
				ChatM._channel.BasicAck(deliveries[0].DeliveryTag, false);
				Assert.DoesNotContain(tenants, x => x.TenantId >= 160);
				Assert.True(ChatM._channel.BasicGet(queue, true)?.Redelivered);
				Assert.True(ChatM._channel.BasicGet(queue, true)?.Redelivered);
				Assert.Null(ChatM._channel.BasicGet(queue, true));
			}
		}

		[Fact]
		public void BodiesOfAnotherSourceUnknownCommandOrFailing_AreSettled()
		{
			using (IConnection connection = new ConnectionFactory { HostName = "127.0.0.1" }.CreateConnection())
			using (var form = new JalteVik.Form1())
			{
				ChatM._channel = connection.CreateModel();
				List<BasicGetResult> deliveries = Deliveries(out string queue, "{\"Source\":\"tenant\",\"Cmd\":\"add\"}",
					"{\"Source\":\"chat\",\"Cmd\":\"add\",\"Data\":{\"TenantId\":170}}", Tenant("pause", 171, null), Tenant("pause", 172, DateTime.UtcNow.AddMinutes(1)));
				deliveries.ForEach(x => Received(form, x));
				// Closing the channel returns what it left unsettled to the queue.
				ChatM._channel.Close();
				ChatM._channel = connection.CreateModel();
				Assert.Equal(0u, ChatM._channel.MessageCount(queue));
			}
		}
	}
}
