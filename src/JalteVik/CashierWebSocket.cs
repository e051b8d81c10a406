using BravoLin.Models.Rabbit;
using Fleck;
using Newtonsoft.Json;
using Serilog;

namespace JalteVik;

/// <summary>
/// The cashiers' WebSocket server. A cashier's socket is known by its "token" cookie; the order it
/// sends is kept under that token so a closed order can be sent back to the cashier that holds it.
/// </summary>
public static class CashierWebSocket
{
    public static Dictionary<string, string> tokens = new Dictionary<string, string>();
    public static Dictionary<string, IWebSocketConnection> allCashierSockets = new Dictionary<string, IWebSocketConnection>();

    public static void Start(int port)
    {
        new WebSocketServer($"ws://127.0.0.1:{port}").Start(socket =>
        {
            socket.ConnectionInfo.Cookies.TryGetValue("token", out string token);
            socket.OnOpen = () =>
            {
                if (token != null)
                    allCashierSockets[token] = socket;
            };
            socket.OnMessage = message =>
            {
                CashierMessage cashierMessage = JsonConvert.DeserializeObject<CashierMessage>(message);
                if (token != null && cashierMessage?.orderId != null)
                    tokens[token] = cashierMessage.orderId;
                Log.Information("Cashier {0} : {1}", token, message);
            };
            socket.OnClose = () =>
            {
                if (token != null)
                {
                    tokens.Remove(token);
                    allCashierSockets.Remove(token);
                }
            };
        });
        Log.Information("Cashier WebSocket on port {0}", port);
    }
}
