using BravoLin;
using BravoLin.Models;
using BravoLin.Models.WebsocketChatManager;
using BravoLin.Models.WebsocketChatSession;
using Fleck;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client.Events;
using Serilog;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace JalteVik;

public enum ToolLabel
{
    Tenants,
    Chat,
    Session
}

public partial class Form1 : Form
{
    private int Step;
    private static int totalChatSession = 0;

    public Form1()
    {
        InitializeComponent();
        AddActionButtonsToGrid();
        tenantsGrid.DataSource = ListTenantUsers;
    }

    /// <summary>
    /// Start-up on its own thread: log, settings, sign-in, channels, tenants, the WebSocket servers,
    /// the tenants' processes, RabbitMQ, host stats and the update loops.
    /// </summary>
    private void Init()
    {
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(Path.Combine(ChatM.PathLogs, "ObsalinHost-.log"), rollingInterval: RollingInterval.Day)
            .CreateLogger();
        Log.Information("Starting {0} v{1}", ChatM.Name, ChatM.Version);
        ChatM.Cfg = JsonConvert.DeserializeObject<HostConfig>(File.ReadAllText(ChatM.PathConfig));
        ChatM.ApiSession = new ApiSession();
        ChatManagerBinPath = GetParentDirectory(ChatM.Cfg.ChatManagerPath);
        ChatManagerRootPath = GetParentDirectory(ChatManagerBinPath);
        ChatManagerAgentPath = Path.Combine(ChatManagerRootPath, "Agent");
        ObsalinChatSessionVersion = FileVersionInfo.GetVersionInfo(ChatM.Cfg.ChatSessionPath).FileVersion;

        Api api = new Api();
        while (api.AutoLogin().Result.IsError)
        {
            Log.Error("Login failed, relogin");
            Invoke(new Action(LogReloginUI));
            LogReloginCountdown();
        }
        Invoke(new Action(LogReconnectUI));
        Log.Information("Logged in as {0}", ChatM.Cfg.Username);

        List<BravoLin.Models.Channel> channels = api.GetChannel().Result.Data ?? new List<BravoLin.Models.Channel>();
        CurrentChatManager = channels.FirstOrDefault(x => x.Kd == "ObsalinChatManager");
        CurrentChatManagerShared = channels.FirstOrDefault(x => x.Kd == "ChatManagerShared");
        CurrentChatSession = channels.FirstOrDefault(x => x.Kd == "ObsalinChatSession");
        foreach (BravoLin.Models.Channel agent in channels.Where(x => x.Kt == "Agent"))
        {
            ListRunningChannel[agent.Id] = agent.Kd;
        }

        List<ObsalinTenantUser> tenants = api.GetTenant(ChatM.Cfg.Id, ChatM.Cfg.Key).Result.Data ?? new List<ObsalinTenantUser>();
        Invoke(new Action(() => tenants.ForEach(ListTenantUsers.Add)));
        updateLabel(ToolLabel.Tenants, $"{ListTenantUsers.Count}");

        new WebSocketServer($"ws://127.0.0.1:{ServerPort}").Start(SetOnOpenChatManagerSocket);
        ServerSessionPort = GetAgentPort();
        new WebSocketServer($"ws://127.0.0.1:{ServerSessionPort}").Start(SetOnOpenChatSessionSocket);
        CashierWebSocket.Start(ChatM.Cfg.Cashier_Port);

        foreach (ObsalinTenantUser tenant in tenants)
        {
            if (DateTime.UtcNow > tenant.ExpireDate)
            {
                Log.Information("Tenant {0} is Expired. Expired = {1}", tenant.TnNm, tenant.ExpireDate);
                continue;
            }
            StartChatManager(tenant).Wait();
            if (ChatM.Cfg.LoadChatSession == true)
            {
                totalChatSession++;
                StartChatSession(tenant).Wait();
            }
        }

        InitRabbitReceiver();

        new Thread(() =>
        {
            while (AutoUpdateStats)
            {
                Thread.Sleep(TimeSpan.FromSeconds(UpdateStatsInterval));
                api.UpdateStats(ChatM.Cfg.Id, ChatM.Cfg.Key, new ObsalinHost()
                {
                    Version = ChatM.Version,
                    TenantCount = ListTenantUsers.Count,
                    ChatManagerCount = ChatM.HostProcesses.Count,
                    ChatSessionCount = ChatM.HostProcessesSession.Count
                }).Wait();
            }
        }) { IsBackground = true }.Start();

        StartCheckUpdateChatManager();
        StartCheckUpdateChatSession();
        StartCheckUpdateInduk();
    }

