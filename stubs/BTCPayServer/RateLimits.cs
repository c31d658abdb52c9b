// Replacement of NicolasDorier.RateLimits (not served here): counts requests per zone and remote address
// in a time window and answers 429 past the zone's limit.
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace NicolasDorier.RateLimits
{
    public enum RateLimitsScope { RemoteAddress }

    public class RateLimitService
    {
        private readonly Dictionary<string, (int Limit, TimeSpan Window)> _zones = new();
        private readonly Dictionary<string, List<DateTimeOffset>> _requests = new();

        public void SetZone(string zone, int limit, TimeSpan window) => _zones[zone] = (limit, window);

        public bool Throttle(string zone, string key)
        {
            var (limit, window) = _zones[zone];
            var now = DateTimeOffset.UtcNow;
            lock (_requests)
                return (_requests[zone + key] = [.. _requests.GetValueOrDefault(zone + key, []).Where(t => t > now - window), now]).Count <= limit;
        }
    }

    public class RateLimitsFilterAttribute(string zone) : Attribute, IAsyncActionFilter
    {
        public RateLimitsScope Scope { get; set; }

        public Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            var http = context.HttpContext;
            if (http.RequestServices.GetRequiredService<RateLimitService>().Throttle(zone, " " + http.Connection.RemoteIpAddress))
                return next();
            context.Result = new StatusCodeResult(429);
            return Task.CompletedTask;
        }
    }
}
