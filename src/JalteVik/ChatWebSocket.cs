using Newtonsoft.Json;

namespace JalteVik;

/// <summary>Order messages from the queues to the chat managers.</summary>
public static class ChatWebSocket
{
    public static Task SendOrderMessageChatM(string uid, string orderId, string message)
    {
        return Form1.SendAllMsgChatManager("orderMessage", JsonConvert.SerializeObject(new { uid, orderId, message }));
    }
}
