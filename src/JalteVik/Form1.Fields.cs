/*
 * Holds the static state that the form's other parts share: listening ports, component versions
 * and paths, channel and account caches, reconnect counters, cancellation sources and maps from
 * IDs to open WebSocket connections. It wires the Fleck callbacks for chat manager and chat
 * session sockets so those maps track connections as they open and close, and passes each message
 * to its handler. When every expected chat session has connected within five minutes of start, it
 * triggers a session update check. It also switches the status strip between log view and a
 * relogin countdown, and runs the manager update check hourly.
 */
using Fleck;
using JalteVik.Helper;
using BravoLin;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RestSharp;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Windows.Forms;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace JalteVik;

public partial class Form1 : Form
{
    /// <summary>
    /// Set once when the type initializes and used as the start time for the five-minute window in
    /// which a full set of session connections triggers an update check.
    /// </summary>
    private static DateTime InitTime = DateTime.UtcNow;

    #region Define Unique Host Port
    /// <summary>
    /// Computed once, at static initialization, by GetAgentPort.
    /// </summary>
    private static int ServerPort = GetAgentPort();

    /// <summary>
    /// Chat Session Server Port
    /// </summary>
    private static int ServerSessionPort = 0;
    #endregion

    private static string ObsalinChatManagerVersion = "";
    private static string ObsalinChatManagerSharedVersion = "";
    private static string ObsalinChatSessionVersion = "";

    private static string ChatManagerBinPath = "";
    private static string ChatManagerAgentPath = "";
    private static string ChatManagerRootPath = "";


    private static BravoLin.Models.Channel CurrentChatManager = null;
    private static BravoLin.Models.Channel CurrentChatManagerShared = null;
    private static BravoLin.Models.Channel CurrentChatSession = null;


    public static AutoUpdate ObsalinAutoUpdate = new AutoUpdate();

    private static BindingList<BravoLin.Models.ObsalinTenantUser> ListTenantUsers = new BindingList<BravoLin.Models.ObsalinTenantUser>();


    private static Dictionary<long, List<BravoLin.Models.Account>> ListChannelAccount = new Dictionary<long, List<BravoLin.Models.Account>>();

    private static Dictionary<long, string> ListRunningChannel = new Dictionary<long, string>();

    // ChatManager's Allsockets
    private static Dictionary<long, IWebSocketConnection> allChatManagerSockets =
                new Dictionary<long, IWebSocketConnection>();

    /// <summary>
    /// Keyed by tenant ID from the connection cookie; the session open and close handlers lock on
    /// this dictionary itself.
    /// </summary>
    private static Dictionary<long, IWebSocketConnection> allChatSessionSockets =
                new Dictionary<long, IWebSocketConnection>();


    private static bool initializedChatManager = false;

    public static bool AutoUpdateStats = true;           // True, auto get host information and update to server
    public static int UpdateStatsInterval = 5;           // Sent Update HostStats to server interval in second

    private static bool reconnectRabbit = false;
    public static int reconnectCountdownDurationStart = 8;
    public static int reconnectCountdownStateMax = 6;
    // Multiply countdown duration with reconnectCountdownState
    // every failed reconnection we can wait longer for every failed reconnection
    // Once success reset to 1 and reset reconnectProgress to 0
    public static int reconnectCountdownState = 1;
    public static int reconnectProgress = 0;

    private static CancellationTokenSource CancellationTokenSourceUpdate = new CancellationTokenSource();
    private static bool IsUpdatingChatManager = false;
    public static List<long> ignoreChannels = new() { 1557, 1530, 19 };

    private static CancellationTokenSource CancellationTokenSourceUpdateCs = new CancellationTokenSource();



    #region UI Events
    /// <summary>
    /// Restores the log view by hiding the progress label and bar, undoing LogReloginUI.
    /// </summary>
    private void LogReconnectUI()
    {
        toolStripLabelProgressBar.Visible = false;
        toolStripLabelProgressBar.Enabled = false;
        toolStripLabelLogs.Visible = true;
        toolStripProgressBar.Visible = false;
        toolStripProgressBar.Enabled = false;
    }

    private void SetOnOpenChatManagerSocket(IWebSocketConnection socket)
    {
        socket.OnOpen = () => { };
        socket.OnClose = () =>
        {
            // The map is keyed by ID, so the closing socket is found by searching the values; 0
            // means no match, so a socket stored under key 0 would never be removed.
            long chatManagerId = 0;
            foreach (var loSocket in allChatManagerSockets.ToList())
            {
                if (loSocket.Value == socket)
                {
                    chatManagerId = loSocket.Key;
                    break;
                }
            }

            if (chatManagerId != 0)
            {
                allChatManagerSockets.Remove(chatManagerId);
            }
        };
        // Passes each incoming text message, together with the socket it came on, to
        // ChatManagerOnMessage.
        socket.OnMessage = message => ChatManagerOnMessage(socket, message);
    }

