// Stand-in of BTCPay Server: the small server types the plug-in uses.
using System.Text.RegularExpressions;
using BTCPayServer.Data;
using Microsoft.AspNetCore.Mvc.ActionConstraints;

namespace BTCPayServer
{
    public static class AuthenticationSchemes { public const string Cookie = "Identity.Application"; }

    public static class CorsPolicies { public const string All = "All"; }

    public static class ZoneLimits { public const string PublicInvoices = "public-invoices"; }

    public static class WellKnownTempData
    {
        public const string SuccessMessage = nameof(SuccessMessage), ErrorMessage = nameof(ErrorMessage);
    }

    public class BitpayHttpException(string message) : Exception(message);

    public class EventAggregator
    {
        private event Action<object> Published;

        public void Publish<T>(T evt) => Published?.Invoke(evt);

        public IDisposable Subscribe<T>(Action<T> handler)
        {
            Action<object> subscription = evt => { if (evt is T t) handler(t); };
            Published += subscription;
            return new Subscription(() => Published -= subscription);
        }

        private class Subscription(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }
    }

    public static class HttpContextExtensions
    {
        public static StoreData GetStoreDataOrNull(this HttpContext context) => context.Items[nameof(StoreData)] as StoreData;
        public static AppData GetAppDataOrNull(this HttpContext context) => context.Items[nameof(AppData)] as AppData;
    }

    public static class ColorPalette
    {
        public static bool IsValid(string color) => Regex.IsMatch(color, "^#[0-9a-fA-F]{6}$");
    }
}

namespace BTCPayServer.Filters
{
    /// <summary>Routes without an app id ("/") match only where a domain maps to an app: the stand-in maps none.</summary>
    public class DomainMappingConstraintAttribute(string appType) : Attribute, IActionConstraint
    {
        public string AppType => appType;
        public int Order => 0;
        public bool Accept(ActionConstraintContext context) => context.RouteContext.RouteData.Values.ContainsKey("appId");
    }

    /// <summary>The stand-in sets no X-Frame-Options header, so Unset has nothing to remove.</summary>
    public class XFrameOptionsAttribute(XFrameOptionsAttribute.XFrameOptions options) : Attribute
    {
        public enum XFrameOptions { Unset }

        public XFrameOptions Options => options;
    }
}

namespace BTCPayServer.Models
{
    public class StoreBrandingViewModel
    {
        public string BrandColor { get; set; }

        /// <summary>
        /// Only the brand colour is filled in this stub; BTCPay Server also sets the store's logo
        /// and custom stylesheet URLs.
        /// </summary>
        public static Task<StoreBrandingViewModel> CreateAsync(HttpRequest request, Services.UriResolver uriResolver, StoreBlob storeBlob) =>
            Task.FromResult(new StoreBrandingViewModel { BrandColor = storeBlob.BrandColor });
    }
}
