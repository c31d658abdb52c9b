// Stand-in of BTCPay Server: its app service and app types.
using System.Security.Cryptography;
using BTCPayServer.Data;
using BTCPayServer.Services.Invoices;
using Microsoft.EntityFrameworkCore;

namespace BTCPayServer.Services.Apps;

/// <summary>
/// This stub keeps only the type name and default settings; BTCPay Server's app types also supply a
/// description and links to configure and view the app.
/// </summary>
public abstract class AppBaseType
{
    public string Type { get; protected set; }
    public abstract Task SetDefaultSettings(AppData appData, string defaultCurrency);
}

public class AppService(ApplicationDbContextFactory dbContextFactory, IEnumerable<AppBaseType> appTypes)
{
    public async Task<AppData> GetApp(string appId, string appType, bool includeStore = false, bool includeArchived = false)
    {
        await using var ctx = dbContextFactory.CreateContext();
        var apps = ctx.Apps.Where(a => a.Id == appId && (appType == null || a.AppType == appType) && (includeArchived || !a.Archived));
        return await (includeStore ? apps.Include(a => a.StoreData) : apps).FirstOrDefaultAsync();
    }

    public Task SetDefaultSettings(AppData app, string defaultCurrency) =>
        appTypes.First(t => t.Type == app.AppType).SetDefaultSettings(app, defaultCurrency);

    public async Task UpdateOrCreateApp(AppData app)
    {
        await using var ctx = dbContextFactory.CreateContext();
        if (app.Id != null)
            ctx.Update(app);
        else
        {
            app.Id = GetRandomOrderId(20);
            ctx.Add(app);
        }
        await ctx.SaveChangesAsync();
    }

    public Task SetArchived(AppData app, bool archived)
    {
        app.Archived = archived;
        return UpdateOrCreateApp(app);
    }

    public static string GetAppSearchTerm(AppData app) => $"appid:{app.Id}";

    public static string GetAppInternalTag(string appId) => "APP#" + appId;

    public static string[] GetAppInternalTags(InvoiceEntity invoice) =>
        invoice.InternalTags.Where(t => t.StartsWith("APP#")).Select(t => t[4..]).ToArray();

    public static string GetRandomOrderId(int length) => RandomNumberGenerator.GetHexString(length, true);
}