    public void updateLabel(ToolLabel label, string text)
    {
        if (InvokeRequired)
        {
            Invoke(new Action(() => updateLabel(label, text)));
            return;
        }
        ToolStripLabel toolLabel = label == ToolLabel.Tenants ? toolStripLabelTenants
            : label == ToolLabel.Chat ? toolStripLabelChat : toolStripLabelSession;
        toolLabel.Text = $"{label}: {text}";
        UpdateRichBox();
    }

    private void UpdateRichBox()
    {
        StringBuilder lines = new StringBuilder();
        foreach (var (process, name) in ChatM.HostProcesses.Select(x => (x, "ChatManager"))
            .Concat(ChatM.HostProcessesSession.Select(x => (x, "ChatSession"))).ToList())
        {
            string state = "exited";
            try
            {
                state = Process.GetProcessById(process.ProcessId).HasExited ? "exited" : "running";
            }
            catch (ArgumentException) { }
            lines.AppendLine($"{process.TenantId} - {process.TennantName} : {name} pid {process.ProcessId} {state}");
        }
        richTextBoxProcesses.Text = lines.ToString();
    }

    private static string CheckPath(string path)
    {
        Directory.CreateDirectory(path);
        return path;
    }

    private static string GetParentDirectory(string path) => Path.GetDirectoryName(path);

    /// <summary>A loopback TCP port that is free now.</summary>
    private static int GetAgentPort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string ConvertToBase64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    private static string ConvertObjectToBase64(object value) => ConvertToBase64(JsonConvert.SerializeObject(value));

    /// <summary>True when the text parses as T with no member that T lacks.</summary>
    private static bool TryParseJson<T>(string text)
    {
        try
        {
            JsonConvert.DeserializeObject<T>(text, new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Error });
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static string GetMemberNameFromString(string json) => (string)JObject.Parse(json)["member_name"];

    private static int GetDurationCountDown(int start, int state) => start * Math.Min(state, reconnectCountdownStateMax);

    /// <summary>Kills the process; one that is already gone counts as killed.</summary>
    private static async Task<bool> KillProcessByIdAsync(int processId)
    {
        try
        {
            Process process = Process.GetProcessById(processId);
            process.Kill();
            await Task.Run(() => process.WaitForExit(10000));
        }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
        return true;
    }

    private static void KillAllProcess()
    {
        foreach (ObsalinHostProcess process in ChatM.HostProcesses.Concat(ChatM.HostProcessesSession).ToList())
        {
            KillProcessByIdAsync(process.ProcessId).Wait();
        }
    }

    private static void FocusToProcessWindow(int processId)
    {
        try
        {
            Microsoft.VisualBasic.Interaction.AppActivate(processId);
        }
        catch (Exception ex)
        {
            Log.Error("FocusToProcessWindow {0} Error, {1}", processId, ex.Message);
        }
    }

    /// <summary>Counts reconnectProgress up once a second to the current countdown, then connects again.</summary>
    private void ReconnectRabbitMQ()
    {
        new Thread(() =>
        {
            int duration = GetDurationCountDown(reconnectCountdownDurationStart, reconnectCountdownState);
            Log.Information("RabbitMQ reconnect in {0}s", duration);
            while (reconnectProgress < duration)
            {
                Thread.Sleep(1000);
                reconnectProgress++;
            }
            reconnectRabbit = false;
            InitRabbitReceiver();
        }) { IsBackground = true }.Start();
    }

    private async Task Tenant_Starting(ObsalinTenantUser tenant)
    {
        int index = ListTenantUsers.ToList().FindIndex(x => x.TenantId == tenant.TenantId && x.UserId == tenant.UserId);
        if (index != -1)
            ListTenantUsers[index] = tenant;
        else
            ListTenantUsers.Add(tenant);
        updateLabel(ToolLabel.Tenants, $"{ListTenantUsers.Count}");
        await StartChatManager(tenant);
        if (ChatM.Cfg.LoadChatSession == true)
        {
            await StartChatSession(tenant);
        }
    }

    private async Task Tenant_Expired(ObsalinTenantUser tenant)
    {
        int index = ListTenantUsers.ToList().FindIndex(x => x.UserId == tenant.UserId && x.TenantId == tenant.TenantId);
        if (index != -1)
        {
            await StopChatManager(tenant);
            await StopChatSession(tenant);
            foreach (var expiredTenant in ListTenantUsers.Where(x => x.UserId == tenant.UserId && x.TenantId == tenant.TenantId).ToList())
            {
                ListTenantUsers.Remove(expiredTenant);
            }
            ListTenantUsers.ResetBindings();
            updateLabel(ToolLabel.Tenants, $"{ListTenantUsers.Count}");
            Log.Information("Tenant {0} is Expired. Expired = {1}", tenant.TnNm, tenant.ExpireDate);
        }
    }

    private static T FromBase64<T>(string message) =>
        JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(Convert.FromBase64String(message)));

