/*
 * Handles deliveries from a RabbitMQ consumer: each body is decoded as UTF-8 JSON and tried first
 * as a tenant-user message, then as a host message. Tenant messages with Source "tenant" drive
 * add, remove and restart of a tenant. They do this by changing the shared ListTenantUsers on the
 * UI thread, refreshing the Tenants label, and awaiting the chat manager and chat session start
 * and stop calls. Each branch that finishes without an exception settles the delivery on
 * ChatM._channel: it is acked once handled or ignored, and nacked with requeue while
 * IsUpdatingChatManager is set. The Step field records progress for the error log, and a host
 * message with Status 2 ends the application.
 */
using BravoLin.Models;
using BravoLin;
using Serilog;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Fleck;
using RabbitMQ.Client;
using RabbitMQ.Client.Exceptions;
using RabbitMQ.Client.Events;
using System.Text;
using Newtonsoft.Json;
using Formatting = Newtonsoft.Json.Formatting;
using Microsoft.Extensions.Configuration;
using System.Linq;
using System.Threading.Tasks;

namespace JalteVik
{    
    public partial class Form1 : Form
    {
        /// <summary>
        /// Runs as the consumer's Received handler; being async void, its caller cannot await it or
        /// see its exceptions, so the try/catch below is the only place failures are handled.
        /// </summary>
        private async void MsgMgr_Received (object sender, BasicDeliverEventArgs ea)
        {
            try
            {
                // Step is 3 while the body is read and decoded and 4 from then on, so a logged
                // step of 3 points at decoding and 4 at parsing or tenant handling.
                this.Step = 3;
                byte[] arrByte = ea.Body.ToArray();
                string data = Encoding.UTF8.GetString(arrByte);
                this.Step = 4;

                // The tenant-user shape is checked first; only data that fails this check is tried
                // as a host message, so a body that passes both checks is handled as a tenant
                // message.
                if (TryParseJson<RabbitMsg<ObsalinTenantUser>>(data))
                {
                    var MsgAct = JsonConvert.DeserializeObject<RabbitMsg<ObsalinTenantUser>>(data);
                    // Messages whose Source is not "tenant", and unknown commands, are acked so
                    // they do not stay unacknowledged on the channel.
                    if (MsgAct.Source == "tenant")
                    {
                        // A message with no Date skips the InitTime comparison and falls to the
                        // second branch below, which handles the same three commands.
                        if (MsgAct.Data.Date != null)
                        {
                            // Only messages dated after InitTime are acted on; for example, with
                            // InitTime at 10:00, a message dated 09:59 is acked at the end of this
                            // block without touching the tenant list.
                            if (MsgAct.Data.Date > InitTime)
                            {
                                if (MsgAct.Cmd == "add")
                                {
                                    // add tenant
                                    // An expired add is acked but never added to the list or
                                    // started, so the tenant stays stopped and the message is not
                                    // redelivered.
                                    if (DateTime.UtcNow > MsgAct.Data.ExpireDate)
                                    {
                                        // Level and LevelNm are set only on the deserialized
                                        // object, which this branch never stores, so they appear
                                        // nowhere but in this message.
                                        MsgAct.Data.Level = 0;
                                        MsgAct.Data.LevelNm = "Expired";
                                        Log.Information("Tenant {0} is Expired. Expired = {1}", MsgAct.Data.TnNm, MsgAct.Data.ExpireDate);
                                        ChatM._channel.BasicAck(ea.DeliveryTag, false);
                                    }
                                    else
                                    {
                                        // The tenant is listed only when it is started, so a
                                        // nack here leaves it out until the redelivery adds it.
                                        if (!IsUpdatingChatManager)
                                        {
                                            // Invoke runs the Add on the form's UI thread and
                                            // blocks until it has finished, so the count read on
                                            // the next line already includes the new tenant.
                                            this.Invoke(new Action(() => ListTenantUsers.Add(MsgAct.Data)));
                                            this.updateLabel(ToolLabel.Tenants, $"{ListTenantUsers.Count}");
                                            // The ack comes only after both starts; if either
                                            // throws, the catch drops the delivery while the
                                            // tenant stays in ListTenantUsers, because it was
                                            // added first.
                                            await this.StartChatManager(MsgAct.Data, false);
                                            // The chat session is started only when
                                            // LoadChatSession is true; otherwise only the chat
                                            // manager runs for this tenant.
                                            if (ChatM.Cfg.LoadChatSession == true)
                                            {
                                                await this.StartChatSession(MsgAct.Data, false);
                                            }
                                            ChatM._channel.BasicAck(ea.DeliveryTag, false);
                                        }
                                        else
                                        {
                                            // Nack with requeue=true returns this delivery to
                                            // the queue while a chat manager update is running.
                                            ChatM._channel.BasicNack(ea.DeliveryTag, false, true);
                                        }
                                    }
                                }
                                else if (MsgAct.Cmd == "remove")
                                {
                                    // remove tenant
                                    if (!IsUpdatingChatManager)
                                    {
                                        // The match is by TenantId alone, and at most one listed
                                        // entry is removed; the expired restart path removes every
                                        // entry matching both UserId and TenantId.
                                        var removeTenant = ListTenantUsers.FirstOrDefault(x => x.TenantId == MsgAct.Data.TenantId);
                                        if (removeTenant != null)
                                        {
                                            // The bool returned by Remove is not used; the label
                                            // below shows the count after the removal.
                                            this.Invoke<bool>(() => ListTenantUsers.Remove(removeTenant));
                                            this.updateLabel(ToolLabel.Tenants, $"{ListTenantUsers.Count}");
                                        }
                                        // Both stop calls run even when no listed entry was found,
                                        // so a remove for an unlisted tenant still stops its
                                        // manager and session.
                                        await this.StopChatManager(MsgAct.Data);
                                        await this.StopChatSession(MsgAct.Data);
                                        ChatM._channel.BasicAck(ea.DeliveryTag, false);
                                    }
                                    else
                                    {
                                        // Nack with requeue puts the remove back on the queue
                                        // while a chat manager update is running.
                                        ChatM._channel.BasicNack(ea.DeliveryTag, false, true);
                                    }
                                }
                                else if (MsgAct.Cmd == "restart")
                                {
                                    // restart or re-initial tenant
                                    this.updateLabel(ToolLabel.Tenants, $"{ListTenantUsers.Count}");
                                    // An expired restart runs even while IsUpdatingChatManager is
                                    // set, because this check comes before that flag is tested.
                                    if (DateTime.UtcNow > MsgAct.Data.ExpireDate)
                                    {
                                        MsgAct.Data.Level = 0;
                                        MsgAct.Data.LevelNm = "Expired";
                                        // Invoke returns the Task of the async lambda, and
                                        // awaiting it here means the ack below is sent only after
                                        // the stops and removals have finished.
                                        await this.Invoke<Task>(async () =>
                                        {
                                            // The index only serves as a presence test; -1 means
                                            // the tenant is not listed, so nothing is stopped, yet
                                            // the message is still acked.
                                            int index = ListTenantUsers.ToList().FindIndex(x => x.UserId == MsgAct.Data.UserId && x.TenantId == MsgAct.Data.TenantId);
                                            if (index != -1)
                                            {
                                                await this.StopChatManager(MsgAct.Data);
                                                await this.StopChatSession(MsgAct.Data);
                                                // The matches are copied with ToList first, because
                                                // removing from ListTenantUsers while enumerating it
                                                // directly would break the enumeration.
                                                foreach (var expiredTenant in ListTenantUsers.Where(x => x.UserId == MsgAct.Data.UserId && x.TenantId == MsgAct.Data.TenantId).ToList())
                                                {
                                                    ListTenantUsers.Remove(expiredTenant);
                                                }
                                                // ResetBindings tells the controls bound to the list
                                                // to refresh once all removals are done.
                                                ListTenantUsers.ResetBindings();
                                                Log.Information("Tenant {0} is Expired. Expired = {1}", MsgAct.Data.TnNm, MsgAct.Data.ExpireDate);
                                            }
                                        });
                                        ChatM._channel.BasicAck(ea.DeliveryTag, false);
                                    }
                                    else if (!IsUpdatingChatManager)
                                    {
                                        // Tenant_Starting runs on the UI thread, and its Task is
                                        // awaited before the ack.
                                        await this.Invoke<Task>(() => this.Tenant_Starting(MsgAct.Data));
                                        ChatM._channel.BasicAck(ea.DeliveryTag, false);
                                    }
                                    else
                                    {
                                        ChatM._channel.BasicNack(ea.DeliveryTag, false, true);
                                    }
                                }
                                else
                                {
                                    ChatM._channel.BasicAck(ea.DeliveryTag, false);
                                }
                            }
                            else
                            {
                                ChatM._channel.BasicAck(ea.DeliveryTag, false);
                            }
                        }
                        else
                        {
                            // Undated messages go through the same add, remove and restart steps,
                            // just without the InitTime filter.
                            if (MsgAct.Cmd == "add")
                            {
                                // add tenant
                                if (DateTime.UtcNow > MsgAct.Data.ExpireDate)
                                {
                                    MsgAct.Data.Level = 0;
                                    MsgAct.Data.LevelNm = "Expired";
                                    Log.Information("Tenant {0} is Expired. Expired = {1}", MsgAct.Data.TnNm, MsgAct.Data.ExpireDate);
                                    ChatM._channel.BasicAck(ea.DeliveryTag, false);
                                }
                                else
                                {
                                    if (!IsUpdatingChatManager)
                                    {
                                        this.Invoke(new Action(() => ListTenantUsers.Add(MsgAct.Data)));
                                        this.updateLabel(ToolLabel.Tenants, $"{ListTenantUsers.Count}");
                                        await this.StartChatManager(MsgAct.Data, false);
                                        if (ChatM.Cfg.LoadChatSession == true)
                                        {
                                            await this.StartChatSession(MsgAct.Data, false);
                                        }
                                        ChatM._channel.BasicAck(ea.DeliveryTag, false);
                                    }
                                    else
                                    {
                                        ChatM._channel.BasicNack(ea.DeliveryTag, false, true);
                                    }
                                }
                            }
                            else if (MsgAct.Cmd == "remove")
                            {
                                // remove tenant
                                if (!IsUpdatingChatManager)
                                {
                                    var removeTenant = ListTenantUsers.FirstOrDefault(x => x.TenantId == MsgAct.Data.TenantId);
                                    if (removeTenant != null)
                                    {
                                        this.Invoke<bool>(() => ListTenantUsers.Remove(removeTenant));
                                        this.updateLabel(ToolLabel.Tenants, $"{ListTenantUsers.Count}");
                                    }
                                    await this.StopChatManager(MsgAct.Data);
                                    await this.StopChatSession(MsgAct.Data);
                                    ChatM._channel.BasicAck(ea.DeliveryTag, false);
                                }
                                else
                                {
                                    ChatM._channel.BasicNack(ea.DeliveryTag, false, true);
                                }
                            }
                            else if (MsgAct.Cmd == "restart")
                            {
                                // restart or re-initial tenant
                                this.updateLabel(ToolLabel.Tenants, $"{ListTenantUsers.Count}");
                                if (DateTime.UtcNow > MsgAct.Data.ExpireDate)
                                {
                                    MsgAct.Data.Level = 0;
                                    MsgAct.Data.LevelNm = "Expired";
                                    // Unlike the dated branch, an expired restart here hands the
                                    // work to Tenant_Expired instead of removing the list entries
                                    // inline.
                                    await this.Invoke<Task>(() => this.Tenant_Expired(MsgAct.Data));
                                    ChatM._channel.BasicAck(ea.DeliveryTag, false);
                                }
                                else if (!IsUpdatingChatManager)
                                {
                                    await this.Invoke<Task>(() => this.Tenant_Starting(MsgAct.Data));
                                    ChatM._channel.BasicAck(ea.DeliveryTag, false);
                                }
                                else
                                {
                                    ChatM._channel.BasicNack(ea.DeliveryTag, false, true);
                                }
                            }
                            else
                            {
                                ChatM._channel.BasicAck(ea.DeliveryTag, false);
                            }
                        }
                    }
                    else
                    {
                        ChatM._channel.BasicAck(ea.DeliveryTag, false);
                    }
                }
                else
                {
                    // Data that is not a tenant-user message is checked as a host message;
                    // anything else is acked and discarded at the end.
                    if (TryParseJson<RabbitMsg<ObsalinHost>>(data))
                    {
                        var messageHost = JsonConvert.DeserializeObject<RabbitMsg<ObsalinHost>>(data);
                        // Status 2 marks the host as deleted: the message is acked first, then all
                        // processes are killed and the application exits. Other host messages are
                        // only acked.
                        if (messageHost.Data.Status == 2)  // Delete
                        {
                            // Acking before Exit keeps the delete from staying unacknowledged when
                            // the application closes its connection.
                            ChatM._channel.BasicAck(ea.DeliveryTag, false);
                            KillAllProcess();
                            Application.Exit();
                        }
                        else
                        {
                            ChatM._channel.BasicAck(ea.DeliveryTag, false);
                        }
                    }
                    else
                    {
                        // A body matching neither shape is acked, so malformed data is dropped
                        // rather than redelivered.
                        ChatM._channel.BasicAck(ea.DeliveryTag, false);
                    }

                }
            }
            catch (Exception ex)
            {
                // A delivery that fails is logged and dropped, so it is neither left unsettled
                // nor redelivered to fail again.
                Log.Error("MsgMgr_Received step {0} : {1}", this.Step, ex.Message);
                // The null-conditional check skips the nack when the channel is missing or closed,
                // since a delivery tag can only be settled on the open channel that received it.
                if (ChatM._channel?.IsOpen == true)
                    ChatM._channel.BasicNack(ea.DeliveryTag, false, false);
            }

        }
    }
}
