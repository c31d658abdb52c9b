using System.Linq;

namespace BTCPayServer.Plugins.CheddarChatLite.Services
{
    /// <summary>The voices for text to speech: language tags that browsers' speech synthesis takes.</summary>
    public static class CheddarChatLiteVoices
    {
        public static readonly string[] All = { "en-US", "en-GB", "de-DE", "es-ES", "fr-FR", "it-IT", "ja-JP", "pt-BR" };

        public static bool IsValid(string? voice)
        {
            return All.Contains(voice);
        }
    }
}
