/*
 * Form model for the app's settings page. It holds the app and store identity, the archived flag,
 * the store's default currency and a search term, plus the editable fields that mirror
 * CheddarChatLiteSettings.
 */
namespace BTCPayServer.Plugins.CheddarChatLite.ViewModels
{
    public class UpdateSettingsViewModel
    {
        public string? Id { get; set; }
        public bool Archived { get; set; }
        public string? StoreId { get; set; }
        public string? StoreDefaultCurrency { get; set; }
        public string? SearchTerm { get; set; }
        public string? Title { get; set; }
        public string? Currency { get; set; }
        public string? Description { get; set; }
        public bool ShowHeader { get; set; }
        public string? ButtonText { get; set; }
        public decimal MinAmount { get; set; }
        public int MaxMessageLength { get; set; }
        public bool AutoPlay { get; set; }
        public string? AlertImageUrl { get; set; }
        public int AlertDuration { get; set; }
        public bool TextToSpeech { get; set; }
        /// <summary>
        /// May be null here, while CheddarChatLiteSettings.Voice defaults to an empty string.
        /// </summary>
        public string? Voice { get; set; }
    }
}
