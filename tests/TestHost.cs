/*
 * Starts an ABP application with the SqlSugarCore module, configured from in-memory settings, and
 * defines the entities and EF Core model that tests create tables from. StartAsync lays caller
 * settings over defaults (telemetry off, a fresh in-memory SQLite default connection) and
 * initializes the application. DatabaseAsync then initializes the resolved IDatabaseServices
 * against TestDbContext and creates its database. RecordingLifecycle records the Initialized calls
 * it receives. RowsAsync and CachedAsync inspect the results from outside, through a JSON backup
 * and the hybrid cache.
 */
using System.Text.Json;
using Dalrafen.Abp.ORMCore;
using Dalrafen.Abp.ORMCore.Data;
using Dalrafen.Abp.SqlSugarCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp;
using Volo.Abp.Auditing;
using Volo.Abp.Caching.Hybrid;
using Volo.Abp.Data;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Modularity;

namespace Dalrafen.Abp.SqlSugarCore.Tests;

[DependsOn(typeof(AbpSqlSugarCoreModule))]
public class TestModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddSingleton<RecordingLifecycle>();
        // The factory hands back the same singleton, so a test that resolves RecordingLifecycle
        // sees the counts written by the instance registered as the lifecycle.
        context.Services.AddSingleton<IDbContextApplicationLifecycles>(sp => sp.GetRequiredService<RecordingLifecycle>());
    }
}

/// <summary>A lifecycle of the application's own, which each Initialize runs after the default one.</summary>
public class RecordingLifecycle : IDbContextApplicationLifecycles
{
    /// <summary>
    /// Incremented on each Initialized call, and kept for the life of the host because the instance
    /// is a singleton.
    /// </summary>
    public int Runs { get; private set; }
    public IDatabaseServices? Last { get; private set; }

    public void Initialized(IDatabaseServices databaseServices)
    {
        Runs++;
        Last = databaseServices;
    }
}

/// <summary>An ABP application that loads the module, with settings given through configuration.</summary>
public sealed class TestHost : IDisposable
{
    private readonly IAbpApplicationWithInternalServiceProvider _application;

    private TestHost(IAbpApplicationWithInternalServiceProvider application) => _application = application;

    /// <summary>
    /// A new GUID gives each call a distinct database name, and Cache=Shared lets connections
    /// opened with the same string reach the same in-memory database.
    /// </summary>
    public static string NewSqlite() => $"Data Source=t{Guid.NewGuid():N};Mode=Memory;Cache=Shared";

    public static async Task<TestHost> StartAsync(Dictionary<string, string?>? settings = null)
    {
        var values = new Dictionary<string, string?>
        {
            ["Abp:Telemetry:IsEnabled"] = "false",
            [$"{DalrafenAbpORMCoreConsts.DbConnectionOptionKey}:ConnectionStrings:Default"] = NewSqlite(),
        };
        // Caller values are written after the defaults, so a caller key such as the default
        // connection string replaces the default value.
        foreach (var setting in settings ?? new()) values[setting.Key] = setting.Value;
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(values).Build();
        // ReplaceConfiguration makes the module bind its options from these in-memory values.
        var application = await AbpApplicationFactory.CreateAsync<TestModule>(o => o.Services.ReplaceConfiguration(configuration));
        await application.InitializeAsync();
        return new TestHost(application);
    }

    public IServiceProvider Services => _application.ServiceProvider;

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// This is the fresh SQLite string from StartAsync unless the settings replaced it.
    /// </summary>
    public string DefaultConnectionString => Get<IOptions<DbConnectionOption>>().Value.ConnectionStrings["Default"]!;

    /// <summary>Initialized database services with their tables, on a new database unless one is named.</summary>
    public async Task<IDatabaseServices> DatabaseAsync(string? connectionString = null, Action<ModelBuilder>? model = null)
    {
        var database = Get<IDatabaseServices>();
        // With no connection string given, each call gets its own new in-memory database, and with
        // no model given, TestDbContext.Map defines the tables.
        database.Initialize(typeof(TestDbContext), connectionString ?? NewSqlite(), model ?? TestDbContext.Map);
        await database.CreateDatabaseAsync();
        return database;
    }

