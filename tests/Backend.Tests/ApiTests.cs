using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BravoLin;
using BravoLin.Models;
using Serenity.Services;
using Xunit;

namespace Backend.Tests
{
	[Collection("BackEnd")]
	public class ApiTests
	{
		private readonly BackEndFixture backEnd;
		private readonly Api api = new Api();

		public ApiTests(BackEndFixture backEnd)
		{
			this.backEnd = backEnd;
			backEnd.SignOut();
		}

		[Fact]
		public async Task LoginAsync_WithRightPassword_StoresCookieAndUser_WrongPasswordFails()
		{
			RsApi<object> wrong = await api.LoginAsync("host-admin", "nope");
			Assert.True(wrong.IsError);
			Assert.Contains("Invalid username or password", wrong.ErrMsg);
			Assert.True(string.IsNullOrEmpty(ChatM.ApiSession.Cookie));

			RsApi<object> right = await api.LoginAsync("host-admin", "host-secret");
			Assert.False(right.IsError);
			Assert.False(string.IsNullOrEmpty(ChatM.ApiSession.Cookie));
			Assert.True(ChatM.ApiSession.SdhLogin);
			Assert.Equal("host-admin", ChatM.CurrentUser.Username);
		}

		[Fact]
		public async Task AutoLogin_UsesConfiguredCredentials()
		{
			Assert.False((await api.AutoLogin()).IsError);
			ChatM.Cfg.Password = "wrong";
			RsApi<object> refused = await api.AutoLogin();
			Assert.True(refused.IsError);
			Assert.True(string.IsNullOrEmpty(ChatM.ApiSession.Cookie));
		}

		[Fact]
		public async Task Calls_WithoutCookie_Give401WithoutRequest()
		{
			backEnd.SignOut("http://127.0.0.1:1/");
			Assert.Equal(401, (await api.ListAsync<Channel>("Services/Master/Channel/List", new ListRequest())).ErrCode);
			Assert.Equal(401, (await api.CreateAsync("Services/Administration/Server/UpdateStats", new SaveRequest<ObsalinHost>())).ErrCode);
			Assert.Equal(401, (await api.RetrieveAsync<Channel>("Services/Master/Channel/RetrieveFromChatManager", new RetrieveRequest())).ErrCode);
		}

		[Fact]
		public async Task GetChannel_FiltersByCategoryAndStatus_PagesWithSkipAndTake()
		{
			await api.AutoLogin();
			Assert.Equal(6, (await api.GetChannel()).Data.Count);
			Assert.Equal(new[] { "Telegram", "Instagram" }, (await api.GetChannel("Agent")).Data.Select(x => x.Kd));
			Assert.Equal("Instagram", (await api.GetChannel("Agent", "Inactive")).Data.Single().Kd);
			Assert.Equal(new[] { 3L, 4L }, (await api.GetChannel(Skip: 2, Take: 2)).Data.Select(x => x.Id));
			RsApi<System.Collections.Generic.List<Channel>> empty = await api.GetChannel("None");
			Assert.True(empty.IsError);
			Assert.Equal(404, empty.ErrCode);
		}

		[Fact]
		public async Task Retrieves_Channel_Host_Tenants_AndTenant()
		{
			await api.AutoLogin();
			Assert.Equal("1.0.0.0", (await api.GetDetailChannel(4)).Data.VersionName);
			Assert.Equal("host-key-7", (await api.GetDetail(7, "host-key-7")).Data.Key);
			Assert.True((await api.GetDetail(7, "other-key")).IsError);
			Assert.Equal(new long?[] { 101, 102, 103 }, (await api.GetTenant(7, "host-key-7")).Data.Select(x => x.TenantId));
			Assert.Equal("Toko Budi", (await api.GetDetailTenant(102)).Data.TnNm);
		}

