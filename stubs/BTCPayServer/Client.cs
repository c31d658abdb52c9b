// Stand-in of BTCPay Server's client library (BTCPayServer.Client): the models the plug-in uses.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BTCPayServer.Client
{
    public static class Policies { public const string CanModifyStoreSettings = "btcpay.store.canmodifystoresettings"; }
}

namespace BTCPayServer.Client.Models
{
    /// <summary>
    /// Only New and Settled exist in this stub; BTCPay Server's invoice status also has Processing,
    /// Expired and Invalid.
    /// </summary>
    public enum InvoiceStatus { New, Settled }

    public class CreateInvoiceRequest
    {
        public decimal? Amount { get; set; }
        public string Currency { get; set; }
        public JObject Metadata { get; set; }
        public CheckoutOptions Checkout { get; set; }
        public string[] AdditionalSearchTerms { get; set; }

        public class CheckoutOptions { public string RedirectURL { get; set; } }
    }

    public class InvoiceMetadata
    {
        [JsonExtensionData]
        private Dictionary<string, JToken> _additionalData = new();

        public string ItemCode { get; set; }
        public string ItemDesc { get; set; }
        public string OrderId { get; set; }
        public string OrderUrl { get; set; }

        public void SetAdditionalData<T>(string key, T value) => _additionalData[key] = JToken.FromObject(value);

        public T GetAdditionalData<T>(string key) => _additionalData.TryGetValue(key, out var token) ? token.ToObject<T>() : default;

        public JObject ToJObject() => JObject.FromObject(this);

        public static InvoiceMetadata FromJObject(JObject data) => data.ToObject<InvoiceMetadata>();
    }
}
