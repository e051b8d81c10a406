/*
 * Keeps a chat manager executable, its shared library, per-channel agent executables, a WA Windows
 * service and a chat session program up to date, and starts and stops one host process per tenant
 * for the manager and for the session program. Two background threads poll on fixed intervals.
 * Each round compares a local version with the VersionName that GetDetailChannel returns, and when
 * the local one is lower it notifies clients, kills the affected processes and extracts a
 * downloaded zip. Started processes are recorded by tenant in ChatM.HostProcesses or
 * ChatM.HostProcessesSession, and the stop and update methods look up process ids there. Each
 * tenant's config is serialized to JSON, encoded with ConvertToBase64 and passed as the first
 * command-line argument, followed by the server port.
 */
using Fleck;
using Newtonsoft.Json;
using System.Diagnostics;
using Serilog;
using System.Threading.Channels;
using BravoLin;
using BravoLin.Models;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;
using System.Data;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using BravoLin.Models.WebsocketChatSession;
using static BravoLin.Models.WebsocketChatSession.ZipFileHelper;
using System.Diagnostics.Eventing.Reader;
using static BravoLin.ChatM;
using System.Data.SqlClient;


namespace JalteVik
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Runs the chat manager update loop on a background thread so the UI thread is never
        /// blocked. Each round checks in a fixed order: the WA service, then the manager executable
        /// (restarting live tenants if it changed), then the shared library, then the agents.
        /// IsUpdatingChatManager is true for the length of a round.
        /// </summary>
        public void StartCheckUpdateChatManager()
        {
            // Each call creates a new token source. A thread started by an earlier call keeps
            // watching the earlier token.
            CancellationTokenSourceUpdate = new CancellationTokenSource();
            CancellationToken token = CancellationTokenSourceUpdate.Token;
            int minute = 10;
            Log.Information("Starting Auto Update Chatmanager. Interval {0} minutes", minute);
            //minute idle
            Thread t = new Thread(delegate ()

            {
                while (true)
                {
                    // Cancellation is only checked here, before the sleep, so a cancel takes
                    // effect at the next pass after the current 10-minute sleep and round have
                    // finished.
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }
                    // The sleep comes first, so the first check runs 10 minutes after the loop
                    // starts, not at startup.
                    Thread.Sleep(TimeSpan.FromMinutes(minute));
                    IsUpdatingChatManager = true;
                    try
                    {
                        // Exceptions from the WA check are discarded here so the manager, shared
                        // and agent checks still run this round.
                        CheckUpdateWAService().Wait();
                    }
                    catch (Exception ex) { }
                    // True only when new manager binaries were extracted. In that case every
                    // non-expired tenant is started again. StartChatManager first stops any
                    // process still recorded for that tenant.
                    bool update = CheckUpdateChatManager().Result;
                    if (update)
                    {
                        foreach (ObsalinTenantUser tenant in ListTenantUsers)
                        {
                            // ExpireDate is compared against UTC time. An expired tenant is only
                            // logged and is not restarted.
                            if (DateTime.UtcNow > tenant.ExpireDate)
                            {
                                Log.Information("Tenant {0} is Expired. Expired = {1}", tenant.TnNm, tenant.ExpireDate);
                            }
                            else
                            {
                                StartChatManager(tenant).Wait();
                            }

                        }
                        // Gives the restarted tenants 10 seconds before the shared-library check
                        // can kill processes.
                        Task.Delay(TimeSpan.FromSeconds(10)).Wait();

                    }

                    CheckUpdateChatManagerShared().Wait();
                    Task.Delay(TimeSpan.FromSeconds(10)).Wait();
                    CheckUpdateChatManagerAgent().Wait();
                    IsUpdatingChatManager = false;
                }
            });
            t.IsBackground = true;
            t.Start();

        }

        /// <summary>
        /// Reads FileVersion from the executable at ChatM.Cfg.ChatManagerPath and compares it with
        /// the server's VersionName. Any exception, including null Data or a version string that
        /// Version cannot parse, is logged and returns false, so no restart follows.
        /// </summary>
        static async Task<bool> CheckUpdateChatManager()
        {
            try
            {
                Log.Information("Check Update ObsalinChatManager");
                RsApi<BravoLin.Models.Channel> ReqObsalinInfoNew = await new Api().GetDetailChannel(CurrentChatManager.Id);
                string appName = "ObsalinChatManager";
                FileVersionInfo ChatManagerExeDetail = FileVersionInfo.GetVersionInfo(ChatM.Cfg.ChatManagerPath);
                ObsalinChatManagerVersion = ChatManagerExeDetail.FileVersion;
                // Version compares each component numerically. For example, local "1.2.0" against
                // remote "1.10.0" compares 2 with 10 and gives a negative result, so an update
                // starts. A plain string comparison would have ordered them the other way.
                int result = new Version(ObsalinChatManagerVersion).CompareTo(new Version(ReqObsalinInfoNew.Data.VersionName));
                if (result < 0)
                {

                    Log.Information("Updating {0} from v{2} to v{1}", appName, ReqObsalinInfoNew.Data.VersionName, ObsalinChatManagerVersion);
                    // Every tenant's manager process is killed so the executable is not in use
                    // while the zip is extracted into ChatManagerBinPath. The list entries are
                    // left in place; the later StartChatManager call for each tenant finds its
                    // entry and removes it through StopChatManager.
                    foreach (ObsalinHostProcess item in ChatM.HostProcesses)
                    {
                        await KillProcessByIdAsync(item.ProcessId);
                    }
                    // The zip name joins Kd, "v" and VersionName. For example, Kd "ChatManager"
                    // with version "2.1.0" gives "ChatManagerv2.1.0.zip", saved under
                    // ChatManagerRootPath.
                    string FileZip = $"{ReqObsalinInfoNew.Data.Kd}v{ReqObsalinInfoNew.Data.VersionName}.zip";
                    await ChatM.DownloadZIP($"https://downloads.example/App/{FileZip}", Path.Combine(ChatManagerRootPath, FileZip), ChatManagerBinPath);
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Log.Error("CheckUpdateChatManager Error, {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Process.GetProcessesByName matches the name without an extension and returns an empty
        /// array when nothing is running. In that case nothing is killed. Each match is killed in
        /// turn by id.
        /// </summary>
        static async Task KillProcessByName(string name)
        {
            Process[] processes = Process.GetProcessesByName(name);
            foreach (Process process in processes)
            {
                await KillProcessByIdAsync(process.Id);
            }

        }

        /// <summary>
        /// Works only when ChatManagerShared.dll exists in ChatManagerAgentPath. If the file is
        /// missing, this returns false and nothing is downloaded. Connected managers receive
        /// "updatingChatManagerShared" before the kill and "updatedChatManagerShared" after
        /// extraction, each carrying the serialized channel data.
        /// </summary>
        static async Task<bool> CheckUpdateChatManagerShared()
        {
            try
            {
                Log.Information("Check Update ObsalinChatManagerShared");

                BravoLin.Api api = new BravoLin.Api();
                RsApi<BravoLin.Models.Channel> ReqObsalinInfoNew = await api.GetDetailChannel(CurrentChatManagerShared.Id);

                string fileName = "ChatManagerShared.dll";
                string chatManagerSharedPath = Path.Combine(ChatManagerAgentPath, fileName);
                if (File.Exists(chatManagerSharedPath))
                {
                    FileVersionInfo ChatManagerSharedDetail = FileVersionInfo.GetVersionInfo(chatManagerSharedPath);
                    ObsalinChatManagerSharedVersion = ChatManagerSharedDetail.FileVersion;
                    int result = new Version(ObsalinChatManagerSharedVersion).CompareTo(new Version(ReqObsalinInfoNew.Data.VersionName));
                    if (result < 0)
                    {
                        Log.Information("Updating {0} from v{2} to v{1}", ReqObsalinInfoNew.Data.Kd, ReqObsalinInfoNew.Data.VersionName, ObsalinChatManagerSharedVersion);
                        await SendAllMsgChatManager("updatingChatManagerShared", JsonConvert.SerializeObject(ReqObsalinInfoNew.Data));
                        // List.ForEach does not await an async lambda. These kills are started
                        // once per running channel key without being waited on, and the 3-second
                        // delay below comes before the download. With no running channels, no kill
                        // is issued at all.
                        ListRunningChannel.Keys.ToList().ForEach(async x =>
                        {
                            await KillProcessByName($"ChatManagerShared");
                        });

                        await Task.Delay(TimeSpan.FromSeconds(3));
                        // Unlike the manager zip, this name carries no version, so the same file
                        // name in ChatManagerRootPath is reused for every shared-library release.
                        string FileZip = $"{ReqObsalinInfoNew.Data.Kd}.zip";
                        await ChatM.DownloadZIP($"https://downloads.example/{FileZip}", Path.Combine(ChatManagerRootPath, FileZip), ChatManagerAgentPath);
                        await SendAllMsgChatManager("updatedChatManagerShared", JsonConvert.SerializeObject(ReqObsalinInfoNew.Data));
                        return true;
                    }

                    return false;
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.Error("CheckUpdateChatManagerShared Error, {0}", ex.Message);
                return false;
            }
        }



        /// <summary>
        /// Works only when an ObsalinWAService folder under ChatManagerAgentPath holds a "version"
        /// text file. Its trimmed content is the local version. New files are extracted into that
        /// folder, and then the Windows service is restarted so it loads them. Errors are logged
        /// and never rethrown.
        /// </summary>
        static async Task CheckUpdateWAService()
        {
            try
            {
                Log.Information("Check Update WA Service");
                string pathWAService = Path.Combine(ChatManagerAgentPath, "ObsalinWAService");
                if (Directory.Exists(pathWAService))
                {
                    string fileVersion = Path.Combine(pathWAService, "version");
                    if (File.Exists(fileVersion))
                    {
                        string WAServiceCurrentVersion = File.ReadAllText(fileVersion).Trim();

                        RsApi<BravoLin.Models.Channel> ReqObsalinInfoNew = await new Api().GetDetailChannel(1567);
                        // When the channel request reports an error, the check ends for this round
                        // with no download.
                        if (ReqObsalinInfoNew.IsError)
                        {
                            Log.Error("GetDetailChannel {0} Error {1}", "ObsalinWAService", ReqObsalinInfoNew.Data);
                        }
                        else
                        {
                            int result = new Version(WAServiceCurrentVersion).CompareTo(new Version(ReqObsalinInfoNew.Data.VersionName));
                            if (result < 0)
                            {
                                Log.Information("Updating {0} from v{2} to v{1}", ReqObsalinInfoNew.Data.Kd, ReqObsalinInfoNew.Data.VersionName, WAServiceCurrentVersion);

                                string FileZip = $"Obsalin{ReqObsalinInfoNew.Data.Kd}.zip";
                                await ChatM.DownloadZIP($"https://downloads.example/{FileZip}", Path.Combine(ChatManagerRootPath, FileZip), pathWAService);
                                // Restarts the service with a 10-second wait for each state
                                // change.
                                RestartService("ObsalinWaService", 10);
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Error("CheckUpdateChatManagerAgent Error, {0}", ex.Message);
            }
        }

        /// <summary>
        /// Stops the service only if it is running, then starts it. A service that is already
        /// stopped is simply started. If WaitForStatus times out, or the service cannot be opened
        /// or controlled, the exception is caught and written to the console, not to Serilog.
        /// </summary>
        static void RestartService(string serviceName, int timeoutSeconds)
        {
            try
            {
                using (ServiceController serviceController = new ServiceController(serviceName))
                {
                    if (serviceController.Status == ServiceControllerStatus.Running)
                    {
                        Console.WriteLine($"Stopping service: {serviceName}...");
                        serviceController.Stop();
                        serviceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(timeoutSeconds));
                    }

                    Console.WriteLine($"Starting service: {serviceName}...");
                    serviceController.Start();
                    serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(timeoutSeconds));

                    Console.WriteLine($"Service {serviceName} restarted successfully.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error restarting service '{serviceName}': {ex.Message}");
            }
        }

        /// <summary>
        /// Iterates a snapshot of the running channel ids, skipping ids in ignoreChannels and those
        /// whose channel data comes back null. The try block wraps the whole loop, so one exception
        /// ends the remaining agents for this round.
        /// </summary>
        static async Task CheckUpdateChatManagerAgent()
        {
            try
            {
                Log.Information("Check Update Agent ChatManager");
                foreach (long agentId in ListRunningChannel.Keys.ToList())
                {
                    if(ignoreChannels.Contains(agentId))
                        continue;
                    string name = ListRunningChannel[agentId];
                    RsApi<BravoLin.Models.Channel> ReqObsalinInfoNew = await new Api().GetDetailChannel(agentId);
                    if(ReqObsalinInfoNew.Data == null)
                        continue;
                    // The executable and zip names are built from the server's Kd. The process
                    // killed below is named from the dictionary value instead. For example, Kd
                    // "Bot" looks for ObsalinBot.exe and downloads ObsalinBot.zip.
                    string fileName = $"Obsalin{ReqObsalinInfoNew.Data.Kd}.exe";
                    string agentPath = Path.Combine(ChatManagerAgentPath, fileName);
                    string FileZip = $"Obsalin{ReqObsalinInfoNew.Data.Kd}.zip";
                    if (File.Exists(agentPath))
                    {
                        FileVersionInfo agentFileDetail = FileVersionInfo.GetVersionInfo(agentPath);

                        if (agentFileDetail != null)
                        {
                            // Updates only when the file's version is lower than VersionName.
                            // Equal or higher versions are left alone.
                            int result = new Version(agentFileDetail.FileVersion).CompareTo(new Version(ReqObsalinInfoNew.Data.VersionName));
                            if (result < 0)
                            {
                                Log.Information("Updating Agent {0} from v{2} to v{1}", ReqObsalinInfoNew.Data.Kd, ReqObsalinInfoNew.Data.VersionName, agentFileDetail.FileVersion);
                                await SendAllMsgChatManager("updatingAgent", JsonConvert.SerializeObject(ReqObsalinInfoNew.Data));
                                // Kills the running agent before extraction. The 3-second delay
                                // comes before the files are overwritten.
                                await KillProcessByName($"Obsalin{name}");
                                await Task.Delay(TimeSpan.FromSeconds(3));
                                await ChatM.DownloadZIP($"https://downloads.example/{FileZip}", Path.Combine(ChatManagerRootPath, FileZip), ChatManagerAgentPath);
                                await SendAllMsgChatManager("updatedAgent", JsonConvert.SerializeObject(ReqObsalinInfoNew.Data));
                            }
                        }

                    }
                    else
                    {
                        // A missing executable is downloaded and extracted with no version
                        // comparison and no notification to connected managers.
                        await ChatM.DownloadZIP($"https://downloads.example/{FileZip}", Path.Combine(ChatManagerRootPath, FileZip), ChatManagerAgentPath);
                    }


                }
            }
            catch (Exception ex)
            {
                Log.Error("CheckUpdateChatManagerAgent Error, {0}", ex.Message);
            }
        }

        /// <summary>
        /// Writes the config as {tenantId}.json in ChatM.PathSession, replacing any earlier file
        /// for that tenant. A failure is only printed to the console, so the caller cannot tell
        /// that the save failed.
        /// </summary>
        static void SaveSessionChatManager(long tenantId, BravoLin.Models.ChatManagerConfigs config)
        {
            try
            {
                string json = JsonConvert.SerializeObject(config);
                string fileName = $"{tenantId}.json";
                string filePath = Path.Combine(ChatM.PathSession, fileName);
                File.WriteAllText(filePath, json);
                Console.WriteLine($"Config saved.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error save config: {ex.Message}");
            }
        }

        /// <summary>
        /// Takes the credentials from the tenant, putting PasswordHash into Password, and the
        /// endpoints from ChatM.Cfg. GetAgentPort is called again on every build.
        /// </summary>
        static BravoLin.Models.ChatManagerConfigs BuildConfig(ObsalinTenantUser tenantUser)
        {
            var config = new BravoLin.Models.ChatManagerConfigs();

            config.UserName = tenantUser.Username;
            config.Password = tenantUser.PasswordHash;
            config.BaseUrl = ChatM.Cfg.BaseUrl;
            config.Agent_Port = GetAgentPort();
            config.ObsalinWaUrl = ChatM.Cfg.Whatsapp_Domain;
            config.Rabbit_Domain = ChatM.Cfg.Rabbit_Domain;
            config.Rabbit_HostName = ChatM.Cfg.Rabbit_HostName;



            return config;
        }
        /// <summary>
        /// Keeps at most one recorded manager process per tenant by stopping an existing one first.
        /// A null TenantId makes .Value throw, which lands in the catch, so no process is started
        /// or recorded. The record is added only after Start succeeds. The Exited handler refreshes
        /// the UI but does not remove the record; only StopChatManager removes it.
        /// </summary>
        private async Task StartChatManager(ObsalinTenantUser tenantUser, bool debugMode = false)
        {
            try
            {
                ObsalinHostProcess oldprocess = ChatM.HostProcesses.FirstOrDefault(x => x.TenantId == tenantUser.TenantId);
                if (oldprocess != null)
                {
                    await StopChatManager(tenantUser);
                }

                ObsalinHostProcess obsalinProcess = new ObsalinHostProcess();
                obsalinProcess.TenantId = tenantUser.TenantId.Value;
                obsalinProcess.TennantName = tenantUser.TnNm;

                var config = BuildConfig(tenantUser);

                string configStr = JsonConvert.SerializeObject(config);

                string config64 = ConvertToBase64(configStr);
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = $"{ChatM.Cfg.ChatManagerPath}",
                    WorkingDirectory = GetParentDirectory(ChatM.Cfg.ChatManagerPath),
                    UseShellExecute = true,
                    CreateNoWindow = false,
                    WindowStyle = ProcessWindowStyle.Minimized
                };

                // Arguments are the encoded config, then ServerPort, then an optional "debug",
                // each in double quotes.
                startInfo.Arguments = $"\"{config64}\"";
                startInfo.Arguments += $" \"{ServerPort}\"";
                if (debugMode)
                {
                    startInfo.Arguments += " \"debug\"";
                }
                var process = new Process();
                process.StartInfo = startInfo;

                // Exited is raised only when EnableRaisingEvents is set before the process ends.
                process.EnableRaisingEvents = true;
                process.Exited += (sender, e) =>
                {
                    // Exited fires on a thread-pool thread, so Invoke moves UpdateRichBox onto the
                    // form's UI thread.
                    Invoke(new Action(UpdateRichBox));
                };

                process.Start();


                Invoke(new Action(UpdateRichBox));
                Log.Information("Running tenant {0}", $"{tenantUser.TenantId} - {tenantUser.TnNm}");
                obsalinProcess.ProcessId = process.Id;
                ChatM.HostProcesses.Add(obsalinProcess);
                updateLabel(ToolLabel.Chat, $"{ChatM.HostProcesses.Count}");
                // This 1-second pause spaces out consecutive starts when the update loop restarts
                // every tenant.
                await Task.Delay(TimeSpan.FromSeconds(1));
            }
            catch (Exception ex)
            {
                Log.Error("Error starting {0}, {1}", tenantUser.TnNm, ex.Message);
            }
        }

        /// <summary>
        /// Kills the first non-null record for the tenant, removes it and refreshes the Chat label
        /// with the remaining count. When there is no record, the method only logs, so calling it
        /// twice is harmless.
        /// </summary>
        private async Task StopChatManager(ObsalinTenantUser tenantUser)
        {
            try
            {
                ObsalinHostProcess process = ChatM.HostProcesses.FirstOrDefault(x => x is not null && x.TenantId == tenantUser.TenantId);

                if (process != null)
                {
                    await KillProcessByIdAsync(process.ProcessId);
                    ChatM.HostProcesses.Remove(process);
                    updateLabel(ToolLabel.Chat, $"{ChatM.HostProcesses.Count}");
                    Log.Information("Stopping {0}", tenantUser.TnNm);
                }
                else
                {
                    Log.Information("{0} Already Stopped", tenantUser.TnNm);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error stopping {0}, {1}", tenantUser.TnNm, ex.Message);
            }
        }

        /// <summary>
        /// Starts an external updater and returns at once; the tenant restarts happen later in the
        /// Exited handler. The parent directory is everything before the first case-sensitive "Bin"
        /// in ChatSessionPath. For example, "C:\Apps\Session\Bin\ObsalinChatSession.exe" gives
        /// "C:\Apps\Session\".
        /// </summary>
        public void PerformUpdateChatSession(string version)
        {
            try
            {

                string chatSessionParentDir = ChatM.Cfg.ChatSessionPath.Split(new[] { "Bin" }, StringSplitOptions.None)[0];
                string updaterPath = Path.Combine(Path.Combine(chatSessionParentDir, "Update"), "ObsalinUpdater.exe");
                // Quotes are stripped from the version for the zip name, so a value of "3.0.1"
                // wrapped in quotes gives ObsalinChatSessionv3.0.1.zip in the Update folder.
                string zipFilePath = Path.Combine(Path.Combine(chatSessionParentDir, "Update"), $"ObsalinChatSessionv{version.Replace("\"", "")}.zip");
                string nameExeExtract = "ObsalinChatSession.exe";


                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    WorkingDirectory = chatSessionParentDir,
                    FileName = updaterPath,
                    UseShellExecute = true,
                    RedirectStandardOutput = false,
                    CreateNoWindow = false,
                    WindowStyle = ProcessWindowStyle.Normal
                };

                // The updater receives three arguments in this order: the executable name to
                // extract, the zip path and the target directory.
                startInfo.Arguments = $"\"{nameExeExtract}\"";
                startInfo.Arguments += $" \"{zipFilePath}\"";
                startInfo.Arguments += $" \"{chatSessionParentDir}\"";
                var process = new Process();
                process.StartInfo = startInfo;
                process.EnableRaisingEvents = true;



                // Runs when the updater exits, whatever its exit code. It records the version
                // exactly as passed and starts sessions for non-expired tenants, but only when
                // LoadChatSession is true.
                process.Exited += async (object sender, EventArgs e) =>
                {
                    ObsalinChatSessionVersion = version;
                    Log.Information("Done Updating {0} to v{1}", "ObsalinChatSession", version);
                    foreach (ObsalinTenantUser tenant in ListTenantUsers)
                    {
                        if (DateTime.UtcNow > tenant.ExpireDate)
                        {
                            Log.Information("Tenant {0} is Expired. Expired = {1}", tenant.TnNm, tenant.ExpireDate);
                        }
                        else
                        {
                            if (ChatM.Cfg.LoadChatSession == true)
                            {
                                await StartChatSession(tenant);
                            }
                        }

                    }
                };
                process.Start();
            }
            catch (Exception ex)
            {
                Log.Error("PerformUpdateChatSession Error, {0}", ex.Message);
            }
        }

        /// <summary>
        /// Checks the chat session version hourly on a background thread, which does not keep the
        /// application alive. As in the manager loop, the first check comes after the first
        /// 60-minute sleep, and a cancel is seen only after the sleep in progress ends.
        /// </summary>
        public static void StartCheckUpdateChatSession()
        {
            CancellationTokenSourceUpdateCs = new CancellationTokenSource();
            CancellationToken token = CancellationTokenSourceUpdateCs.Token;
            //menit idle
            Thread t = new Thread(delegate ()

            {
                while (true)
                {
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }
                    Thread.Sleep(TimeSpan.FromMinutes(60));
                    CheckUpdateChatSession().Wait();
                }
            });
            t.IsBackground = true;
            t.Start();

        }

        /// <summary>
        /// Only signals the token. The loop exits at its next check, which can be up to an hour
        /// later. It does not wait for the thread to finish.
        /// </summary>
        public static void StopCheckUpdateChatSession()
        {
            try
            {
                if (CancellationTokenSourceUpdateCs != null)
                    CancellationTokenSourceUpdateCs.Cancel();
            }
            catch (Exception ex)
            {
                Log.Error("StopCheckUpdateChatSession Error, {0}", ex.Message);
            }
        }

        /// <summary>
        /// Compares the stored ObsalinChatSessionVersion, not a file version, with the server's
        /// version. When an update is due, the first connected session socket receives an
        /// "updateInduk" command, and then every other tenant's session process is killed. Killed
        /// records stay in HostProcessesSession.
        /// </summary>
        static async Task<bool> CheckUpdateChatSession()
        {
            try
            {
                Log.Information("Check Update ObsalinChatSession");
                RsApi<BravoLin.Models.Channel> ReqObsalinInfoNew = await new Api().GetDetailChannel(CurrentChatSession.Id);
                string appName = "ObsalinChatSession";
                int result = new Version(ObsalinChatSessionVersion).CompareTo(new Version(ReqObsalinInfoNew.Data.VersionName));
                if (result < 0)
                {

                    // With no connected sockets, this yields a pair with Key 0 and a null Value.
                    // Send then throws, the catch returns false and no process is killed.
                    KeyValuePair<long, IWebSocketConnection> socketInduk = allChatSessionSockets.FirstOrDefault();

                    // Built before the command is sent. It excludes null records and the process
                    // of the tenant whose socket receives the command.
                    List<ObsalinHostProcess> listKilled = ChatM.HostProcessesSession.Where(x => x != null && x.TenantId != socketInduk.Key).ToList();


                    MessageChatSession msgUpdate = new MessageChatSession()
                    {
                        tenantId = socketInduk.Key,
                        cmd = "updateInduk",
                        data = ""
                    };
                    Log.Information("Updating {0} from v{2} to v{1}", appName, ReqObsalinInfoNew.Data.VersionName, ObsalinChatSessionVersion);
                    // The message is serialized to JSON and then encoded, the same encoding used
                    // for process config arguments.
                    await socketInduk.Value.Send(ConvertToBase64(JsonConvert.SerializeObject(msgUpdate)));

                    foreach (ObsalinHostProcess item in listKilled)
                    {
                        await KillProcessByIdAsync(item.ProcessId);
                    }
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.Error("CheckUpdateChatSession Error, {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Smaller than the manager config. It carries credentials, BaseUrl and the Rabbit host
        /// name, but no agent port, WA URL or Rabbit domain.
        /// </summary>
        static ChatSessionConfig BuildConfigChatSession(ObsalinTenantUser tenantUser)
        {
            var config = new ChatSessionConfig();

            config.Username = tenantUser.Username;
            config.Password = tenantUser.PasswordHash;
            config.BaseUrl = ChatM.Cfg.BaseUrl;
            config.Rabbit_HostName = ChatM.Cfg.Rabbit_HostName;


            return config;
        }
        /// <summary>
        /// Follows the same steps as StartChatManager, but uses ChatSessionPath, ServerSessionPort,
        /// HostProcessesSession and the Session label. It waits 2 seconds after each start.
        /// </summary>
        private async Task StartChatSession(ObsalinTenantUser tenantUser, bool debugMode = false)
        {
            try
            {
                ObsalinHostProcess oldprocess = ChatM.HostProcessesSession.FirstOrDefault(x => x.TenantId == tenantUser.TenantId);
                if (oldprocess != null)
                {
                    await StopChatSession(tenantUser);
                }

                ObsalinHostProcess obsalinProcess = new ObsalinHostProcess();
                obsalinProcess.TenantId = tenantUser.TenantId.Value;
                obsalinProcess.TennantName = tenantUser.TnNm;

                var config = BuildConfigChatSession(tenantUser);

                string configStr = JsonConvert.SerializeObject(config);

                string config64 = ConvertToBase64(configStr);
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = $"{ChatM.Cfg.ChatSessionPath}",
                    WorkingDirectory = GetParentDirectory(ChatM.Cfg.ChatSessionPath),
                    UseShellExecute = true,
                    CreateNoWindow = false,
                    WindowStyle = ProcessWindowStyle.Minimized
                };

                startInfo.Arguments = $"\"{config64}\"";
                startInfo.Arguments += $" \"{ServerSessionPort}\"";
                if (debugMode)
                {
                    startInfo.Arguments += " \"debug\"";
                }
                var process = new Process();
                process.StartInfo = startInfo;

                process.EnableRaisingEvents = true;
                process.Exited += (sender, e) =>
                {
                    Invoke(new Action(UpdateRichBox));
                };

                process.Start();


                Invoke(new Action(UpdateRichBox));
                Log.Information("Running ChatSession tenant {0}", $"{tenantUser.TenantId} - {tenantUser.TnNm}");
                obsalinProcess.ProcessId = process.Id;
                ChatM.HostProcessesSession.Add(obsalinProcess);
                updateLabel(ToolLabel.Session, $"{ChatM.HostProcessesSession.Count}");
                await Task.Delay(TimeSpan.FromSeconds(2));
            }
            catch (Exception ex)
            {
                Log.Error("Error starting {0}, {1}", tenantUser.TnNm, ex.Message);
            }
        }

        /// <summary>
        /// Same lookup, kill and remove steps as StopChatManager, applied to HostProcessesSession
        /// and the Session label.
        /// </summary>
        private async Task StopChatSession(ObsalinTenantUser tenantUser)
        {
            try
            {
                ObsalinHostProcess process = ChatM.HostProcessesSession.FirstOrDefault(x => x is not null && x.TenantId == tenantUser.TenantId);

                if (process != null)
                {
                    await KillProcessByIdAsync(process.ProcessId);
                    ChatM.HostProcessesSession.Remove(process);
                    updateLabel(ToolLabel.Session, $"{ChatM.HostProcessesSession.Count}");
                    Log.Information("Stopping {0}", tenantUser.TnNm);
                }
                else
                {
                    Log.Information("{0} Already Stopped", tenantUser.TnNm);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error stopping {0}, {1}", tenantUser.TnNm, ex.Message);
            }
        }


        /// <summary>
        /// Appends six button columns in the order Chat, Session, Start, Stop, Debug, Restart.
        /// Because UseColumnTextForButtonValue is set, each row's button shows the column Text. The
        /// Name is what code handling clicks can match on.
        /// </summary>
        private void AddActionButtonsToGrid()
        {
            #region Chat
            var chatButtonColumn = new DataGridViewButtonColumn();
            chatButtonColumn.Name = "Chat";
            chatButtonColumn.Text = "Chat";
            chatButtonColumn.UseColumnTextForButtonValue = true;
            tenantsGrid.Columns.Add(chatButtonColumn);
            #endregion

            #region ChatSession
            var ChatSessionButtonColumn = new DataGridViewButtonColumn();
            ChatSessionButtonColumn.Name = "Session";
            ChatSessionButtonColumn.Text = "Session";
            ChatSessionButtonColumn.UseColumnTextForButtonValue = true;
            tenantsGrid.Columns.Add(ChatSessionButtonColumn);
            #endregion

            #region Start
            // Add "Start" button column
            var startButtonColumn = new DataGridViewButtonColumn();
            startButtonColumn.Name = "Start";
            startButtonColumn.Text = "Start";
            startButtonColumn.UseColumnTextForButtonValue = true;
            tenantsGrid.Columns.Add(startButtonColumn);
            #endregion

            #region Stop
            // Add "Stop" button column
            var stopButtonColumn = new DataGridViewButtonColumn();
            stopButtonColumn.Name = "Stop";
            stopButtonColumn.Text = "Stop";
            stopButtonColumn.UseColumnTextForButtonValue = true;
            tenantsGrid.Columns.Add(stopButtonColumn);
            #endregion

            #region Debug
            // Add "Debug" button column
            var debugButtonColumn = new DataGridViewButtonColumn();
            debugButtonColumn.Name = "Debug";
            debugButtonColumn.Text = "Debug";
            debugButtonColumn.UseColumnTextForButtonValue = true;
            tenantsGrid.Columns.Add(debugButtonColumn);
            #endregion

            #region Restart
            // Add "Restart" button column
            var restartButtonColumn = new DataGridViewButtonColumn();
            restartButtonColumn.Name = "Restart";
            restartButtonColumn.Text = "Restart";
            restartButtonColumn.UseColumnTextForButtonValue = true;
            tenantsGrid.Columns.Add(restartButtonColumn);
            #endregion
        }
    }
}
