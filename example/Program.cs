/*
 * Inserts one Book per command-line argument through the SqlSugar-backed database services, then
 * prints every title in ascending order with the row count. It deletes the first listed book by id
 * and prints the count again. A connection string that Initialize rejects ends the run with exit
 * code 1.
 */
using Dalrafen.Abp.ORMCore;
using Dalrafen.Abp.ORMCore.Data;
using Dalrafen.Abp.SqlSugarCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Modularity;

// The host's part: an ABP application that loads the module, then the database services and a repository.
using var application = await AbpApplicationFactory.CreateAsync<ExampleModule>(options =>
    options.Configuration.BasePath = AppContext.BaseDirectory);
await application.InitializeAsync();

var databaseServices = application.ServiceProvider.GetRequiredService<IDatabaseServices>();
// A missing "Default" entry throws KeyNotFoundException; the ! only silences the nullable warning.
var connectionString = application.ServiceProvider.GetRequiredService<IOptions<DbConnectionOption>>().Value.ConnectionStrings["Default"]!;
try
{
    databaseServices.Initialize(typeof(ExampleDbContext), connectionString, modelBuilder => modelBuilder.Entity<Book>(book =>
    {
        book.ToTable("Books");
        book.HasKey(x => x.Id);
        book.Property(x => x.ConcurrencyStamp).IsConcurrencyToken();
    }));
}
catch (ArgumentException e)
{
    Console.WriteLine(e.Message);
    return 1;
}
await databaseServices.CreateDatabaseAsync();

var books = databaseServices.GetDbRepository<Book, Guid>();
foreach (var title in args)
{
    // Passing CancellationToken.None selects the overload returning Task<bool>, not the one whose
    // second parameter is autoSave.
    await books.InsertAsync(new Book(Guid.NewGuid(), title), CancellationToken.None);
}
// x => x.Title returns a string, so it binds to the ordering form with orderByDesc false, never to
// a where form.
var ordered = await books.GetListAsync(x => x.Title, false, CancellationToken.None);
ordered.ForEach(book => Console.WriteLine(book.Title));
Console.WriteLine($"count: {await books.CountAsync()}");
if (ordered.Count > 0)
{
    await books.DeleteByIdAsync(ordered[0].Id, CancellationToken.None);
}
Console.WriteLine($"count: {await books.CountAsync()}");
return 0;

[DependsOn(typeof(AbpSqlSugarCoreModule))]
public class ExampleModule : AbpModule
{
}

public class Book : Entity<Guid>, ISoftDelete, IHasConcurrencyStamp
{
    /// <summary>
    /// The repository's new() constraint needs this parameterless constructor.
    /// </summary>
    public Book()
    {
    }

    public Book(Guid id, string title) : base(id)
    {
        Title = title;
    }

    public string Title { get; set; } = "";

    public bool IsDeleted { get; set; }

    public string ConcurrencyStamp { get; set; } = Guid.NewGuid().ToString("N");
}

public class ExampleDbContext : DbContext
{
    public DbSet<Book> Books { get; set; } = null!;
}
