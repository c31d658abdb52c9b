// Stand-in of BTCPay Server's plug-in API (BTCPayServer.Abstractions).
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Newtonsoft.Json;

namespace BTCPayServer.Abstractions.Contracts
{
    public interface IBTCPayServerPlugin
    {
        string Name { get; }
        string Description { get; }
        void Execute(IServiceCollection services);
    }

    public interface IUIExtension
    {
        string Location { get; }
        string Partial { get; }
    }
}

namespace BTCPayServer.Abstractions.Models
{
    /// <summary>
    /// This stub has only name, description and service registration; BTCPay Server's plug-in base
    /// also carries an identifier, a version and dependencies.
    /// </summary>
    public abstract class BaseBTCPayServerPlugin : Contracts.IBTCPayServerPlugin
    {
        public abstract string Name { get; }
        public abstract string Description { get; }
        public abstract void Execute(IServiceCollection services);
    }

    public class StatusMessageModel
    {
        public enum StatusSeverity { Success, Error }

        public string Html { get; set; }
        public StatusSeverity Severity { get; set; }
        public bool AllowDismiss { get; set; }
    }
}

namespace BTCPayServer.Abstractions.Extensions
{
    public static class Extensions
    {
        private record UIExtension(string Location, string Partial) : Contracts.IUIExtension;

        public static void SetStatusMessageModel(this ITempDataDictionary tempData, Models.StatusMessageModel model) =>
            tempData[nameof(Models.StatusMessageModel)] = JsonConvert.SerializeObject(model);

        public static IServiceCollection AddUIExtension(this IServiceCollection services, string location, string partialViewPath) =>
            services.AddSingleton<Contracts.IUIExtension>(new UIExtension(location, partialViewPath));

        public static string GetAbsoluteRoot(this HttpRequest request) => $"{request.Scheme}://{request.Host}{request.PathBase}";
    }
}
