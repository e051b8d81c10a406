using Fleck;
using Microsoft.Extensions.Configuration;
using BravoLin;
using BravoLin.Models;
using RestSharp;
using Serenity.Services;
using Serilog;
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Mail;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;

namespace JalteVik
{
    public partial class Form1 : System.Windows.Forms.Form
    {
        private void Form1_Load(object sender, EventArgs e)
        {
            var assembly = Assembly.GetExecutingAssembly();
            var assemblyName = assembly.GetName();
            ChatM.Version = assemblyName.Version.ToString();
            ChatM.Name = assemblyName.Name;
            // PathBin is the folder of the executable, whatever the working directory. PathRoot is
            // the same folder passed through CheckPath again.
            ChatM.PathBin = CheckPath(Path.GetDirectoryName(assembly.Location));
            ChatM.PathRoot = CheckPath(ChatM.PathBin);
            ChatM.PathSession = CheckPath(Path.Combine(ChatM.PathRoot, "Session"));
            ChatM.PathLogs = CheckPath(Path.Combine(ChatM.PathRoot, "Logs"));
            ChatM.PathConfig = Path.Combine(ChatM.PathRoot, "config.json");
            ChatM.PathUpdate = Path.Combine(ChatM.PathRoot, "Update");
            // Init runs on its own thread so Load returns and the form can show while it works.
            Thread InstanceCaller = new Thread(new ThreadStart(Init));
            InstanceCaller.Start();
        }
        private async void tenantsGrid_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            // Header clicks report RowIndex -1, which has no bound tenant.
            if (e.RowIndex < 0) return;

            // Access the data binding item from the grid's current row
            ObsalinTenantUser tenant = tenantsGrid.Rows[e.RowIndex].DataBoundItem as ObsalinTenantUser;

            // Dispatch on the clicked column
            if (tenantsGrid.Columns[e.ColumnIndex].Name == "Chat")
            {
                // Only the first process recorded for the tenant is focused.
                var process = ChatM.HostProcesses.FirstOrDefault(x => x.TenantId == tenant.TenantId);
                if (process != null)
                {
                    FocusToProcessWindow(process.ProcessId);
                }
                else
                {
                    MessageBox.Show($"ChatManager of {tenant.TnNm} is not started", "ChatManager", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return;
            }
            if (tenantsGrid.Columns[e.ColumnIndex].Name == "Session")
            {
                if (ChatM.Cfg.LoadChatSession == true)
                {
                    var process = ChatM.HostProcessesSession.FirstOrDefault(x => x.TenantId == tenant.TenantId);


                    if (process != null)
                    {
                        FocusToProcessWindow(process.ProcessId);
                    }
                    else
                    {
                        MessageBox.Show($"ChatSession of {tenant.TnNm} is not started", "ChatSession", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    return;
                }
                else
                {
                    MessageBox.Show($"LoadChatSession in Config is false. cant show ChatSession", "Config", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }

            if (tenantsGrid.Columns[e.ColumnIndex].Name == "Start")
            {
                await StartChatManager(tenant, false);
                if (ChatM.Cfg.LoadChatSession == true)
                {
                    await StartChatSession(tenant, false);
                }
            }
            else if (tenantsGrid.Columns[e.ColumnIndex].Name == "Stop")
            {
                await StopChatManager(tenant);
                if (ChatM.Cfg.LoadChatSession == true)
                {
                    await StopChatSession(tenant);
                }
            }
            else if (tenantsGrid.Columns[e.ColumnIndex].Name == "Restart")
            {
                // Both processes are stopped before either is started, and each await finishes
                // before the next step, so the session never starts ahead of its manager.
                await StopChatManager(tenant);
                if (ChatM.Cfg.LoadChatSession == true)
                {
                    await StopChatSession(tenant);
                }
                await StartChatManager(tenant, false);
                if (ChatM.Cfg.LoadChatSession == true)
                {
                    await StartChatSession(tenant, false);
                }
            }
            else if (tenantsGrid.Columns[e.ColumnIndex].Name == "Debug")
            {
                // Debug is a restart with the debug flag passed to both starts.
                await StopChatManager(tenant);
                if (ChatM.Cfg.LoadChatSession == true)
                {
                    await StopChatSession(tenant);
                }
                await StartChatManager(tenant, true);
                if (ChatM.Cfg.LoadChatSession == true)
                {
                    await StartChatSession(tenant, true);
                }
            }
        }
        private void textSearch_TextChanged(object sender, EventArgs e)
        {
            var filterValue = textSearch.Text;
            if (string.IsNullOrEmpty(filterValue))
            {
                tenantsGrid.DataSource = ListTenantUsers;
                return;
            }

            // Matches go into a new list each time, so ListTenantUsers itself is never filtered.
            var filtered = new BindingList<ObsalinTenantUser>();

            // Matching ignores case. TenantId is matched as its digit string, and LevelNm may be
            // null, so it is checked before use.
            ListTenantUsers.Where(x => x.Username.ToLower().Contains(filterValue.ToLower())
            || x.TnNm.ToLower().Contains(filterValue.ToLower())
            || (x.LevelNm != null && x.LevelNm.ToLower().Contains(filterValue.ToLower()))
            || x.TenantId.ToString().Contains(filterValue.ToLower())
            ).ToList().ForEach(x => filtered.Add(x));

            tenantsGrid.DataSource = filtered;
        }
        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Exit ends the whole process, including the Init thread, which is a foreground thread
            // by default and would otherwise keep the process alive after the window closes.
            Environment.Exit(0);
        }
        private void tenantsGrid_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0) return;

            var tenant = tenantsGrid.Rows[e.RowIndex].DataBoundItem as ObsalinTenantUser;

            // A double click anywhere on the row behaves like clicking the Chat column.
            var process = ChatM.HostProcesses.FirstOrDefault(x => x.TenantId == tenant.TenantId);
            if (process != null)
            {
                FocusToProcessWindow(process.ProcessId);
            }
            else
            {
                MessageBox.Show($"ChatManager of {tenant.TnNm} is not started", "ChatManager", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            return;
        }

        /// <summary>
        /// The new instance starts before this one exits, so for a moment two copies run side by
        /// side.
        /// </summary>
        private void RestartApplication()
        {
            // Start a new instance of the application
            Process.Start(Application.ExecutablePath);

            // Close the current instance
            Application.Exit();
        }

        private void btnRestart_Click(object sender, EventArgs e)
        {
            RestartApplication();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
