/*
 * Calls a Serenity-style HTTP service through RestSharp, using a shared session on
 * ChatM.ApiSession that LoginAsync fills with the returned headers, cookies and user, and the
 * ".AspNetAuth" cookie value. ListAsync, CreateAsync and RetrieveAsync refuse to run until that
 * cookie is set. Each then clones the session, posts a JSON body and wraps the outcome in an RsApi
 * whose error text carries the Step reached. When a failed response shows an access or
 * authorization error, they call AutoLogin and retry once with the check turned off. The remaining
 * methods build requests for fixed service paths and log failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using BravoLin.Models;
using Newtonsoft.Json;
using RestSharp;
using Serenity.Services;
using Serilog;

namespace BravoLin
{
	public class Api
	{
		/// <summary>
		/// Succeeds only when the status is OK, the call completed, the body is non-empty and a
		/// cookie named ".AspNetAuth" is present. A 200 answer without that cookie returns with
		/// IsError unset, so callers such as AutoLogin judge success by the session cookie instead.
		/// </summary>
		public async Task<RsApi<object>> LoginAsync(string username, string password)
		{
			int Step = 0;
			RsApi<object> Hasil = new RsApi<object>();
			try
			{

				Step = 1;
				// Works on a clone of the shared session. Values meant to persist are written back
				// to ChatM.ApiSession explicitly further down.
				ApiSession ses = ChatM.ApiSession.Clone();
				RestClient client = ses.client;
				Step = 2;
				var request = new RestRequest("Account/LoginApi") { Method = Method.Post };
				request.AddJsonBody(JsonConvert.SerializeObject(new { username, password }));
				ses.SetRequestTambahan(request);
				Step = 3;
				RestResponse<Serenity.Services.ServiceResponse> response = await client.ExecutePostAsync<Serenity.Services.ServiceResponse>(request);
				Hasil.Output = response.Content;
				Step = 4;
				if (response.StatusCode == HttpStatusCode.OK && response.ResponseStatus == ResponseStatus.Completed)
				{
					Step = 5;
					// Headers and cookies are stored on the shared session even if the body turns
					// out empty and no user is set.
					ChatM.ApiSession.ResponseHeader = response.Headers.ToList();
					ChatM.ApiSession.ResponseCookie = response.Cookies.Cast<Cookie>().ToList();
					Step = 6;
					if (!string.IsNullOrEmpty(Hasil.Output))
					{
						Step = 7;
						// A body that is not ObsalinLogin JSON throws here and is reported as step
						// 7 by the catch.
						ChatM.CurrentUser = JsonConvert.DeserializeObject<ObsalinLogin>(Hasil.Output).Entity;
						Step = 8;
						foreach (Cookie item in response.Cookies)
						{
							// Only this cookie marks the session as signed in. SdhLogin is set
							// true nowhere else in this class.
							if (item.Name == ".AspNetAuth")
							{
								ses.Cookie = item.Value;
								ChatM.ApiSession.Cookie = item.Value;
								ChatM.ApiSession.SdhLogin = true;
								return Hasil;
							}
						}
					}
				}
				else
				{
					Step = 9;
					Hasil.IsError = true;
					// Prefers the server's own error message from the deserialized response,
					// falling back to RestSharp's transport error text.
					Hasil.ErrMsg = $"LoginAsync step {Step} : {response.Data?.Error?.Message ?? response.ErrorMessage}";
				}
			}
			catch (Exception ex)
			{
				Hasil.IsError = true;
				Hasil.ErrMsg = $"LoginAsync step {Step} : {ex.Message}";
				Log.Error(Hasil.ErrMsg);
			}
			return Hasil;
		}
		public async Task<RsApi<object>> AutoLogin()
		{
			int Step = 0;
			RsApi<object> Hasil = new RsApi<object>();
			try
			{
				Step = 1;
				// Clearing the cookie first means only a cookie set by this login attempt can
				// count as success below.
				ChatM.ApiSession.Cookie = "";
				Step = 2;
				// With no saved username or password the method skips the call and reports "Login
				// failed" at step 2.
				if (!string.IsNullOrEmpty(ChatM.Cfg.Username) && !string.IsNullOrEmpty(ChatM.Cfg.Password))
				{
					Step = 3;
					await LoginAsync(ChatM.Cfg.Username, ChatM.Cfg.Password);
					if (!string.IsNullOrEmpty(ChatM.ApiSession.Cookie))
					{
						Step = 4;
						return Hasil;
					}
				}
				Hasil.IsError = true;
				Hasil.ErrMsg = $"AutoLogin step {Step} : Login failed.";
			}
			catch (Exception ex)
			{
				// On this exact exception message the saved password is cleared and the result
				// returns with IsError unset. Any other exception is reported and logged.
				if (ex.Message == "Error occurred while decoding OAEP padding.")
				{
					ChatM.Cfg.Password = null;
				}
				else
				{
					Hasil.IsError = true;
					Hasil.ErrMsg = $"AutoLogin step {Step} : {ex.Message}";
					Log.Error(Hasil.ErrMsg);
				}
			}
			return Hasil;
		}
		public async Task<RsApi<List<MyRow>>> ListAsync<MyRow>(string resource, object listRequest, bool CheckAccessDenied = true)
		{
			int Step = 0;
			RsApi<List<MyRow>> Hasil = new RsApi<List<MyRow>>();
			try
			{
				Step = 1;
				// No cookie means no login yet, so the call is refused with ErrCode 401 before any
				// request is sent.
				if (string.IsNullOrEmpty(ChatM.ApiSession.Cookie))
				{
					Hasil.IsError = true;
					Hasil.ErrCode = 401;
					Hasil.ErrMsg = "Unauthorized. Please login first.";
					Log.Error(Hasil.ErrMsg);
					return Hasil;
				}
				Step = 2;
				ApiSession ses = ChatM.ApiSession.Clone();
				RestClient client = ses.client;
				RestRequest request = new RestRequest(resource) { Method = Method.Post };
				string body = JsonConvert.SerializeObject(listRequest);
				request.AddJsonBody(body);
				ses.SetRequestTambahan(request);
				Step = 3;
				RestResponse<Serenity.Services.ListResponse<MyRow>> response = await client.ExecuteAsync<Serenity.Services.ListResponse<MyRow>>(request);
				Step = 4;
				Hasil.Output = response.Content;
				if (response.StatusCode == HttpStatusCode.OK && response.ResponseStatus == ResponseStatus.Completed)
				{
					Step = 5;
					Hasil.Data = response.Data?.Entities;
					// An empty entity list is reported as an error with ErrCode 404, while a
					// missing list becomes an empty one without error. For example, Entities []
					// gives 404 "Data is empty", and Entities null gives Data = new list with
					// IsError false.
					if (Hasil.Data != null && Hasil.Data.Count == 0)
					{
						Hasil.IsError = true;
						Hasil.ErrCode = 404;
						Hasil.ErrMsg = $"ListAsync step {Step} : Data is empty.";
						return Hasil;
					}
					else if (Hasil.Data == null)
						Hasil.Data = new List<MyRow>();
				}
				else
				{
					Step = 5;
					// An empty body leaves only RestSharp's error message to report.
					if (string.IsNullOrEmpty(Hasil.Output))
					{
						Hasil.IsError = true;
						Hasil.ErrMsg = $"ListAsync step {Step} : {response.ErrorMessage}";
						Log.Error(Hasil.ErrMsg);
						return Hasil;
					}
					Step = 6;
					// The recursive call passes false, so at most one re-login and retry happens.
					// If AutoLogin fails, control falls through to the step 7 error.
					if (CheckAccessDenied && Hasil.Output.Contains("AccessDenied"))
					{
						RsApi<object> RsLogin = await AutoLogin();
						if (!RsLogin.IsError)
						{
							Hasil = await ListAsync<MyRow>(resource, listRequest, false);
							return Hasil;
						}
					}
					Step = 7;
					Hasil.IsError = true;
					Hasil.ErrMsg = $"ListAsync step {Step} : {response.Data?.Error?.Message ?? response.ErrorMessage}";
					Log.Error(Hasil.ErrMsg);
					return Hasil;
				}
			}
			catch (Exception ex)
			{
				Hasil.IsError = true;
				Hasil.ErrMsg = $"ListAsync step {Step} : {ex.Message}";
				Log.Error(Hasil.ErrMsg);
			}
			return Hasil;
		}
		/// <summary>
		/// On success only EntityId is filled, as the dynamic value read from the raw JSON; Data
		/// stays unset.
		/// </summary>
		public async Task<RsApi<MyRow>> CreateAsync<MyRow>(string resource, SaveRequest<MyRow> saveRequest, bool CheckAccessDenied = true)
		{
			int Step = 0;
			RsApi<MyRow> Hasil = new RsApi<MyRow>();
			try
			{
				Step = 1;
				if (string.IsNullOrEmpty(ChatM.ApiSession.Cookie))
				{
					Hasil.IsError = true;
					Hasil.ErrCode = 401;
					Hasil.ErrMsg = "Unauthorized. Please login first.";
					Log.Error(Hasil.ErrMsg);
					return Hasil;
				}

				Step = 2;
				ApiSession ses = ChatM.ApiSession.Clone();
				RestClient client = ses.client;
				RestRequest request = new RestRequest(resource) { Method = Method.Post };
				string body = JsonConvert.SerializeObject(saveRequest);
				request.AddJsonBody(body);
				ses.SetRequestTambahan(request);
				Step = 3;
				RestResponse<Serenity.Services.SaveResponse> response = await client.ExecuteAsync<Serenity.Services.SaveResponse>(request);
				Hasil.Output = response.Content;
				Step = 4;
				if (response.StatusCode == HttpStatusCode.OK && response.ResponseStatus == ResponseStatus.Completed)
				{
					var jsonResponse = JsonConvert.DeserializeObject<dynamic>(response.Content);
				    Hasil.EntityId = jsonResponse["EntityId"];
				}
				else
				{
					Step = 5;
					if (string.IsNullOrEmpty(Hasil.Output))
					{
						Hasil.IsError = true;
						Hasil.ErrMsg = $"CreateAsync step {Step} : {response.ErrorMessage}";
						Log.Error(Hasil.ErrMsg);
						return Hasil;
					}
					Step = 6;
					// Auth detection here is broader than in ListAsync. It matches a server
					// message containing "Authorization", or a body containing "AccessDenied" or
					// "Authorization".
					if (CheckAccessDenied && (response.Data?.Error?.Message.Contains("Authorization") == true || Hasil.Output.Contains("AccessDenied") || Hasil.Output.Contains("Authorization")))
					{
						RsApi<object> RsLogin = await AutoLogin();
						if (!RsLogin.IsError)
						{
							Hasil = await CreateAsync<MyRow>(resource, saveRequest, false);
							return Hasil;
						}
					}
					Step = 7;
					Hasil.IsError = true;
					Hasil.ErrMsg = $"CreateAsync step {Step} : {response.Data?.Error?.Message}";
					Step = 8;
					// This case gets ErrCode 403 and a message naming the resource, then still
					// falls through to logging.
					if (Hasil.Output.Contains("Authorization is required"))
					{
						Hasil.ErrCode = 403;
						Hasil.ErrMsg = $"CreateAsync step {Step} : Authorization is required for this request - {resource}";
					}
					else
					{
						Step = 9;
						// Limit or expired-trial answers get ErrCode 429 and return without being
						// logged.
						if (Hasil.Output.Contains("reached limit") || Hasil.Output.Contains("trial account is expired"))
						{
							Hasil.ErrCode = 429;
							Hasil.ErrMsg = $"CreateAsync step {Step} : You have reached limit.";
							return Hasil;
						}
					}
					// For a null-reference error from the server, the request body is logged as
					// well.
					if (Hasil.ErrMsg.Contains("Object reference not set to an instance of an object"))
						Log.Error(Hasil.ErrMsg + " - " + body);
					else
						Log.Error(Hasil.ErrMsg);
					return Hasil;
				}
			}
			catch (Exception ex)
			{
				Hasil.IsError = true;
				Hasil.ErrMsg = $"CreateAsync step {Step} : {ex.Message}";
				Log.Error(Hasil.ErrMsg);
			}
			return Hasil;
		}
		/// <summary>
		/// Unlike the other wrappers, failures here are logged at Debug level.
		/// </summary>
		public async Task<RsApi<MyRow>> RetrieveAsync<MyRow>(string resource, RetrieveRequest retrieveRequest, bool CheckAccessDenied = true)
		{
			int Step = 0;
			RsApi<MyRow> Hasil = new RsApi<MyRow>();
			try
			{
				Step = 1;
				if (string.IsNullOrEmpty(ChatM.ApiSession.Cookie))
				{
					Hasil.IsError = true;
					Hasil.ErrCode = 401;
					Hasil.ErrMsg = "Unauthorized. Please login first.";
					Log.Debug(Hasil.ErrMsg, "Error");
					return Hasil;
				}
				Step = 2;
				ApiSession ses = ChatM.ApiSession.Clone();
				RestClient client = ses.client;
				RestRequest request = new RestRequest(resource) { Method = Method.Post };
				request.AddJsonBody(JsonConvert.SerializeObject(retrieveRequest));
				ses.SetRequestTambahan(request);
				Step = 3;
				RestResponse<Serenity.Services.RetrieveResponse<MyRow>> response = await client.ExecuteAsync<Serenity.Services.RetrieveResponse<MyRow>>(request);
				Hasil.Output = response.Content;
				Step = 4;
				if (response.StatusCode == HttpStatusCode.OK && response.ResponseStatus == ResponseStatus.Completed)
				{
					Hasil.Data = response.Data.Entity;
				}
				else
				{
					Step = 5;
					if (string.IsNullOrEmpty(Hasil.Output))
					{
						Hasil.IsError = true;
						// When ErrorMessage is null, the exception's message is used instead.
						Hasil.ErrMsg = $"RetrieveAsync step {Step} : {response.ErrorMessage ?? response.ErrorException.Message}";
						Log.Debug(Hasil.ErrMsg, "Error");
						return Hasil;
					}
					Step = 6;
					if (CheckAccessDenied && (response.Data?.Error?.Message.Contains("Authorization") == true || Hasil.Output.Contains("AccessDenied") || Hasil.Output.Contains("Authorization")))
					{
						RsApi<object> RsLogin = await AutoLogin();
						if (!RsLogin.IsError)
						{
							Hasil = await RetrieveAsync<MyRow>(resource, retrieveRequest, false);
							return Hasil;
						}
					}
					Step = 7;
					Hasil.IsError = true;
					Hasil.ErrMsg = $"RetrieveAsync step {Step} : {response.Data?.Error?.Message ?? response.ErrorMessage ?? response.ErrorException.Message}";
					Log.Debug(Hasil.ErrMsg, "Error");
					return Hasil;
				}
			}
			catch (Exception ex)
			{
				Hasil.IsError = true;
				Hasil.ErrMsg = $"RetrieveAsync step {Step} : {ex.Message}";
				Log.Debug(Hasil.ErrMsg, "Error");
			}
			return Hasil;
		}
		/// <summary>
		/// Kategori and Status become equality filters "Kt" and "St" only when non-empty, and
		/// EqualityFilter is set only if one was added. For example, Kategori "A" with Status ""
		/// sends {Kt: "A"} with Skip 0 and Take 2000.
		/// </summary>
		public async Task<RsApi<List<Channel>>> GetChannel(string Kategori = "", string Status = "", int Skip = 0, int Take = 2000, bool ExcludeTotalCount = true)
		{
			RsApi<List<Channel>> Hasil = new RsApi<List<Channel>>();
			int Step = 0;
			try
			{
				Step = 1;
				ListRequest req = new ListRequest()
				{
					Skip = Skip,
					Take = Take,
					ExcludeTotalCount = ExcludeTotalCount
				};
				Step = 2;
				Dictionary<string, Object> dict = new Dictionary<string, Object>();
				if (!string.IsNullOrEmpty(Kategori))
					dict.Add("Kt", Kategori);
				if (!string.IsNullOrEmpty(Status))
					dict.Add("St", Status);
				if (dict.Count > 0)
					req.EqualityFilter = dict;
				Step = 3;
				// Api holds no fields, so a new instance still uses the shared ChatM.ApiSession.
				// Because ListAsync treats an empty list as an error, no matching channel is
				// logged here as "Data is empty".
				Hasil = await new Api().ListAsync<Channel>("Services/Master/Channel/List", req, true);
				if (Hasil.IsError)
					Log.Error($"GetChannel step {Step} : {Hasil.ErrMsg}");
			}
			catch (Exception ex)
			{
				Log.Error($"GetChannel step {Step} : {ex.Message}");
			}
			return Hasil;
		}
		
		/// <summary>
		/// The Id is sent unchanged as EntityId to the retrieve endpoint. Failures are logged at
		/// Debug level, and the result is returned either way.
		/// </summary>
		public async Task<RsApi<Channel>> GetDetailChannel(object Id)
		{
			RsApi<Channel> Hasil = new RsApi<Channel>();
			int Step = 0;
			try
			{
				Step = 1;
				RetrieveRequest req = new RetrieveRequest()
				{
					EntityId = Id
				};
				Step = 3;
				Hasil = await new Api().RetrieveAsync<Channel>("Services/Master/Channel/RetrieveFromChatManager", req, true);
				if (Hasil.IsError)
					Log.Debug($"GetDetailChannel step {Step} : {Hasil.ErrMsg}", "Error");
			}
			catch (Exception ex)
			{
				Log.Debug($"GetDetailChannel step {Step} : {ex.Message}", "Error");
			}
			return Hasil;
		}

		/// <summary>
		/// Sends host statistics tagged with the host key. On an auth error it signs in and calls
		/// itself again once, passing false so the retry cannot loop.
		/// </summary>
		public async Task<RsApi<ObsalinHost>> UpdateStats(int id, string key, ObsalinHost update, bool CheckAccessDenied = true)
		{
			RsApi<ObsalinHost> Hasil = new RsApi<ObsalinHost>();
			int Step = 0;
			try
			{
				Step = 1;
				// The key is written into the caller's update object before it is sent.
				update.Key = key;
				SaveRequest<ObsalinHost> req = new SaveRequest<ObsalinHost>()
				{
					EntityId = id,
					Entity = update
				};
				Step = 3;
				Hasil = await new Api().CreateAsync<ObsalinHost>("Services/Administration/Server/UpdateStats", req, true);
				if (Hasil.IsError)
				{
					// This second check reads the error text rather than the response. It also
					// matches "Unauthorized. Please login first." from CreateAsync, so a missing
					// session triggers AutoLogin here. When this branch is taken and the login
					// fails, nothing is logged.
					if (CheckAccessDenied && (Hasil.ErrMsg.Contains("AccessDenied") || Hasil.ErrMsg.Contains("Unauthorized") || Hasil.ErrMsg.Contains("Authorization has been denied")))
					{
						RsApi<object> RsLogin = await AutoLogin();
						if (!RsLogin.IsError)
						{
							Hasil = await UpdateStats(id, key, update, false);
							return Hasil;
						}
					}
					else
					{
						Log.Error($"UpdateStats step {Step} : {Hasil.ErrMsg}");
					}
				}
				else
				{
					// The saved host comes back in EntityId. A JSON round trip converts that
					// dynamic value into a ObsalinHost.
					Hasil.Data = JsonConvert.DeserializeObject<ObsalinHost>(JsonConvert.SerializeObject(Hasil.EntityId));
				}
			}
			catch (Exception ex)
			{
				Log.Error($"UpdateStats step {Step} : {ex.Message}");
			}
			return Hasil;
		}
		public async Task<RsApi<List<ObsalinTenantUser>>> GetTenant(int id, string key)
		{
			RsApi<List<ObsalinTenantUser>> Hasil = new RsApi<List<ObsalinTenantUser>>();
			int Step = 0;
			try
			{
				Step = 1;
				// The list body is an ObsalinHost carrying only id and key, not a ListRequest.
				ObsalinHost req = new ObsalinHost()
				{
					Id = id,
					Key = key
				};
				Step = 3;
				// Goes through ListAsync, so a host with no tenant users comes back as an error
				// with ErrCode 404.
				Hasil = await new Api().ListAsync<ObsalinTenantUser>("Services/Administration/Server/GetTenant", req, true);
				if (Hasil.IsError)
					Log.Error($"GetTenant step {Step} : {Hasil.ErrMsg}");
			}
			catch (Exception ex)
			{
				Log.Error($"GetTenant step {Step} : {ex.Message}");
			}
			return Hasil;
		}
        public async Task<RsApi<ObsalinHost>> GetDetail(int id, string key)
        {
            RsApi<ObsalinHost> Hasil = new RsApi<ObsalinHost>();
            int Step = 0;
            try
            {
                Step = 1;
				RetrieveRequest req = new RetrieveRequest()
				{
					EntityId = new Dictionary<string, object>
					{ 
						{ "id", id },
						{"key", key}
					}
				};
                Step = 2;
                Hasil = await new Api().RetrieveAsync<ObsalinHost>("Services/Administration/Server/GetDetail", req, true);
                if (Hasil.IsError)
                    Log.Error($"GetDetail step {Step} : {Hasil.ErrMsg}");
            }
            catch (Exception ex)
            {
                Log.Error($"GetDetail step {Step} : {ex.Message}");
			}
            return Hasil;
        }
		/// <summary>
		/// The tenant id is passed as EntityId to the tenant retrieve service. Errors are logged
		/// and returned in the RsApi result.
		/// </summary>
		public async Task<RsApi<TenantDetail>> GetDetailTenant(long tenantId)
		{
			RsApi<TenantDetail> Hasil = new RsApi<TenantDetail>();
			int Step = 0;
			try
			{
				Step = 1;
				RetrieveRequest req = new RetrieveRequest()
				{
					EntityId = tenantId
				};
				Step = 2;
				Hasil = await new Api().RetrieveAsync<TenantDetail>("Services/Administration/Tenant/Retrieve", req, true);
				if (Hasil.IsError)
					Log.Error($"GetDetailTenant step {Step} : {Hasil.ErrMsg}");
			}
			catch (Exception ex)
			{
				Log.Error($"GetDetailTenant step {Step} : {ex.Message}");
			}
			return Hasil;
		}
	}
}