    /// <summary>The stored rows of a table, soft-deleted ones too, read from a backup.</summary>
    public static async Task<List<Dictionary<string, JsonElement>>> RowsAsync(IDatabaseServices database, string table)
    {
        var directory = Path.Combine(Path.GetTempPath(), "sugar-tests");
        // A GUID file name keeps separate backups in the shared temp directory from overwriting
        // each other.
        var name = $"{Guid.NewGuid():N}.json";
        Assert.True(await database.BackupDataBaseAsync(directory, name));
        using var json = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(directory, name)));
        // Expects the backup JSON to hold Tables, then the table name, then Rows, with each row a
        // map from column name to value. GetProperty throws if the table is absent.
        return json.RootElement.GetProperty("Tables").GetProperty(table).GetProperty("Rows").Deserialize<List<Dictionary<string, JsonElement>>>()!;
    }

    /// <summary>Whether the hybrid cache still holds the entry of a ConnectionConfigManager key.</summary>
    public static async Task<bool> CachedAsync(TestHost host, string key)
    {
        var cached = true;
        // GetOrCreateAsync runs the factory only on a miss, so the flag stays true only when the
        // entry was present. A miss stores an empty ConnectionConfigCache under the key, so a
        // second call returns true.
        await host.Get<IHybridCache<ConnectionConfigCache>>().GetOrCreateAsync(key, () =>
        {
            cached = false;
            return Task.FromResult(new ConnectionConfigCache());
        });
        return cached;
    }

    public void Dispose() => _application.Dispose();
}

public class Book : Entity<Guid>, ISoftDelete, IHasConcurrencyStamp
{
    public Book()
    {
    }

    /// <summary>
    /// Only this constructor assigns a new Id. The parameterless one leaves Id at its default
    /// value.
    /// </summary>
    public Book(string title, int price = 0) : base(Guid.NewGuid())
    {
        Title = title;
        Price = price;
    }

    public string Title { get; set; } = "";
    public int Price { get; set; }
    public bool IsDeleted { get; set; }
    /// <summary>
    /// Each instance starts with its own stamp, which Map marks as the concurrency token.
    /// </summary>
    public string ConcurrencyStamp { get; set; } = Guid.NewGuid().ToString("N");
}

public class Note : Entity<Guid>, IHasDeletionTime
{
    public Note() : base(Guid.NewGuid())
    {
    }

    public bool IsDeleted { get; set; }
    public DateTime? DeletionTime { get; set; }
    public string? Text { get; set; }
}

public class Memo : Entity<Guid>, IDeletionAuditedObject
{
    public Memo() : base(Guid.NewGuid())
    {
    }

    public bool IsDeleted { get; set; }
    public DateTime? DeletionTime { get; set; }
    public Guid? DeleterId { get; set; }
}

public class Counter : Entity<int>
{
    public string Name { get; set; } = "";
}

public class Bag : Entity<Guid>, IHasExtraProperties
{
    public Bag() : base(Guid.NewGuid())
    {
    }

    public ExtraPropertyDictionary ExtraProperties { get; protected set; } = new();
}

public class TestDbContext : DbContext
{
    public DbSet<Book> Books { get; set; } = null!;
    public DbSet<Note> Notes { get; set; } = null!;
    public DbSet<Memo> Memos { get; set; } = null!;
    public DbSet<Counter> Counters { get; set; } = null!;
    public DbSet<Bag> Bags { get; set; } = null!;

    /// <summary>
    /// DatabaseAsync passes this as the default model. The table names set here are the names
    /// RowsAsync looks up.
    /// </summary>
    public static void Map(ModelBuilder builder)
    {
        builder.Entity<Book>(b =>
        {
            b.ToTable("Books");
            // The stored column is title_text, so rows read through RowsAsync carry that key
            // rather than Title.
            b.Property(x => x.Title).HasColumnName("title_text");
            b.Property(x => x.ConcurrencyStamp).IsConcurrencyToken();
        });
        builder.Entity<Note>(b =>
        {
            b.ToTable("Notes");
            b.Property(x => x.Id).ValueGeneratedOnAdd();
        });
        builder.Entity<Memo>().ToTable("Memos");
        builder.Entity<Counter>(b =>
        {
            b.ToTable("Counters");
            b.HasKey(x => x.Id);
            // Counter has no constructor that sets Id, so with the key generated on add a new
            // Counter gets its int Id when it is inserted.
            b.Property(x => x.Id).ValueGeneratedOnAdd();
        });
        builder.Entity<Bag>().ToTable("Bags");
    }
}
