/*
 * A donation as shown to overlays and dashboards: who sent it, the message, and the invoice's
 * price, currency and time.
 */
using System;

namespace BTCPayServer.Plugins.CheddarChatLite.Services
{
    public class Donation
    {
        /// <summary>
        /// Null for test alerts, which have no invoice.
        /// </summary>
        public string? InvoiceId { get; set; }
        public string? Name { get; set; }
        public string? Message { get; set; }
        public decimal Amount { get; set; }
        public string Currency { get; set; } = string.Empty;
        public DateTimeOffset Time { get; set; }
    }
}
