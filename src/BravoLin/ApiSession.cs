using System;
using System.Collections.Generic;
using System.Net;
using RestSharp;

namespace BravoLin
{
	/// <summary>
	/// The back end session: a client on Cfg.BaseUrl and the .AspNetAuth cookie of the last sign-in.
	/// </summary>
	public class ApiSession
	{
		public RestClient client;
		public string Cookie;
		public bool SdhLogin;
		public List<HeaderParameter> ResponseHeader;
		public List<Cookie> ResponseCookie;

		public ApiSession()
		{
			client = new RestClient(ChatM.Cfg.BaseUrl);
		}

		public ApiSession Clone() => (ApiSession)MemberwiseClone();

		public void SetRequestTambahan(RestRequest request)
		{
			if (!string.IsNullOrEmpty(Cookie))
				request.AddCookie(".AspNetAuth", Cookie, "/", new Uri(ChatM.Cfg.BaseUrl).Host);
		}
	}
}
