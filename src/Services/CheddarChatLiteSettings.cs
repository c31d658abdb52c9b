/*
 * Per-app settings, stored on the app and read again wherever they are used, so a saved change
 * applies from the next alert or request on.
 */
namespace BTCPayServer.Plugins.CheddarChatLite.Services
{
    public class CheddarChatLiteSettings
    {
        public string? Title { get; set; }
        public string? Currency { get; set; }
        public string? Description { get; set; }
        public bool ShowHeader { get; set; } = true;
        public string? ButtonText { get; set; } = "Send";
        /// <summary>
        /// Zero by default; PlayTestAlert uses at least 1 for its test amount.
        /// </summary>
        public decimal MinAmount { get; set; }
        public int MaxMessageLength { get; set; } = 200;
        public bool AutoPlay { get; set; } = true;
        public string? AlertImageUrl { get; set; }
        /// <summary>How long each alert shows on the overlay, in seconds.</summary>
        public int AlertDuration { get; set; } = 10;
        public bool TextToSpeech { get; set; }
        /// <summary>
        /// Never null by default, unlike the nullable text fields.
        /// </summary>
        public string Voice { get; set; } = string.Empty;
        /// <summary>
        /// While this is null or empty, IsOverlayKeyValid rejects every overlay key.
        /// </summary>
        public string? OverlayKey { get; set; }
    }
}
