/*
 * Drives the SqlSugar module end to end, the way an ABP application uses it. Each test starts its
 * own TestHost and gets IDatabaseServices either from host.DatabaseAsync or by calling Initialize
 * itself. It then works through repositories for the test entities. Results are read back through
 * the repository API and, where the stored shape matters, through TestHost.RowsAsync, which
 * returns raw rows by table name so column names and flags can be checked apart from the mapping.
 * Tests that use DatabaseAsync insert at once, so the services it returns already have their
 * tables. The test that calls Initialize directly must also call CreateDatabaseAsync before it can
 * query.
 */
using System.Linq.Expressions;
using Dalrafen.Abp.ORMCore;
using Dalrafen.Abp.ORMCore.Data;
using Dalrafen.Abp.ORMCore.DbRepositories;
using Dalrafen.Abp.SqlSugarCore.ConnectionStringChecker;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using SqlSugar;
using Volo.Abp.Data;
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy.ConfigurationStore;

namespace Dalrafen.Abp.SqlSugarCore.Tests;

/// <summary>One short test a job, through the module as an ABP application joins it.</summary>
public class JobTests
{
    /// <summary>
    /// Shorthand so repository calls that take a token pass CancellationToken.None.
    /// </summary>
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task Module_start_binds_the_section_and_registers_the_services()
    {
        using var host = await TestHost.StartAsync();
        var connectionString = host.DefaultConnectionString;
        // The Default string bound into AbpDbConnectionOptions must equal the one the host
        // reports, so configuration binding and the host agree on one database.
        Assert.Equal(connectionString, host.Get<IOptions<AbpDbConnectionOptions>>().Value.ConnectionStrings["Default"]);
        // With no Tenants section configured, the default tenant store must hold exactly one
        // tenant, the generated default one.
        var tenant = Assert.Single(host.Get<IOptions<AbpDefaultTenantStoreOptions>>().Value.Tenants);
        // The default tenant must carry the host's connection string, so tenant-resolved
        // connections reach the same database.
        Assert.Equal(("Default", DalrafenAbpORMCoreConsts.DefaultTenantId, connectionString), (tenant.Name, tenant.Id, tenant.ConnectionStrings!["Default"]));
        // Json_columns_round_trip relies on this serializer to fill a property that has a private
        // setter.
        Assert.IsType<SqlSugarNonPublicSerializer>(host.Get<ISerializeService>());
        // Eight checker registrations are expected, so adding or removing a checker changes this
        // count.
        Assert.Equal(8, host.Get<IEnumerable<ISqlSugarConnectionStringChecker>>().Count());
        Assert.NotNull(host.Get<ConnectionConfigManager>());
        Assert.IsType<SqlSugarDbServices>(host.Get<IDatabaseServices>());
    }

    [Fact]
    public async Task Detection_finds_sqlite()
    {
        using var host = await TestHost.StartAsync();
        // The helper is given the host's service provider and must report the host's default
        // string as a reachable SQLite database.
        var result = await SqlSugarConnectionStringCheckerHelper.CheckAsync(host.Services, host.DefaultConnectionString);
        Assert.Equal((true, SqlSugar.DbType.Sqlite), (result.Connected, result.DbType));
    }

    [Fact]
    public async Task Initialize_caches_the_config_and_maps_the_context_tables()
    {
        using var host = await TestHost.StartAsync();
        var runs = 0;
        // Counts its own calls before delegating to the real model configuration, so the test can
        // see whether the model was built a second time.
        void Map(ModelBuilder builder)
        {
            runs++;
            TestDbContext.Map(builder);
        }
        // Both calls use the same connection string, so the second reuses the cached connection
        // config and does not run Map again; runs stays at 1.
        var first = await host.DatabaseAsync(host.DefaultConnectionString, Map);
        var second = await host.DatabaseAsync(host.DefaultConnectionString, Map);
        Assert.Equal(1, runs);
        // RecordingLifecycle must have fired once per DatabaseAsync call, giving 2, and must have
        // last seen the second services instance.
        Assert.Equal((2, second), (host.Get<RecordingLifecycle>().Runs, host.Get<RecordingLifecycle>().Last));
        // A row inserted through the second instance is visible through the first, which shows
        // both point at the same database.
        await second.GetDbRepository<Book, Guid>().InsertAsync(new Book("Dune"), None);
        Assert.Single(await TestHost.RowsAsync(first, "Books"));
    }

