// Stand-in for the Fleck WebSocket server (the package is not served here): the members the host
// calls, with the WebSocket protocol itself handed to WebSocketSharp-netstandard.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Fleck
{
	public interface IWebSocketConnection
	{
		Action OnOpen { get; set; }
		Action OnClose { get; set; }
		Action<string> OnMessage { get; set; }
		Task Send(string message);
		WebSocketConnectionInfo ConnectionInfo { get; }
	}

	public class WebSocketConnectionInfo
	{
		public IDictionary<string, string> Cookies { get; } = new Dictionary<string, string>();
	}

	public class WebSocketServer : IDisposable
	{
		private readonly WebSocketSharp.Server.WebSocketServer server;

		public WebSocketServer(string location)
		{
			server = new WebSocketSharp.Server.WebSocketServer(location);
		}

		public void Start(Action<IWebSocketConnection> config)
		{
			server.AddWebSocketService<Behavior>("/", behavior => behavior.Config = config);
			server.Start();
		}

		public void Dispose() => server.Stop();

		private class Connection : IWebSocketConnection
		{
			public Behavior Owner;
			public Action OnOpen { get; set; } = () => { };
			public Action OnClose { get; set; } = () => { };
			public Action<string> OnMessage { get; set; } = _ => { };
			public WebSocketConnectionInfo ConnectionInfo { get; } = new WebSocketConnectionInfo();

			public Task Send(string message)
			{
				var sent = new TaskCompletionSource<bool>();
				Owner.SendText(message, ok => sent.TrySetResult(ok));
				return sent.Task;
			}
		}

		private class Behavior : WebSocketBehavior
		{
			public Action<IWebSocketConnection> Config;
			private readonly Connection connection = new Connection();

			public void SendText(string message, Action<bool> completed) => SendAsync(message, completed);

			protected override void OnOpen()
			{
				connection.Owner = this;
				foreach (WebSocketSharp.Net.Cookie cookie in Context.CookieCollection)
					connection.ConnectionInfo.Cookies[cookie.Name] = cookie.Value;
				Config(connection);
				connection.OnOpen();
			}

			protected override void OnMessage(MessageEventArgs e) => connection.OnMessage(e.Data);

			protected override void OnClose(CloseEventArgs e) => connection.OnClose();
		}
	}
}
