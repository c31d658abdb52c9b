// Stand-in of BTCPay Server: its database (in memory here), apps and stores.
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace BTCPayServer.Data;

public class AppData
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string StoreDataId { get; set; }
    public StoreData StoreData { get; set; }
    public string AppType { get; set; }
    public bool Archived { get; set; }
    public DateTimeOffset Created { get; set; } = DateTimeOffset.UtcNow;
    public string Settings { get; set; }

    public T GetSettings<T>() where T : new() => Settings == null ? new T() : JsonConvert.DeserializeObject<T>(Settings);

    public void SetSettings(object value) => Settings = JsonConvert.SerializeObject(value);
}

public class StoreData
{
    public string Id { get; set; }
    public string StoreName { get; set; }
    /// <summary>
    /// A single string stands for the store's payment setup in this stub, unlike BTCPay Server's
    /// per-method configuration; null means the store cannot take payments.
    /// </summary>
    public string PaymentMethod { get; set; }
    public string Blob { get; set; } = "{}";

    public StoreBlob GetStoreBlob() => JsonConvert.DeserializeObject<StoreBlob>(Blob);
}

public class StoreBlob
{
    public string DefaultCurrency { get; set; } = "USD";
    public string BrandColor { get; set; }
}

public class ApplicationDbContext(DbContextOptions options) : DbContext(options)
{
    public DbSet<AppData> Apps { get; set; }
    public DbSet<StoreData> Stores { get; set; }
}

public class ApplicationDbContextFactory(DbContextOptions options)
{
    public ApplicationDbContext CreateContext() => new(options);
}