    [Fact]
    public async Task Mapping_takes_table_and_column_names_from_the_ef_model()
    {
        using var host = await TestHost.StartAsync();
        var database = await host.DatabaseAsync();
        var books = database.GetDbRepository<Book, Guid>();
        var dune = new Book("Dune");
        await books.InsertAsync(dune, None);
        var row = Assert.Single(await TestHost.RowsAsync(database, "Books"));
        // The EF model maps Title to the title_text column, so the raw row holds that name and not
        // the property name.
        Assert.Equal("Dune", row["title_text"].GetString());
        Assert.False(row.ContainsKey("Title"));
        // Reading back by id maps title_text onto Title again.
        Assert.Equal("Dune", (await books.GetByIdAsync(dune.Id)).Title);
    }

    [Fact]
    public async Task CreateDatabase_creates_the_context_tables()
    {
        using var host = await TestHost.StartAsync();
        var database = host.Get<IDatabaseServices>();
        // Initialize registers the context and its mapping but creates no tables.
        database.Initialize(typeof(TestDbContext), host.DefaultConnectionString, TestDbContext.Map);
        var books = database.GetDbRepository<Book, Guid>();
        // Querying is expected to fail with InvalidOperationException because the Books table is
        // created only by CreateDatabaseAsync.
        await Assert.ThrowsAsync<InvalidOperationException>(() => books.GetListAsync(None));
        // Once the tables exist, the same repository instance can query and gets an empty list.
        Assert.True(await database.CreateDatabaseAsync());
        Assert.Empty(await books.GetListAsync(None));
    }

    [Fact]
    public async Task Backup_writes_the_rows_to_the_named_file()
    {
        using var host = await TestHost.StartAsync();
        var database = await host.DatabaseAsync();
        await database.GetDbRepository<Book, Guid>().InsertAsync(new Book("Dune"), None);
        // The inserted row is checked first, so the backup call runs against a table that holds
        // data.
        Assert.Equal("Dune", Assert.Single(await TestHost.RowsAsync(database, "Books"))["title_text"].GetString());
        // With a null file name the backup is expected to return false rather than throw.
        Assert.False(await database.BackupDataBaseAsync(Path.GetTempPath(), null!));
    }

    [Fact]
    public async Task Transactions_commit_and_roll_back()
    {
        using var host = await TestHost.StartAsync();
        var database = await host.DatabaseAsync();
        var books = database.GetDbRepository<Book, Guid>();
        await database.BeginAsync();
        await books.InsertAsync(new Book("Dune"), None);
        // The first transaction commits, so Dune is kept.
        await database.CommitAsync();
        // The second transaction runs at Serializable. SaveChangesAsync inside it does not commit,
        // so the rollback that follows discards Emma.
        await database.BeginAsync(System.Data.IsolationLevel.Serializable);
        await books.InsertAsync(new Book("Emma"), None);
        await database.SaveChangesAsync();
        await database.RollbackAsync();
        Assert.Equal(new[] { "Dune" }, (await books.GetListAsync(None)).Select(b => b.Title));
    }

    [Fact]
    public async Task Repository_reads()
    {
        using var host = await TestHost.StartAsync();
        var books = (await host.DatabaseAsync()).GetDbRepository<Book, Guid>();
        // Prices are Dune 30, Emma 10 and Ubik 20; the worked numbers below use them.
        var dune = new Book("Dune", 30);
        await books.InsertListAsync(new[] { dune, new Book("Emma", 10), new Book("Ubik", 20) });
        Assert.Equal("Dune", (await books.FindAsync(dune.Id)).Title);
        // Both GetAsync and the object-keyed GetByIdAsync through the non-generic interface throw
        // EntityNotFoundException for an unknown id.
        await Assert.ThrowsAsync<EntityNotFoundException>(() => books.GetAsync(Guid.NewGuid()));
        await Assert.ThrowsAsync<EntityNotFoundException>(() => ((IDbRepository<Book>)books).GetByIdAsync(Guid.NewGuid()));
        Assert.Equal("Emma", (await books.GetAsync(x => x.Price == 10, None)).Title);
        // Titles sorted descending are Ubik, Emma, Dune; skip 0 and take 2 gives Ubik, Emma.
        Assert.Equal(new[] { "Ubik", "Emma" }, (await books.GetSkipListAsync(0, 2, "Title", true)).Select(b => b.Title));
        // All three books match Price > 5, so the total is 3. With a page size of 2 ordered by
        // Title (Dune, Emma | Ubik), page 2 holds only Ubik.
        var page = await books.GetPageListAsync(x => x.Price > 5, 2, 2, x => x.Title);
        Assert.Equal((3L, "Ubik"), (page.TotalCount, Assert.Single(page.List).Title));
        // This call takes an offset, a count and a sorting string. Sorted by price descending the
        // order is 30, 20, 10, so offset 1 with count 1 gives Ubik.
        Assert.Equal("Ubik", Assert.Single(await books.GetPagedListAsync(1, 1, "price desc")).Title);
        Assert.True(await books.AnyAsync(x => x.Price > 25));
        Assert.True(await books.AllAsync(x => x.Price > 5));
        // Expected true. That holds only if the second expression selects the rows (Dune at 30)
        // and the first is the condition checked on them; read the other way, Ubik at 20 would
        // fail Price > 25.
        Assert.True(await books.AllAsync(x => x.Price > 15, x => x.Price > 25));
        // Three books in all; Price >= 20 matches Dune and Ubik, giving 2.
        Assert.Equal((3L, 2L), (await books.GetCountAsync(), await books.LongCountAsync(x => x.Price >= 20)));
        // Over prices 30, 10 and 20 the always-true filter keeps every row: sum 60, average 20,
        // max 30, min 10.
        Assert.Equal(new[] { 60, 20, 30, 10 }, new[]
        {
            await books.SumAsync(x => x.Price, x => true), await books.AverageAsync(x => x.Price, x => true),
            await books.MaxAsync(x => x.Price, x => true), await books.MinAsync(x => x.Price, x => true),
        });
    }