    private void ChatManagerOnMessage(IWebSocketConnection socket, string message)
    {
        MessageChatManager msg = FromBase64<MessageChatManager>(message);
        allChatManagerSockets[msg.tenantId] = socket;
        Log.Information("ChatManager {0} : {1}", msg.tenantId, msg.cmd);
    }

    private void ChatSessionOnMessage(IWebSocketConnection socket, string message)
    {
        MessageChatSession msg = FromBase64<MessageChatSession>(message);
        Log.Information("ChatSession {0} : {1}", msg.tenantId, msg.cmd);
        if (msg.cmd == "updateInduk")
        {
            PerformUpdateChatSession(msg.data);
        }
    }

    /// <summary>Downloads and applies the host's own update when the back end has a newer version.</summary>
    private async Task CheckUpdateInduk()
    {
        try
        {
            Log.Information("Check Update {0}", ChatM.Name);
            RsApi<List<BravoLin.Models.Channel>> channels = await new Api().GetChannel();
            BravoLin.Models.Channel induk = channels.Data?.FirstOrDefault(x => x.Kd == ChatM.Name);
            if (induk == null || new Version(ChatM.Version).CompareTo(new Version(induk.VersionName)) >= 0)
                return;
            Log.Information("Updating {0} from v{2} to v{1}", induk.Kd, induk.VersionName, ChatM.Version);
            CheckPath(ChatM.PathUpdate);
            ObsalinAutoUpdate.PerformDownloadUpdate($"https://downloads.example/App/{induk.Kd}v{induk.VersionName}.zip",
                (progress, downloaded, totalDownloaded, speedDownload) => Invoke(new Action(() =>
                {
                    toolStripLabelProgressBar.Visible = true;
                    toolStripProgressBar.Visible = true;
                    toolStripLabelProgressBar.Text = $"Update {downloaded} / {totalDownloaded} ({speedDownload})";
                    toolStripProgressBar.Value = progress;
                })),
                (sender, e) => ObsalinAutoUpdate.ApplyUpdate(induk.VersionName, (isError, message) =>
                {
                    Log.Information("ApplyUpdate {0} : {1}", induk.VersionName, message);
                    if (isError)
                        return;
                    ChatM.Version = induk.VersionName;
                    KillAllProcess();
                    ObsalinAutoUpdate.PerformUpdate();
                    Environment.Exit(0);
                }));
        }
        catch (Exception ex)
        {
            Log.Error("CheckUpdateInduk Error, {0}", ex.Message);
        }
    }
}
