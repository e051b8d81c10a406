// Small replacement of the product's web back end (not available here): an HttpListener on the
// loopback URL given as the first argument, answering the calls BravoLin.Api makes from the rows of
// the JSON data file given as the second. Errors take Serenity's shape: HTTP 400 with
// {"Error": {"Code", "Message"}}.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BackEnd
{
	internal static class Program
	{
		private static JObject data;
		private static readonly HashSet<string> sessions = new HashSet<string>();

		private static void Main(string[] args)
		{
			data = JObject.Parse(File.ReadAllText(args[1]));
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(args[0]);
			listener.Start();
			Console.WriteLine("BackEnd listening on " + args[0]);
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				string body = new StreamReader(context.Request.InputStream).ReadToEnd();
				int status = 200;
				JToken reply;
				try
				{
					reply = Answer(context, context.Request.Url.AbsolutePath.Trim('/'), JObject.Parse(body));
				}
				catch (ServiceException ex)
				{
					status = 400;
					reply = new JObject { ["Error"] = new JObject { ["Code"] = ex.Code, ["Message"] = ex.Message } };
				}
				Console.WriteLine($"{context.Request.Url.AbsolutePath} {status}");
				byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
				context.Response.StatusCode = status;
				context.Response.ContentType = "application/json";
				context.Response.OutputStream.Write(bytes, 0, bytes.Length);
				context.Response.Close();
			}
		}

		private static JToken Answer(HttpListenerContext context, string path, JObject request)
		{
			if (path == "Account/LoginApi")
			{
				JObject user = Rows("Users").FirstOrDefault(x => (string)x["Username"] == (string)request["username"]
					&& (string)x["Password"] == (string)request["password"])
					?? throw new ServiceException("Validation", "Invalid username or password");
				string cookie = Guid.NewGuid().ToString("N");
				sessions.Add(cookie);
				context.Response.AppendHeader("Set-Cookie", $".AspNetAuth={cookie}; path=/");
				JObject entity = (JObject)user.DeepClone();
				entity.Remove("Password");
				return new JObject { ["Entity"] = entity };
			}
			Cookie auth = context.Request.Cookies[".AspNetAuth"];
			if (auth == null || !sessions.Contains(auth.Value))
				throw new ServiceException("AccessDenied", "AccessDenied: sign in first");
			switch (path)
			{
				case "Services/Master/Channel/List":
					IEnumerable<JObject> channels = Rows("Channels");
					foreach (JProperty filter in (request["EqualityFilter"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
						channels = channels.Where(x => JToken.DeepEquals(x[filter.Name], filter.Value));
					channels = channels.Skip((int?)request["Skip"] ?? 0);
					int take = (int?)request["Take"] ?? 0;
					return new JObject { ["Entities"] = new JArray(take > 0 ? channels.Take(take) : channels) };
				case "Services/Master/Channel/RetrieveFromChatManager":
					return Entity(Find("Channels", "Id", request["EntityId"]));
				case "Services/Administration/Server/GetTenant":
					return new JObject { ["Entities"] = Host(request["Id"], request["Key"])["Tenants"] };
				case "Services/Administration/Server/GetDetail":
					JObject host = (JObject)Host(request["EntityId"]["id"], request["EntityId"]["key"]).DeepClone();
					host.Remove("Tenants");
					return Entity(host);
				case "Services/Administration/Server/UpdateStats":
					JObject saved = Host(request["EntityId"], request["Entity"]["Key"]);
					foreach (JProperty stat in ((JObject)request["Entity"]).Properties().Where(x => x.Name != "Id" && x.Value.Type != JTokenType.Null))
						saved[stat.Name] = stat.Value;
					JObject reply = (JObject)saved.DeepClone();
					reply.Remove("Tenants");
					return new JObject { ["EntityId"] = reply };
				case "Services/Administration/Tenant/Retrieve":
					return Entity(Find("Tenants", "TenantId", request["EntityId"]));
			}
			throw new ServiceException("NotFound", "No service at " + path);
		}

		private static IEnumerable<JObject> Rows(string table) => data[table].Children<JObject>();

		private static JObject Find(string table, string key, JToken value) =>
			Rows(table).FirstOrDefault(x => (string)x[key] == (string)value)
			?? throw new ServiceException("NotFound", $"No row in {table} with {key} {value}");

		private static JObject Host(JToken id, JToken key) =>
			Rows("Hosts").FirstOrDefault(x => (string)x["Id"] == (string)id && (string)x["Key"] == (string)key)
			?? throw new ServiceException("NotFound", $"No host {id} with that key");

		private static JObject Entity(JObject row) => new JObject { ["Entity"] = row };

		private class ServiceException : Exception
		{
			public string Code { get; }
			public ServiceException(string code, string message) : base(message) => Code = code;
		}
	}
}