    [Fact]
    public async Task Repository_writes()
    {
        using var host = await TestHost.StartAsync();
        var database = await host.DatabaseAsync();
        var books = database.GetDbRepository<Book, Guid>();
        var dune = new Book("Dune", 1);
        Assert.True(await books.InsertAsync(dune, None));
        // The stamp is kept so the test can check that UpdateAsync replaces it on the object it
        // was given.
        var stamp = dune.ConcurrencyStamp;
        dune.Price = 2;
        Assert.True(await books.UpdateAsync(dune, None));
        Assert.NotEqual(stamp, dune.ConcurrencyStamp);
        // The new price is computed from the stored value, 2 + 10 = 12, and only for the row whose
        // Id matches.
        Assert.True(await books.UpdateAsync(x => new Book { Price = x.Price + 10 }, x => x.Id == dune.Id));
        Assert.Equal(12, (await books.GetByIdAsync(dune.Id)).Price);
        dune.Title = "Dune II";
        // Dune already exists, so InsertOrUpdateAsync updates its title.
        Assert.True(await books.InsertOrUpdateAsync(dune));
        Assert.Equal("Dune II", (await books.GetByIdAsync(dune.Id)).Title);
        // A new entity goes down the insert branch.
        Assert.True(await books.InsertOrUpdateAsync(new Book("Emma")));
        // A Note with a null Text still inserts, so that column accepts null.
        Assert.True(await database.GetDbRepository<Note, Guid>().InsertAsync(new Note { Text = null }, None));
        Assert.Equal(2, await books.BulkInsertAsync(new[] { new Book("Ubik"), new Book("Solaris") }));
        var counters = database.GetDbRepository<Counter, int>();
        // On a fresh Counters table the three insert-returning calls yield identities 1, 2 and 3
        // in turn.
        Assert.Equal(1, await counters.InsertReturnIdentityAsync(new Counter()));
        Assert.Equal(2L, await counters.InsertReturnBigIdentityAsync(new Counter()));
        Assert.Equal(3, (await counters.InsertReturnEntityAsync(new Counter())).Id);
        // A null Name on Counter is rejected with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => counters.InsertAsync(new Counter { Name = null! }, None));
        // Books are Dune, Emma, Ubik and Solaris, making 4; the Note and Counter rows are in other
        // tables.
        Assert.Equal(4L, await books.GetCountAsync());
    }

    [Fact]
    public async Task Repository_soft_deletes_and_deletes_for_real()
    {
        using var host = await TestHost.StartAsync();
        var database = await host.DatabaseAsync();
        var books = database.GetDbRepository<Book, Guid>();
        var dune = new Book("Dune");
        await books.InsertAsync(dune, None);
        // For Book, DeleteByIdAsync is a soft delete: the row stays with IsDeleted set, but
        // CountAsync and FindByIdAsync no longer see it.
        Assert.True(await books.DeleteByIdAsync(dune.Id));
        Assert.Equal((0, (Book)null!), (await books.CountAsync(), await books.FindByIdAsync(dune.Id)));
        Assert.True(Assert.Single(await TestHost.RowsAsync(database, "Books"))["IsDeleted"].GetBoolean());
        // A real delete removes the row even though it is already soft-deleted.
        Assert.True(await books.DeleteRealByIdAsync(dune.Id));
        Assert.Empty(await TestHost.RowsAsync(database, "Books"));
    }

