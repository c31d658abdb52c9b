/*
 * Data for the public donation page, taken from the app settings and the store branding. It also
 * holds the visitor's form input in Donation.
 */
using BTCPayServer.Models;

namespace BTCPayServer.Plugins.CheddarChatLite.ViewModels
{
    public class PublicViewModel
    {
        public string? AppId { get; set; }
        public string? StoreName { get; set; }
        public string? Title { get; set; }
        public string? Description { get; set; }
        public string? Currency { get; set; }
        public string? ButtonText { get; set; }
        public bool ShowHeader { get; set; }
        public decimal MinAmount { get; set; }
        public int MaxMessageLength { get; set; }
        public StoreBrandingViewModel? StoreBranding { get; set; }
        /// <summary>
        /// Starts as an empty model rather than null, so the page can read its fields before
        /// anything is posted.
        /// </summary>
        public DonationViewModel Donation { get; set; } = new();
    }
}
