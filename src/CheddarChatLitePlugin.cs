/*
 * Registers the plug-in at start-up. It adds a shared service that relays settled donations to
 * sockets, the CheddarChatLite app type, and a partial view in the store integrations navigation.
 */
using BTCPayServer.Abstractions.Extensions;
using BTCPayServer.Abstractions.Models;
using BTCPayServer.Plugins.CheddarChatLite.Services;
using BTCPayServer.Services.Apps;
using Microsoft.Extensions.DependencyInjection;

namespace BTCPayServer.Plugins.CheddarChatLite
{
    public class CheddarChatLitePlugin : BaseBTCPayServerPlugin
    {
        public override string Name => "CheddarChat Lite";
        public override string Description => "Paid messages that pop up in a stream overlay.";

        public override void Execute(IServiceCollection services)
        {
            services.AddSingleton<CheddarChatLiteService>();
            // This makes the host start the same instance that controllers get, so both share its
            // invoice subscription and its sockets.
            services.AddHostedService(provider => provider.GetRequiredService<CheddarChatLiteService>());
            services.AddSingleton<AppBaseType, CheddarChatLiteAppType>();
            services.AddUIExtension("store-integrations-nav", "CheddarChatLiteNav");
        }
    }
}
