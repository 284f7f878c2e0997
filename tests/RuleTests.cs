/*
 * Covers the rules under the repository and setup jobs: sorting-string parsing, offset-to-page
 * conversion, ordering overloads, which deletes are soft and what they stamp, concurrency stamps,
 * bulk insert-or-update with rollback, nested transactions, tenant name normalization,
 * connection-string detection and ConnectionConfigManager keys. Most tests start a TestHost and
 * get a database through DatabaseAsync. FailingCommit instead subclasses SqlSugarDbServices and
 * runs on a fresh SQLite string so a commit failure can be forced. The MySQL and PostgreSQL
 * detection cases need servers reachable through SUGAR_TEST_MYSQL and SUGAR_TEST_POSTGRES or
 * through the fallback strings.
 */
using System.Security.Claims;
using System.Text.Json;
using Dalrafen.Abp.ORMCore;
using Dalrafen.Abp.ORMCore.DbRepositories;
using Dalrafen.Abp.SqlSugarCore.ConnectionStringChecker;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using SqlSugar;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy.ConfigurationStore;

namespace Dalrafen.Abp.SqlSugarCore.Tests;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task Sorting_strings_become_known_properties_with_their_direction()
    {
        using var host = await TestHost.StartAsync();
        var books = (await host.DatabaseAsync()).GetDbRepository<Book, Guid>();
        // A blank sorting string yields an empty dictionary.
        Assert.Empty(books.ConvertSortingToDictionary(" "));
        // Unknown names (nope) and empty entries are dropped and keys keep the caller's spelling.
        // DESC in capitals is read as descending (true), and a missing direction means ascending
        // (false).
        Assert.Equal(new Dictionary<string, bool> { ["TITLE"] = true, ["price"] = false, ["Id"] = false },
            books.ConvertSortingToDictionary("TITLE DESC, nope desc,,price asc,Id"));
    }

    [Fact]
    public async Task Paged_list_turns_the_offset_into_a_page()
    {
        using var host = await TestHost.StartAsync();
        var books = (await host.DatabaseAsync()).GetDbRepository<Book, Guid>();
        // Thirty books priced 1 to 30.
        await books.InsertListAsync(Enumerable.Range(1, 30).Select(i => new Book($"{i}", i)));
        // Offset 20 with size 10 is page index 2, which starts at price 21.
        Assert.Equal(21, (await books.GetPagedListAsync(20, 10, "Price"))[0].Price);
        // Offset 25 rounds down to the same page, 25 / 10 = 2, so the first price is still 21 and
        // not 26.
        Assert.Equal(21, (await books.GetPagedListAsync(25, 10, "Price"))[0].Price);
        // A page size of zero returns nothing.
        Assert.Empty(await books.GetPagedListAsync(5, 0, "Price"));
    }

    [Fact]
    public async Task Orderings_by_expression_dictionary_and_name()
    {
        using var host = await TestHost.StartAsync();
        var books = (await host.DatabaseAsync()).GetDbRepository<Book, Guid>();
        // B and A share price 1, so the secondary ordering decides between them.
        await books.InsertListAsync(new[] { new Book("B", 1), new Book("A", 1), new Book("C", 2) });
        static string Titles(List<Book> list) => string.Concat(list.Select(b => b.Title));
        Assert.Equal("CBA", Titles(await books.GetListAsync(x => x.Title, true)));
        // By price descending then title ascending: C at 2, then A and B at 1.
        Assert.Equal("CAB", Titles(await books.GetListAsync(new Dictionary<System.Linq.Expressions.Expression<Func<Book, object>>, bool> { [x => x.Price] = true, [x => x.Title] = false })));
        // The column name title_text is applied as an ascending title order; the top two by price
        // then title give CA.
        Assert.Equal("CA", Titles(await books.GetListAsync(2, new Dictionary<string, bool> { ["Price"] = true, ["title_text"] = false })));
        // The price-1 books ordered by Title are A, B; skip 1 and take 1 gives B.
        Assert.Equal("B", Titles(await books.GetSkipListAsync(1, 1, x => x.Price == 1, "Title")));
        var page = await books.GetPageListAsync(x => true, 1, 2, new Dictionary<string, bool> { ["Title"] = true });
        // Title descending with page 1 of size 2: the total is 3 and the list is CB.
        Assert.Equal((3L, "CB"), (page.TotalCount, Titles(page.List)));
        // An unknown name in the string dictionary throws ArgumentException, whereas
        // ConvertSortingToDictionary drops it quietly.
        await Assert.ThrowsAsync<ArgumentException>(() => books.GetListAsync(new Dictionary<string, bool> { ["Nope"] = true }));
    }

    /// <summary>
    /// Inserts eight entities and removes one with each delete overload, typed and through the
    /// object-keyed interface, then expects none left visible. Callers check the raw rows
    /// afterwards to see whether the deletes were soft or hard.
    /// </summary>
    private static async Task DeleteEachWayAsync<T, TKey>(IDatabaseServices database, Func<T> create) where T : class, IEntity<TKey>, new()
    {
        var repository = database.GetDbRepository<T, TKey>();
        IDbRepository<T> byObject = repository;
        var items = Enumerable.Range(0, 8).Select(_ => create()).ToList();
        await repository.InsertListAsync(items);
        Assert.True(await repository.DeleteAsync(items[0], None));
        Assert.True(await repository.DeleteListAsync(new[] { items[1] }));
        Assert.True(await repository.DeleteAsync(x => x.Id!.Equals(items[2].Id), None));
        Assert.True(await repository.DeleteByIdAsync(items[3].Id));
        Assert.True(await repository.DeleteByIdsAsync(new[] { items[4].Id }));
        Assert.True(await byObject.DeleteByIdAsync(items[5].Id!));
        Assert.True(await byObject.DeleteByIdsAsync(new object[] { items[6].Id! }));
        // The result of this call is not checked; the final count covers it.
        await repository.DeleteManyAsync(new[] { items[7] });
        Assert.Equal(0, await repository.CountAsync());
        // Deleting an id that is already gone, soft or hard, reports false.
        Assert.False(await repository.DeleteByIdAsync(items[0].Id));
        Assert.False(await byObject.DeleteByIdsAsync(new object[] { items[0].Id! }));
    }

    [Fact]
    public async Task Deletes_are_soft_per_interface_and_hard_otherwise()
    {
        using var host = await TestHost.StartAsync();
        var database = await host.DatabaseAsync();
        var user = Guid.NewGuid();
        // Sets a principal with a NameIdentifier so deletes that record a deleter can take its id;
        // it is cleared after the runs.
        Thread.CurrentPrincipal = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, user.ToString()) }));
        // Local time taken before any delete, so stamped deletion times must be no earlier.
        var before = DateTime.Now;
        await DeleteEachWayAsync<Book, Guid>(database, () => new Book("Dune"));
        await DeleteEachWayAsync<Note, Guid>(database, () => new Note());
        await DeleteEachWayAsync<Memo, Guid>(database, () => new Memo());
        await DeleteEachWayAsync<Counter, int>(database, () => new Counter());
        Thread.CurrentPrincipal = null;

        // Book rows remain in the table, each with IsDeleted set.
        Assert.All(await TestHost.RowsAsync(database, "Books"), row => Assert.True(row["IsDeleted"].GetBoolean()));
        // Note rows remain, each with a DeletionTime stamped during the test.
        Assert.All(await TestHost.RowsAsync(database, "Notes"), row => Assert.True(row["DeletionTime"].GetDateTime() >= before));
        var memos = await TestHost.RowsAsync(database, "Memos");
        Assert.Equal(8, memos.Count);
        // All eight Memo rows remain with the principal's id as DeleterId and a fresh
        // DeletionTime.
        Assert.All(memos, row => Assert.Equal((user, true), (row["DeleterId"].GetGuid(), row["DeletionTime"].GetDateTime() >= before)));
        // Counter rows are removed outright, the hard path.
        Assert.Empty(await TestHost.RowsAsync(database, "Counters"));
    }

    [Fact]
    public async Task Real_deletes_remove_soft_delete_rows()
    {
        using var host = await TestHost.StartAsync();
        var database = await host.DatabaseAsync();
        var books = database.GetDbRepository<Book, Guid>();
        IDbRepository<Book> byObject = books;
        var items = Enumerable.Range(0, 7).Select(i => new Book($"{i}")).ToList();
        await books.InsertListAsync(items);
        // Each real-delete overload removes one of the seven rows, even for Book, which is
        // otherwise soft-deleted.
        Assert.True(await books.DeleteRealAsync(items[0]));
        Assert.True(await books.DeleteRealListAsync(new[] { items[1] }));
        Assert.True(await books.DeleteRealAsync(x => x.Title == "2"));
        // This call returns no flag here; the empty table afterwards covers it.
        await books.DeleteDirectAsync(x => x.Title == "3");
        Assert.True(await books.DeleteRealByIdsAsync(new[] { items[4].Id }));
        Assert.True(await byObject.DeleteRealByIdAsync(items[5].Id));
        Assert.True(await byObject.DeleteRealByIdsAsync(new object[] { items[6].Id }));
        Assert.Empty(await TestHost.RowsAsync(database, "Books"));
        Assert.False(await books.DeleteRealByIdAsync(items[0].Id));
    }

    [Fact]
    public async Task A_stale_concurrency_stamp_throws()
    {
        using var host = await TestHost.StartAsync();
        var books = (await host.DatabaseAsync()).GetDbRepository<Book, Guid>();
        var dune = new Book("Dune");
        await books.InsertAsync(dune, None);
        // stale holds the stamp read before the update below.
        var stale = await books.GetByIdAsync(dune.Id);
        await books.UpdateAsync(dune, autoSave: true);
        // Updating dune with autoSave replaced the stored stamp, so an update carrying the stale
        // stamp must throw AbpDbConcurrencyException.
        await Assert.ThrowsAsync<AbpDbConcurrencyException>(() => books.UpdateAsync(stale, None));
    }

    [Fact]
    public async Task Bulk_insert_or_update_splits_counts_and_rolls_back()
    {
        using var host = await TestHost.StartAsync();
        var books = (await host.DatabaseAsync()).GetDbRepository<Book, Guid>();
        var dune = new Book("Dune");
        await books.InsertAsync(dune, None);
        dune.Title = "Dune II";
        // Dune exists and is updated while Emma and Ubik are new, giving success, 2 inserted and 1
        // updated.
        Assert.Equal((true, 2, 1), await books.BulkInsertOrUpdateAsync(new[] { dune, new Book("Emma"), new Book("Ubik") }));
        Assert.Equal(1, await books.BulkUpdateAsync(new[] { dune }));
        Assert.Equal("Dune II", (await books.GetByIdAsync(dune.Id)).Title);
        var twin = new Book("Twin");
        // The same new Twin appears twice in one batch, so the whole batch fails and is rolled
        // back. Solaris is not kept either, and the count stays 3.
        Assert.Equal((false, 0, 0), await books.BulkInsertOrUpdateAsync(new[] { new Book("Solaris"), twin, twin }));
        Assert.Equal(3, await books.CountAsync());
        using var failing = new FailingCommit(host.Get<IAbpLazyServiceProvider>(), host.Get<SqlSugarDbContextDefaultApplicationLifecycles>());
        // Runs on its own fresh SQLite database, so the rollback can be checked apart from the
        // host's rows.
        failing.Initialize(typeof(TestDbContext), TestHost.NewSqlite(), TestDbContext.Map);
        await failing.CreateDatabaseAsync();
        Assert.Equal((false, 0, 0), await failing.GetDbRepository<Book, Guid>().BulkInsertOrUpdateAsync(new[] { new Book("Dune") }));
        // The commit threw, and no row is left from the write made before it.
        Assert.Empty(await TestHost.RowsAsync(failing, "Books"));
    }

    /// <summary>Database services whose commit fails, as when the connection drops at commit.</summary>
    private class FailingCommit(IAbpLazyServiceProvider services, SqlSugarDbContextDefaultApplicationLifecycles lifecycles) : SqlSugarDbServices(services, lifecycles)
    {
        /// <summary>
        /// Only the commit is overridden, so every step before it runs as usual.
        /// </summary>
        public override Task CommitAsync(CancellationToken cancellationToken = default) => throw new InvalidOperationException("The connection dropped.");
    }

    [Fact]
    public async Task A_nested_begin_joins_the_open_transaction()
    {
        using var host = await TestHost.StartAsync();
        var database = await host.DatabaseAsync();
        var books = database.GetDbRepository<Book, Guid>();
        await database.BeginAsync();
        await books.InsertAsync(new Book("Dune"), None);
        // A second BeginAsync while a transaction is open joins it, so a single rollback discards
        // both Dune and Emma.
        await database.BeginAsync();
        await books.InsertAsync(new Book("Emma"), None);
        await database.RollbackAsync();
        Assert.Equal(0, await books.CountAsync());
    }

    [Fact]
    public async Task Tenant_names_are_normalized_after_the_default_tenant()
    {
        // Two configured tenants, one of them with two @ signs in its name.
        using var host = await TestHost.StartAsync(new()
        {
            ["Tenants:0:Id"] = Guid.NewGuid().ToString(), ["Tenants:0:Name"] = "shop@eu@west",
            ["Tenants:1:Id"] = Guid.NewGuid().ToString(), ["Tenants:1:Name"] = "plain",
        });
        var tenants = host.Get<IOptions<AbpDefaultTenantStoreOptions>>().Value.Tenants;
        // The default tenant comes first. shop@eu@west is expected to normalize to shop@eu, and
        // plain stays as it is.
        Assert.Equal(new[] { "Default", "shop@eu", "plain" }, tenants.Select(t => t.NormalizedName));
        // The default tenant still gets the host's connection string.
        Assert.Equal(host.DefaultConnectionString, tenants[0].ConnectionStrings!["Default"]);
    }

    /// <summary>
    /// Reads a connection string from an environment variable, or uses the given fallback when the
    /// variable is unset.
    /// </summary>
    private static string Setting(string name, string fallback) => Environment.GetEnvironmentVariable(name) ?? fallback;

    /// <summary>
    /// Detection targets; set these variables to point at a reachable server.
    /// </summary>
    public static readonly string MySql = Setting("SUGAR_TEST_MYSQL", "Server=localhost;Port=3306;User ID=sugar;Password=sugar;Database=sugar_test");
    public static readonly string PostgreSql = Setting("SUGAR_TEST_POSTGRES", "Host=localhost;Port=5432;Username=postgres;Password=postgres;Database=sugar_test;Timeout=1");

    [Fact]
    public async Task Detection_of_each_served_database_and_of_none()
    {
        using var host = await TestHost.StartAsync();
        async Task<(bool, SqlSugar.DbType)> Check(string connectionString)
        {
            var result = await SqlSugarConnectionStringCheckerHelper.CheckAsync(host.Services, connectionString);
            return (result.Connected, result.DbType);
        }
        // An empty string is reported as not connected with DbType.Custom.
        Assert.Equal((false, SqlSugar.DbType.Custom), await Check(""));
        const string unreachable = "Host=127.0.0.1;Port=1;Username=x;Password=y";
        // Port 1 on loopback is not expected to answer; the failure gives the same (false,
        // Custom).
        Assert.Equal((false, SqlSugar.DbType.Custom), await Check(unreachable));
        Assert.Equal((true, SqlSugar.DbType.MySql), await Check(MySql));
        Assert.Equal((true, SqlSugar.DbType.PostgreSQL), await Check(PostgreSql));
        // Initialize throws ArgumentException for a string that no checker connects with.
        Assert.Throws<ArgumentException>(() => host.Get<IDatabaseServices>().Initialize(typeof(TestDbContext), unreachable, null));
    }

    /// <summary>
    /// Each checker is resolved by its concrete type and given a string aimed at port 1 on
    /// loopback, where no server answers, so Connected must be false.
    /// </summary>
    [Theory]
    [InlineData(typeof(SqlServerSqlSugarConnectionStringChecker), "Server=127.0.0.1,1;User ID=sa;Password=x;TrustServerCertificate=true")]
    [InlineData(typeof(OracleSqlSugarConnectionStringChecker), "Data Source=127.0.0.1:1/XE;User Id=x;Password=y")]
    [InlineData(typeof(DmSqlSugarConnectionStringChecker), "Server=127.0.0.1;Port=1;User Id=x;PWD=y")]
    [InlineData(typeof(KdbndpSqlSugarConnectionStringChecker), "Server=127.0.0.1;Port=1;UID=x;PWD=y;database=z")]
    [InlineData(typeof(OscarSqlSugarConnectionStringChecker), "Data Source=127.0.0.1;Port=1;User Id=x;Password=y;Database=z")]
    public async Task Checkers_without_a_server_report_no_connection(Type checkerType, string connectionString)
    {
        using var host = await TestHost.StartAsync();
        var checker = (ISqlSugarConnectionStringChecker)host.Services.GetService(checkerType)!;
        Assert.False((await checker.CheckAsync(connectionString)).Connected);
    }

    [Fact]
    public async Task ConnectionConfigManager_async_paths_and_keys()
    {
        using var host = await TestHost.StartAsync();
        var manager = host.Get<ConnectionConfigManager>();
        var runs = 0;
        var key = Guid.NewGuid().ToString();
        (ConnectionConfig, Microsoft.EntityFrameworkCore.Metadata.IMutableModel) Build() => (new ConnectionConfig { ConfigId = ++runs }, new ModelBuilder().Model);
        // Mirrors the sync test: two lookups build once, RemoveAsync also clears the cache, and
        // the next lookup builds again, so runs ends at 2.
        await manager.GetOrAddAsync(key, Build);
        await manager.GetOrAddAsync(key, Build);
        Assert.True(await manager.RemoveAsync(key));
        Assert.False(await TestHost.CachedAsync(host, key));
        await manager.GetOrAddAsync(key, Build);
        Assert.Equal(2, runs);
        // The keys must differ whenever the tenant id, the context type or the connection string
        // differs; a null tenant is one of the cases.
        var keys = new[]
        {
            ConnectionConfigCache.GetCacheKey(null, typeof(TestDbContext), "a"), ConnectionConfigCache.GetCacheKey(null, typeof(DbContext), "a"),
            ConnectionConfigCache.GetCacheKey(null, typeof(TestDbContext), "b"), ConnectionConfigCache.GetCacheKey(Guid.NewGuid(), typeof(TestDbContext), "a"),
        };
        Assert.Equal(keys.Length, keys.Distinct().Count());
    }
}