    private void SetOnOpenChatSessionSocket(IWebSocketConnection socket)
    {
        socket.OnOpen = () =>
        {
            if (socket.ConnectionInfo.Cookies != null)
            {
                if (socket.ConnectionInfo.Cookies.ContainsKey("tenantId"))
                {
                    // long.Parse throws if the cookie is not a number, and the socket is then not
                    // registered.
                    long tenantId = long.Parse(socket.ConnectionInfo.Cookies["tenantId"]);
                    int totalConnected;
                    // Sessions open and close their sockets on the server's threads at the same time.
                    lock (allChatSessionSockets)
                    {
                        // A tenant that reconnects replaces its old socket. When the old socket
                        // later closes, the search by value no longer finds it, so the new entry
                        // stays.
                        if (allChatSessionSockets.ContainsKey(tenantId))
                        {
                            allChatSessionSockets.Remove(tenantId);
                        }
                        allChatSessionSockets.Add(tenantId, socket);

                        // Counts registered tenants other than key 0, computed under the lock so
                        // it matches the map just updated; for example, tenants 5 and 7 connected
                        // gives 2.
                        totalConnected = allChatSessionSockets.Where(x => x.Key != 0).ToList().Count();
                    }
                    Log.Information("Connected Chat Session {0} of {1} tenantId={2}", totalConnected, totalChatSession, $"{tenantId}");

                    // The check needs an exact match with totalChatSession and a time within five
                    // minutes of InitTime. A full set reached four minutes after start triggers
                    // it, while one reached at six minutes does not.
                    if (totalConnected == totalChatSession)
                    {
                        if (InitTime.AddMinutes(5) >= DateTime.UtcNow)
                        {
                            CheckUpdateChatSession();
                        }
                    }
                }
            }
        };
        socket.OnClose = () =>
        {
            long chatSessionId = 0;
            // Takes the same lock as OnOpen, so the search and removal cannot interleave with a
            // tenant registering.
            lock (allChatSessionSockets)
            {
                foreach (var loSocket in allChatSessionSockets.ToList())
                {
                    if (loSocket.Value == socket)
                    {
                        chatSessionId = loSocket.Key;
                        break;
                    }
                }

                if (chatSessionId != 0)
                {
                    allChatSessionSockets.Remove(chatSessionId);
                }
            }
        };
        socket.OnMessage = message => ChatSessionOnMessage(socket, message);
    }

    /// <summary>
    /// Shows the progress label and bar labelled for relogin and hides the log label, the reverse
    /// of LogReconnectUI.
    /// </summary>
    private void LogReloginUI()
    {
        toolStripLabelProgressBar.Visible = true;
        toolStripLabelProgressBar.Text = "Relogin";
        toolStripLabelProgressBar.Enabled = true;
        toolStripProgressBar.Visible = true;
        toolStripProgressBar.Enabled = true;
        toolStripLabelLogs.Visible = false;
    }

    /// <summary>
    /// Sleeps on the calling thread for 30 seconds and marshals each UI change through Invoke, so
    /// it is meant to run off the UI thread; run on it, the form would stop repainting.
    /// </summary>
    private void LogReloginCountdown()
    {
        int duration = 30;
        int reloginProgress = 0;
        // A Func<int> is used because the assignment expression yields an int; it resets the bar
        // to 0 before counting.
        Invoke(new Func<int>(() => toolStripProgressBar.Value = reloginProgress));
        for (int x = duration; x > 0; x--)
        {
            Thread.Sleep(1000);
            reloginProgress++;
            Invoke(new Action((() =>
            {
                // After one second the bar is 1 and the label reads "Relogin in 29s"; on the
                // thirtieth tick the bar is 30 and the label reads "Relogin...".
                if (reloginProgress == duration)
                {
                    toolStripLabelProgressBar.Text = "Relogin...";
                    toolStripProgressBar.Value = reloginProgress;
                }
                else
                {
                    toolStripLabelProgressBar.Text = $"Relogin in {duration - reloginProgress}s";
                    toolStripProgressBar.Value = reloginProgress;
                }
            })));
        }
    }

    /// <summary>
    /// Auto Check Obsalin Manager Update
    /// </summary>
    private async void StartCheckUpdateInduk()
    {
        // Runs the manager update check, then waits 60 minutes before the next one, with no exit
        // from the loop.
        while (true)
        {
            await CheckUpdateInduk();
            Thread.Sleep(TimeSpan.FromMinutes(60));
        }
    }

    #endregion

}
