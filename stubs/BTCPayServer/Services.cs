// Stand-in of BTCPay Server: currency data and formatting.
using System.Globalization;
using BTCPayServer.Services.Rates;

namespace BTCPayServer.Services
{
    /// <summary>Resolves stored files' URLs; the stand-in stores no files.</summary>
    public class UriResolver;

    public class DisplayFormatter(CurrencyNameTable currencies)
    {
        public enum CurrencyFormat { Code, Symbol }

        public string Currency(decimal value, string currency, CurrencyFormat format)
        {
            var data = currencies.GetCurrencyData(currency, true);
            var amount = value.ToString("N" + data.Divisibility, CultureInfo.InvariantCulture);
            return format == CurrencyFormat.Symbol && data.Symbol != null ? data.Symbol + amount : $"{amount} {data.Code}";
        }
    }
}

namespace BTCPayServer.Services.Rates
{
    public record CurrencyData(string Code, int Divisibility, string Symbol = null);

    public class CurrencyNameTable
    {
        /// <summary>
        /// This stub knows only BTC, USD and EUR, unlike BTCPay Server's full currency table; other
        /// codes fall back to two decimals and no symbol.
        /// </summary>
        private static readonly CurrencyData[] Currencies = [new("BTC", 8, "₿"), new("USD", 2, "$"), new("EUR", 2, "€")];

        public CurrencyData GetCurrencyData(string currencyCode, bool useFallback) =>
            Currencies.FirstOrDefault(c => c.Code == currencyCode) ?? (useFallback ? new(currencyCode, 2) : null);
    }
}
