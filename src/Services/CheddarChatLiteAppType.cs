/*
 * Defines the CheddarChatLite app type, whose new apps start from default settings priced in the
 * default currency they are given.
 */
using System.Threading.Tasks;
using BTCPayServer.Data;
using BTCPayServer.Services.Apps;

namespace BTCPayServer.Plugins.CheddarChatLite.Services
{
    public class CheddarChatLiteAppType : AppBaseType
    {
        public CheddarChatLiteAppType()
        {
            Type = "CheddarChatLite";
        }

        public override Task SetDefaultSettings(AppData appData, string defaultCurrency)
        {
            // Every other field keeps the default declared in CheddarChatLiteSettings.
            appData.SetSettings(new CheddarChatLiteSettings { Currency = defaultCurrency });
            return Task.CompletedTask;
        }
    }
}
