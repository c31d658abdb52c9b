/*
 * An event sent to an overlay or dashboard socket: its kind and an optional payload, serialized
 * together as JSON.
 */
namespace BTCPayServer.Plugins.CheddarChatLite.Services
{
    public class CheddarChatLiteEvent
    {
        public CheddarChatLiteEventType Type { get; set; }
        public object? Data { get; set; }
    }
}
