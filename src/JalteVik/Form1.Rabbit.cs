/*
 * Connects to a RabbitMQ broker with the settings held on ChatM and replaces any earlier channel
 * and connection. It then consumes two durable queues whose names are built from the configured
 * key and domain. Deliveries on the server queue are handled by routing key: some are forwarded to
 * chat manager websocket clients, and settled cashier orders go to a connected cashier socket.
 * Connection failures are recognised by their message text and drive a retry cycle through the
 * shared fields reconnectRabbit, reconnectProgress and reconnectCountdownState, which are compared
 * with a maximum from GetDurationCountDown. SendAllMsgChatManager broadcasts one command to every
 * chat manager socket.
 */
#define _Serenity_3_0

using Fleck;

using Microsoft.CSharp.RuntimeBinder;

using Newtonsoft.Json;

using BravoLin;
using BravoLin.Models;
using BravoLin.Models.Rabbit;
using BravoLin.Models.WebsocketChatManager;

using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RabbitMQ.Client.Exceptions;

using RestSharp;

using Serenity;

using Serilog;
using Serilog.Events;

using System;
using System.Collections.Generic;
using System.Data;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;


namespace JalteVik;

public partial class Form1 : Form
{
    /// <summary>
    /// Runs entirely synchronously and always returns a completed task, so callers never see its
    /// exceptions. The step counter only records how far it got, for the error log in the catch
    /// block.
    /// </summary>
    public Task InitRabbitReceiver()
    {
        int step = 0;
        // The success and failure branches below reset reconnectProgress only when it equals this
        // value.
        int maxReconnectProgress = GetDurationCountDown(reconnectCountdownDurationStart, reconnectCountdownState);
        try
        {
            // Automatic recovery is off, so the client library does not reconnect by itself;
            // recovery comes from the ConnectionShutdown handler and the catch blocks calling
            // ReconnectRabbitMQ.
            step = 1;
            // Set Job Information
            var factory = new ConnectionFactory
            {
                HostName = ChatM.Rabbit_HostName,
                Port = ChatM.Rabbit_Port,
                UserName = ChatM.Rabbit_UserName,
                Password = ChatM.Rabbit_Password,
                VirtualHost = "/",
                AutomaticRecoveryEnabled = false,
            };

            step = 2;
            if (ChatM._connection != null)
            {
                try
                {
                    step = 3;
                    // The channel is closed before its connection and then nulled, so later code
                    // cannot reuse a disposed channel.
                    if (ChatM._channel != null)
                    {
                        ChatM._channel.Close();
                        ChatM._channel.Dispose();
                        ChatM._channel = null;
                    }

                    step = 4;
                    // A connection that is no longer open is not closed here; the new connection
                    // created below replaces it.
                    if (ChatM._connection.IsOpen)
                    {
                        step = 5;
                        // A zero timeout means the close does not wait for the broker's close
                        // handshake.
                        ChatM._connection.Close(TimeSpan.Zero);
                        ChatM._connection.Dispose();
                        ChatM._connection = null;
                    }
                    Log.Information($"RabbitMQ Closed");
                }
                catch (Exception ex)
                {
                    // Teardown errors are logged and swallowed so that a new connection is still
                    // attempted.
                    Log.Error("RabbitMQ Dispose Error {0}", ex.Message);
                }
            }

            step = 6;
            // CreateConnection throws when no broker endpoint answers; the catch block below tells
            // that case apart by its message text.
            ChatM._connection = factory.CreateConnection();
            Log.Information("RabbitMQ Initializing...");

            if (ChatM._connection != null)
            {
                step = 7;
                ChatM._channel = ChatM._connection.CreateModel();
                if (ChatM._channel != null)
                {
                    step = 9;
                    // For example, Key "A" and Rabbit_Domain "d" give the queues "server-A-d" and
                    // "host-A-d". RabbitReceiver declares and consumes the server queue on the
                    // channel just created.
                    var r_queue = $"server-{ChatM.Cfg.Key}-{ChatM.Cfg.Rabbit_Domain}";
                    RabbitReceiver(r_queue);
                    var h_queue = $"host-{ChatM.Cfg.Key}-{ChatM.Cfg.Rabbit_Domain}";
                    // The host queue is declared without the TTL and priority arguments used for
                    // the server queue. Its deliveries go to MsgMgr_Received with manual
                    // acknowledgement.
                    ChatM._channel.QueueDeclare(queue: h_queue, durable: true, exclusive: false, autoDelete: false, arguments: null);
                    var hostConsumer = new EventingBasicConsumer(ChatM._channel);
                    hostConsumer.Received += MsgMgr_Received;
                    ChatM._channel.BasicConsume(queue: h_queue, autoAck: false, consumer: hostConsumer);
                    step = 19;
                    // Each call creates a new connection, so this handler is attached once per
                    // connection object.
                    ChatM._connection.ConnectionShutdown += RabbitMQ_ConnectionShutdown;
                    step = 20;
                }
            }


            // A successful connect counts as a reconnection only when reconnectRabbit is false and
            // the counter has reached the maximum. In that case the counter is reset and the
            // countdown state is set back to 1.
            if (!reconnectRabbit && reconnectProgress == maxReconnectProgress)
            {
                step = 21;
                reconnectProgress = 0;
                reconnectCountdownState = 1;
                Log.Information("{0}", "RabbitMQ Reconnected...");
            }
            else
            {
                Log.Information("{0}", "RabbitMQ Connected...");
            }
        }
        catch (Exception ex)
        {
            // If the counter is at the maximum, it is reset and the countdown state is raised,
            // which changes the next maximum from GetDurationCountDown, and another retry starts.
            // Otherwise the first failure sets reconnectRabbit so that repeated failures do not
            // start more retries. Errors with any other text are only logged.
            if (ex.Message.Contains("endpoints were reachable") && reconnectProgress == maxReconnectProgress)
            {
                reconnectProgress = 0;
                reconnectCountdownState++;
                Log.Error("{0}", "RabbitMQ Reconnecting failed...");
                ReconnectRabbitMQ();
            }
            else if (ex.Message.Contains("endpoints were reachable") && !reconnectRabbit)
            {
                Log.Error("{0}", "RabbitMQ Disconnected...");
                reconnectRabbit = true;
                ReconnectRabbitMQ();
            }
            else
            {
                Log.Error($"InitRabbitReceiver step {step} : {ex.Message}");
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Declares the queue with a TTL and priority support and limits each consumer to one
    /// unacknowledged message. It then starts a consumer that acknowledges each delivery by hand.
    /// It relies on ChatM._channel having been set by InitRabbitReceiver.
    /// </summary>
    private Task RabbitReceiver(string Rabbit_Queue)
    {
        int step = 0;
        int maxReconnectProgress = GetDurationCountDown(reconnectCountdownDurationStart, reconnectCountdownState);
        try
        {
            step = 1;
            Dictionary<string, object> settings = new Dictionary<string, object>();
            // 7 × 24 × 3600 × 1000 = 604,800,000 ms, which is seven days and fits in an int.
            // Redeclaring an existing queue with different arguments is refused by the broker.
            settings.Add("x-message-ttl", 7 * 24 * 3600 * 1000);
            settings.Add("x-max-priority", 10);
            step = 2;
            if (ChatM._channel != null)
            {
                ChatM._channel.QueueDeclare(queue: Rabbit_Queue, durable: true, exclusive: false,
            autoDelete: false, arguments: settings);
                // With a prefetch count of 1 and global set to false, each consumer on this
                // channel holds at most one unacknowledged delivery, so the next one waits for the
                // BasicAck at the end of the handler.
                ChatM._channel.BasicQos(0, 1, false);

                var consumer = new EventingBasicConsumer(ChatM._channel);
                // The handler is an async lambda on a void-returning event, so it returns to the
                // client at its first await. The body is copied to an array before any await.
                consumer.Received += async (model, ea) =>
                {
                    var body = ea.Body.ToArray();
                    var message = Encoding.UTF8.GetString(body);
                    ReceivedModel md_result = new ReceivedModel();

                    // Branches that parse the body replace this object entirely. A body of JSON
                    // null deserializes to null and throws on the type access, which the
                    // surrounding catch logs.
                    md_result.error = true;
                    md_result.type = "";
                    md_result.from = "";
                    md_result.from_uid = Rabbit_Queue;
                    md_result.body = "";
                    md_result.body2 = "";
                    md_result.trans_id = "";
                    md_result.order_id = "-";
                    md_result.device = "";
                    md_result.device_name = "";
                    md_result.area = "";
                    md_result.area_name = "";
                    md_result.status = "NOK";
                    md_result.note = "";

                    // The routing key picks the handling. crm, chat, bos and unknown keys do
                    // nothing, but their deliveries are still acknowledged below.
                    switch (ea.RoutingKey)
                    {
                        // AMS/CRM/COMPANION/BOS
                        case "ams":
                            Log.Information("RabbitMQ <- ams, params: {0}", message);
                            try
                            {
                                md_result = JsonConvert.DeserializeObject<ReceivedModel>(message);

                                // order_return forwards a fixed text instead of the payload. Every
                                // other type forwards the whole model re-encoded as Base64.
                                switch (md_result.type)
                                {
                                    case "order_return":
                                        try
                                        {
                                            ChatWebSocket.SendOrderMessageChatM(md_result.from_uid, md_result.order_id, "Hapus transaksi AMS ketika Menutup transaksi Cashier");
                                        }
                                        catch (Exception ex)
                                        {
                                            Log.Error("rabbit send back Error : {0}", ex.Message);
                                        }
                                        break;
                                    default:
                                        try
                                        {
                                            // Change to Base64
                                            message = ConvertObjectToBase64(md_result);
                                            ChatWebSocket.SendOrderMessageChatM(md_result.from_uid, md_result.order_id, message);
                                        }
                                        catch (Exception ex)
                                        {
                                            Log.Error("rabbit send back Error : {0}", ex.Message);
                                        }
                                        break;
                                }

                            }
                            catch (Exception ex)
                            {
                                Log.Error("rabbit send back Error : {0}", ex.Message);
                            }
                            break;

                        case "crm":
                            break;

                        case "company":
                            try
                            {
                                md_result = JsonConvert.DeserializeObject<ReceivedModel>(message);
                                switch (md_result.type)
                                {
                                    case "customer_coupon":
                                        // The member name is taken from the raw JSON text and
                                        // prefixed to the forwarded message.
                                        string member = GetMemberNameFromString(message);
                                        message = $"Member : {member}. {message}";
                                        ChatWebSocket.SendOrderMessageChatM(md_result.from_uid, md_result.order_id, message);
                                        break;

                                    default:
                                        // Other company message types are only logged with a local
                                        // timestamp.
                                        Log.Information("RabbitMQ (default) <- crt: {0}, params: {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), message);
                                        // by default, do nothing else
                                        break;
                                }
                            }
                            catch
                            {
                                // Do nothing
                                // but make Error log
                                Log.Information("RabbitMQ (error) <- crt: {0}, params: {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), message);
                            }

                            break;

                        case "companion":
                            Log.Information("RabbitMQ <- companion, params: {0}", message);
                            break;

                        case "chat":
                            break;

                        case "bos":
                            break;

                        case "cashier":
                            try
                            {
                                // After the type switch, a status of exactly "OK" triggers
                                // close-bill routing whatever the type was.
                                md_result = JsonConvert.DeserializeObject<ReceivedModel>(message);
                                switch (md_result.type)
                                {
                                    case "order_detail":
                                        try
                                        {
                                            ChatWebSocket.SendOrderMessageChatM(md_result.from_uid, md_result.order_id, "Order detail");
                                        }
                                        catch (Exception ex)
                                        {
                                            Log.Error("rabbit send back Error : {0}", ex.Message);
                                        }
                                        break;

                                    default:
                                        // main purpose is to store the log
                                        Log.Information("RabbitMQ <- cashier (message), params: {0}", message);
                                        break;
                                }

                                // CASHIER to CHAT MANAGER (Single recipient)
                                if (md_result.status == "OK")
                                {
                                    try
                                    {
                                        // SEND TO CASHIER FIRST - if no cashier appears then sent to ChatManager
                                        var cashierToken = CashierWebSocket.tokens.FirstOrDefault(pair => pair.Value == md_result.order_id);
                                        bool sentToChatManager = true;
                                        if (!cashierToken.Equals(default(KeyValuePair<string, string>)))
                                        {
                                            // message for cashier
                                            CashierMessage cashierMessage = new CashierMessage()
                                            {
                                                command = "close_bill",
                                                orderId = md_result.order_id,
                                                paymentType = md_result.device_name
                                            };

                                            // find token
                                            var cashierSocket = CashierWebSocket.allCashierSockets.FirstOrDefault(pair => pair.Key == cashierToken.Key);
                                            // close_bill is sent only when both the token and its
                                            // socket are found. A token without a socket falls
                                            // back to the chat manager.
                                            if (!cashierSocket.Equals(default(KeyValuePair<string, IWebSocketConnection>)))
                                            {
                                                // send socket
                                                string cashierMessageJson = JsonConvert.SerializeObject(cashierMessage);

                                                // The delivery is acknowledged only after this send
                                                // completes, because the ack comes later in the same
                                                // handler.
                                                await cashierSocket.Value.Send(cashierMessageJson);

                                                Log.Information("3. CLOSE BILL:" + cashierMessageJson);
                                                sentToChatManager = false;
                                            }
                                        }
                                        // will forward to ChatManager
                                        if (sentToChatManager)
                                        {
                                            // The fallback sends the chat manager a confirmation
                                            // text stamped with the local time, addressed by
                                            // from_uid and order_id.
                                            ChatWebSocket.SendOrderMessageChatM(md_result.from_uid, md_result.order_id, $"Order berhasil ditutup pada {DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}");
                                            Log.Information($"3. FORWARDED CLOSE ORDER TO CASHIER WEIGHTER {DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}:" + md_result.from_uid);
                                        }
                                    }
                                    catch (Exception exC)
                                    {
                                        Log.Error($"3. FORWARDED CLOSE ORDER TO CASHIER WEIGHTER Error {DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}:" + exC.Message);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Error("rabbit send back Error : {0}", ex.Message);
                            }
                            break;

                        default:
                            // by default, do nothing else
                            break;
                    }
                    // Every routing key path reaches this ack, including parse failures that were
                    // caught, so a malformed message is removed rather than redelivered. Passing
                    // false acknowledges only this delivery tag.
                    ChatM._channel.BasicAck(ea.DeliveryTag, false);
                };
                step = 56;
                // Only the Unregistered handler does anything; it logs the consumer tags.
                consumer.Shutdown += OnConsumerShutdown;
                consumer.Registered += OnConsumerRegistered;
                consumer.Unregistered += OnConsumerUnregistered;
                consumer.ConsumerCancelled += OnConsumerConsumerCancelled;
                step = 57;

                step = 58;
                // autoAck is false because the handler acknowledges each delivery itself.
                ChatM._channel.BasicConsume(queue: Rabbit_Queue, autoAck: false, consumer: consumer);
            }
        }
        catch (Exception ex)
        {
            // Messages containing "AMQP" follow the same retry rules as InitRabbitReceiver.
            // Because the error is caught here, InitRabbitReceiver still goes on to declare the
            // host queue.
            if (ex.Message != null)
            {
                if (ex.Message.Contains("AMQP") && reconnectProgress == maxReconnectProgress)
                {
                    reconnectProgress = 0;
                    reconnectCountdownState++;
                    Log.Error("{0}", "RabbitMQ Reconnecting failed...");
                    ReconnectRabbitMQ();
                }
                else if (ex.Message.Contains("AMQP") && !reconnectRabbit)
                {
                    Log.Error("{0}", "RabbitMQ Disconnected...");
                    reconnectRabbit = true;
                    ReconnectRabbitMQ();
                }
                else
                {
                    Log.Error("{0}", $"RabbitReceiver step {step} : {ex.Message}");
                }
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Empty handler, attached only so the event has a subscriber.
    /// </summary>
    private static void OnConsumerConsumerCancelled(object sender, ConsumerEventArgs e)
    {
    }

    private static void OnConsumerUnregistered(object sender, ConsumerEventArgs e)
    {
        // Joins all tags of the unregistered consumer into one comma-separated warning.
        Log.Warning("OnConsumerUnregistered : " + string.Join(", ", e.ConsumerTags));
    }

    /// <summary>
    /// Empty handler, attached only so the event has a subscriber.
    /// </summary>
    private static void OnConsumerRegistered(object sender, ConsumerEventArgs e)
    {
    }

    /// <summary>
    /// Empty handler, attached only so the event has a subscriber.
    /// </summary>
    private static void OnConsumerShutdown(object sender, ShutdownEventArgs e)
    {
    }

    /// <summary>
    /// Reacts to the connection closing, by matching two socket error texts in the shutdown cause.
    /// Unlike the other two methods, its retry-at-maximum branch resets the counter but does not
    /// raise the countdown state.
    /// </summary>
    private void RabbitMQ_ConnectionShutdown(object sender, ShutdownEventArgs e)
    {
        int step = 0;
        try
        {
            step = 1;
            int maxReconnectProgress = GetDurationCountDown(reconnectCountdownDurationStart, reconnectCountdownState);
            step = 2;
            // A shutdown without a cause is not logged at all.
            if (e.Cause != null)
            {
                step = 3;
                // Cause is read through dynamic, so a cause without a Message member throws a
                // RuntimeBinderException that the catch below logs.
                dynamic cause = e.Cause;
                if ((cause.Message.Contains("established connection was aborted") || cause.Message.Contains("connection attempt failed"))
                    && reconnectProgress == maxReconnectProgress)
                {
                    step = 4;
                    reconnectProgress = 0;
                    Log.Error("{0}", "RabbitMQ Reconnecting failed...");
                    ReconnectRabbitMQ();
                }
                else if ((cause.Message.Contains("established connection was aborted") || cause.Message.Contains("connection attempt failed")) && reconnectRabbit == false)
                {
                    step = 5;
                    // RabbitMQ - ConnectionShutdown event, inform host that RabbitMQ client is disconnected
                    // some rabbitMQ connection events may trigger 3 times or more
                    // so this require field to help prevent multiple events
                    Log.Error("{0}", "RabbitMQ Disconnected...");
                    reconnectRabbit = true;
                    ReconnectRabbitMQ();
                }
                else
                {
                    step = 6;
                    Log.Error("{0}", $"RabbitMQ Disconnected... {cause.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error("{0}", $"TutupRabbitMQ Step {step}: {ex.Message}");
        }
    }

    /// <summary>
    /// Sends one message per chat manager socket, using the socket's key as tenantId, as JSON
    /// encoded in Base64. Sends are awaited one after another, so an exception from one socket
    /// stops the loop and reaches the caller.
    /// </summary>
    public static async Task SendAllMsgChatManager(String cmd, String data)
    {
        foreach (var cmSocket in allChatManagerSockets)
        {
            var msgUpdate = new MessageChatManager()
            {
                tenantId = cmSocket.Key,
                cmd = cmd,
                data = data
            };

            await cmSocket.Value.Send(ConvertToBase64(JsonConvert.SerializeObject(msgUpdate)));
        }
    }
}
