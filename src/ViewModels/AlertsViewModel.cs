/*
 * Data for the alerts dashboard: the overlay count and URL, the auto-play flag, and a list of
 * donations with Skip and Count values.
 */
using System.Collections.Generic;
using BTCPayServer.Plugins.CheddarChatLite.Services;

namespace BTCPayServer.Plugins.CheddarChatLite.ViewModels
{
    public class AlertsViewModel
    {
        public string? AppId { get; set; }
        public bool AutoPlay { get; set; }
        public int OverlayCount { get; set; }
        public string? OverlayUrl { get; set; }
        public List<Donation> Donations { get; set; } = new();
        public int Skip { get; set; }
        public int Count { get; set; }
    }
}
