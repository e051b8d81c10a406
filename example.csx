// README example: sign in to the back end's replacement, then read this host and one tenant.
using BravoLin;
using BravoLin.Models;
ChatM.Cfg = new HostConfig { BaseUrl = "http://127.0.0.1:5080/", Username = "host-admin", Password = "host-secret" };
ChatM.ApiSession = new ApiSession();
var api = new Api();
Console.WriteLine("Login error: " + api.AutoLogin().Result.IsError);
ObsalinHost host = api.GetDetail(7, "host-key-7").Result.Data;
Console.WriteLine($"Host {host.Id} key {host.Key} version {host.Version}");
TenantDetail tenant = api.GetDetailTenant(101).Result.Data;
Console.WriteLine($"Tenant {tenant.TenantId} {tenant.TnNm}");
