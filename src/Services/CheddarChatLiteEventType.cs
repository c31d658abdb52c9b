/*
 * Lists four event kinds, numbered zero to three in declaration order.
 */
namespace BTCPayServer.Plugins.CheddarChatLite.Services
{
    public enum CheddarChatLiteEventType
    {
        Alert,
        Skip,
        DisconnectOverlays,
        Refresh
    }
}
