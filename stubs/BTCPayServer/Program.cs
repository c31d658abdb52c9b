// Stand-in of BTCPay Server: starts the host, loads the plug-ins as the server does and seeds two stores.
using System.Reflection;
using System.Security.Claims;
using BTCPayServer;
using BTCPayServer.Abstractions.Contracts;
using BTCPayServer.Client;
using BTCPayServer.Controllers;
using BTCPayServer.Data;
using BTCPayServer.Services;
using BTCPayServer.Services.Apps;
using BTCPayServer.Services.Invoices;
using BTCPayServer.Services.Rates;
using Microsoft.AspNetCore.Authentication;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using NicolasDorier.RateLimits;

var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;
var mvc = services.AddControllersWithViews();
services.AddRazorPages();
services.AddLocalization().AddSingleton<IStringLocalizer, StringLocalizer<Program>>();
services.AddCors(o => o.AddPolicy(CorsPolicies.All, p => p.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));
services.AddAuthentication(AuthenticationSchemes.Cookie).AddCookie(AuthenticationSchemes.Cookie, o => o.LoginPath = "/login");
// In this stub any signed-in user passes once the route's store or app exists; BTCPay Server also
// requires the user's store role to grant the permission.
services.AddAuthorization(o => o.AddPolicy(Policies.CanModifyStoreSettings,
    p => p.RequireAuthenticatedUser().RequireAssertion(c => FindStore((HttpContext)c.Resource))));
services.AddSingleton(new ApplicationDbContextFactory(new DbContextOptionsBuilder()
    .UseInMemoryDatabase(Guid.NewGuid().ToString()).Options));
var rateLimits = new RateLimitService();
rateLimits.SetZone(ZoneLimits.PublicInvoices, 10, TimeSpan.FromMinutes(1));
services.AddSingleton(rateLimits).AddSingleton<AppService>().AddSingleton<InvoiceRepository>().AddSingleton<EventAggregator>()
    .AddSingleton<CurrencyNameTable>().AddSingleton<DisplayFormatter>().AddSingleton<UriResolver>().AddTransient<UIInvoiceController>();

foreach (var path in Directory.GetFiles(builder.Configuration["plugins"] ?? AppContext.BaseDirectory, "BTCPayServer.Plugins.*.dll"))
{
    var assembly = Assembly.LoadFrom(Path.GetFullPath(path));
    mvc.AddApplicationPart(assembly);
    foreach (var type in assembly.GetTypes().Where(t => !t.IsAbstract && typeof(IBTCPayServerPlugin).IsAssignableFrom(t)))
        ((IBTCPayServerPlugin)Activator.CreateInstance(type)).Execute(services);
}

var host = builder.Build();
using (var ctx = host.Services.GetRequiredService<ApplicationDbContextFactory>().CreateContext())
{
    ctx.Stores.AddRange(new StoreData { Id = "demo", StoreName = "Demo Store", PaymentMethod = "BTC", Blob = "{\"BrandColor\":\"#1E7A44\"}" },
        new StoreData { Id = "unpaid", StoreName = "Store without payment method" });
    ctx.SaveChanges();
}
host.UseWebSockets();
host.UseCors();
// Signs anyone in as demo without credentials, unlike BTCPay Server's login, which checks a
// password.
host.MapGet("/login", async (HttpContext http, string returnUrl) =>
{
    var identity = new ClaimsIdentity([new Claim(ClaimTypes.Name, "demo")], AuthenticationSchemes.Cookie);
    await http.SignInAsync(AuthenticationSchemes.Cookie, new ClaimsPrincipal(identity));
    return Results.LocalRedirect(returnUrl ?? "/");
});
host.MapControllers();
host.MapRazorPages();
host.Run();

// The policy finds the route's store, or the app (archived too) with its store, for the controllers.
static async Task<bool> FindStore(HttpContext http)
{
    var app = http.GetRouteValue("appId") is string appId
        ? await http.RequestServices.GetRequiredService<AppService>().GetApp(appId, null, true, true)
        : null;
    await using var ctx = http.RequestServices.GetRequiredService<ApplicationDbContextFactory>().CreateContext();
    var store = app?.StoreData ?? await ctx.Stores.FirstOrDefaultAsync(s => s.Id == (string)http.GetRouteValue("storeId"));
    http.Items[nameof(AppData)] = app;
    http.Items[nameof(StoreData)] = store;
    return store is not null;
}

public partial class Program { }