		[Fact]
		public async Task UpdateStats_StoresStatsAndReturnsSavedHost()
		{
			await api.AutoLogin();
			RsApi<ObsalinHost> saved = await api.UpdateStats(7, "host-key-7", new ObsalinHost { Version = "1.0.0.0", TenantCount = 3, ChatManagerCount = 2, ChatSessionCount = 1 });
			Assert.False(saved.IsError);
			Assert.Equal(7, saved.Data.Id);
			Assert.Equal(2, saved.Data.ChatManagerCount);
		}

		[Fact]
		public async Task AccessDenied_SignsInAgainAndRetriesOnce()
		{
			ChatM.ApiSession.Cookie = "expired";
			RsApi<System.Collections.Generic.List<ObsalinTenantUser>> tenants = await api.GetTenant(7, "host-key-7");
			Assert.False(tenants.IsError);
			Assert.Equal(3, tenants.Data.Count);

			ChatM.ApiSession.Cookie = "expired";
			ChatM.Cfg.Password = "wrong";
			Assert.True((await api.GetDetailTenant(101)).IsError);
		}

		/// <summary>Answers every request on a free loopback port with <paramref name="answer"/>'s body until stopped.</summary>
		private static HttpListener Listen(Func<HttpListenerContext, string> answer, out string url)
		{
			url = $"http://127.0.0.1:{BackEndFixture.FreePort()}/";
			var listener = new HttpListener();
			listener.Prefixes.Add(url);
			listener.Start();
			Task.Run(() =>
			{
				while (listener.IsListening)
				{
					HttpListenerContext context;
					try { context = listener.GetContext(); }
					catch (HttpListenerException) { return; }
					byte[] body = Encoding.UTF8.GetBytes(answer(context));
					context.Response.OutputStream.Write(body, 0, body.Length);
					context.Response.Close();
				}
			});
			return listener;
		}

		[Theory]
		[InlineData("Authorization is required for this request", 403)]
		[InlineData("You have reached limit of tenants", 429)]
		public async Task CreateAsync_ReadsErrorCodeFromReplyBody(string message, int code)
		{
			HttpListener listener = Listen(context =>
			{
				context.Response.StatusCode = 400;
				return "{\"Error\":{\"Code\":\"Rule\",\"Message\":\"" + message + "\"}}";
			}, out string url);
			backEnd.SignOut(url);
			ChatM.ApiSession.Cookie = "any";
			RsApi<ObsalinHost> result = await api.CreateAsync("Services/Administration/Server/UpdateStats", new SaveRequest<ObsalinHost>(), false);
			listener.Stop();
			Assert.Equal(code, result.ErrCode);
		}

		[Fact]
		public async Task UpdateStats_SignInWorksButServerKeepsDenying_SignsInAgainOnceThenGivesUp()
		{
			var paths = new List<string>();
			HttpListener listener = Listen(context =>
			{
				lock (paths) paths.Add(context.Request.Url.AbsolutePath);
				if (context.Request.Url.AbsolutePath.EndsWith("LoginApi"))
				{
					context.Response.AppendHeader("Set-Cookie", ".AspNetAuth=signed-in; path=/");
					return "{\"Entity\":{\"Username\":\"host-admin\"}}";
				}
				context.Response.StatusCode = 400;
				return "{\"Error\":{\"Code\":\"AccessDenied\",\"Message\":\"Authorization has been denied for this request.\"}}";
			}, out string url);
			backEnd.SignOut(url);
			ChatM.ApiSession.Cookie = "expired";
			Task<RsApi<ObsalinHost>> stats = api.UpdateStats(7, "host-key-7", new ObsalinHost());
			bool ended = await Task.WhenAny(stats, Task.Delay(10000)) == stats;
			listener.Stop();
			Assert.True(ended, $"{paths.Count} requests");
			Assert.True((await stats).IsError);
			Assert.Equal(4, paths.Count(x => x.EndsWith("UpdateStats")));
		}
	}
}
