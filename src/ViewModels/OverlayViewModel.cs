/*
 * Data for the overlay page: its title, the socket URL it connects to, an alert image, a voice and
 * an accent colour.
 */
namespace BTCPayServer.Plugins.CheddarChatLite.ViewModels
{
    public class OverlayViewModel
    {
        public string? Title { get; set; }
        public string? SocketUrl { get; set; }
        public string? ImageUrl { get; set; }
        public string? Voice { get; set; }
        public string? AccentColor { get; set; }
    }
}