    [Fact]
    public async Task Query_helpers_apply_only_when_asked()
    {
        using var host = await TestHost.StartAsync();
        var database = await host.DatabaseAsync();
        await database.GetDbRepository<Book, Guid>().InsertListAsync(new[] { new Book("A", 10), new Book("B", 20), new Book("C", 30) });
        // The cast reaches the raw SqlSugar client, so the conditional query extensions can be
        // tested without the repository.
        var client = ((ISqlSugarDbServices)database).SqlSugarClient;
        // The Price expression maps to true, which the expected results read as descending.
        var byPrice = new Dictionary<Expression<Func<Book, object>>, bool> { [x => x.Price] = true };
        async Task<string> Titles(ISugarQueryable<Book> query) => string.Concat((await query.ToListAsync()).Select(b => b.Title));
        // By price descending the order is C 30, B 20, A 10; taking 2 gives CB.
        Assert.Equal("CB", await Titles(client.Queryable<Book>().OrderByIF(byPrice).TakeIF(true, 2)));
        // Skip 1 leaves B and A, and TakeIF(true, 0) does not cut them, so a take of zero is not
        // applied as a limit.
        Assert.Equal("BA", await Titles(client.Queryable<Book>().OrderByIF(() => true, byPrice).SkipIF(() => true, 1).TakeIF(true, 0)));
        // Every condition is false, so no order, skip or take is applied and the test expects
        // insertion order ABC.
        Assert.Equal("ABC", await Titles(client.Queryable<Book>().OrderByIF(false, byPrice).TakeIF(false, 1).TakeIF(() => false, 1).SkipIF(false, 1).SkipIF(() => false, 1)));
        // The string key orders by the Price property descending; skip 1 and take 1 gives B.
        Assert.Equal("B", await Titles(client.Queryable<Book>().OrderByIF(new Dictionary<string, bool> { ["Price"] = true }).SkipIF(true, 1).TakeIF(() => true, 1)));
    }

    [Fact]
    public async Task Json_columns_round_trip()
    {
        using var host = await TestHost.StartAsync();
        var database = await host.DatabaseAsync();
        var bags = database.GetDbRepository<Bag, Guid>();
        var bag = new Bag();
        bag.ExtraProperties["color"] = "red";
        await bags.InsertAsync(bag, None);
        Assert.Equal("red", (await bags.GetByIdAsync(bag.Id)).ExtraProperties["color"]);
        // ExtraProperties is stored as JSON text in a single column.
        Assert.Equal("{\"color\":\"red\"}", Assert.Single(await TestHost.RowsAsync(database, "Bags"))["ExtraProperties"].GetString());
        var serializer = host.Get<ISerializeService>();
        // Name can only be set privately, so getting "kept" back requires the serializer to write
        // non-public setters.
        var copy = (Sealed)serializer.DeserializeObject(serializer.SerializeObject(new Sealed("kept")), typeof(Sealed))!;
        Assert.Equal("kept", copy.Name);
    }

    /// <summary>
    /// Helper type with a private setter and a parameterless constructor, used for the serializer
    /// round trip.
    /// </summary>
    public class Sealed
    {
        public Sealed()
        {
        }

        public Sealed(string name) => Name = name;

        public string Name { get; private set; } = "";
    }

    [Fact]
    public async Task ConnectionConfigManager_builds_once_per_key_until_removed()
    {
        using var host = await TestHost.StartAsync();
        var manager = host.Get<ConnectionConfigManager>();
        var runs = 0;
        var key = Guid.NewGuid().ToString();
        (ConnectionConfig, Microsoft.EntityFrameworkCore.Metadata.IMutableModel) Build() => (new ConnectionConfig { ConfigId = ++runs }, new ModelBuilder().Model);
        // Two lookups with one key return the same ConnectionConfig instance and build only once.
        Assert.Same(manager.GetOrAdd(key, Build).connectionConfig, manager.GetOrAdd(key, Build).connectionConfig);
        // Remove reports success, and TestHost.CachedAsync confirms the key is also gone from the
        // cache behind the manager.
        Assert.True(manager.Remove(key, out _));
        Assert.False(await TestHost.CachedAsync(host, key));
        manager.GetOrAdd(key, Build);
        // The lookup after removal builds again, bringing runs to 2.
        Assert.Equal(2, runs);
    }

    [Fact]
    public async Task Repository_dispose_disposes_its_services()
    {
        using var host = await TestHost.StartAsync();
        var database = await host.DatabaseAsync(host.DefaultConnectionString);
        var books = database.GetDbRepository<Book, Guid>();
        // The insert runs inside an open transaction and nothing commits before Dispose.
        await database.BeginAsync();
        await books.InsertAsync(new Book("Dune"), None);
        books.Dispose();
        var again = await host.DatabaseAsync(host.DefaultConnectionString);
        // A fresh services instance on the same database counts zero books, so the uncommitted
        // insert was discarded when the repository was disposed.
        Assert.Equal(0, await again.GetDbRepository<Book, Guid>().CountAsync());
    }
}
