/*
 * The donation form's input on the public page: a name, an amount and a message.
 */
namespace BTCPayServer.Plugins.CheddarChatLite.ViewModels
{
    public class DonationViewModel
    {
        public string? Name { get; set; }
        public decimal Amount { get; set; }
        public string? Message { get; set; }
    }
}
